/*
 * Emits a long call to a target named by a string, then continues with the snippet on its outbox.
 * The target name comes last in the payload, after the plugs. Prepare only checks that a wired
 * inbox has a wired outbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	class CJumpSnippet : CompilerSnippetClass
	{
		private string JumpTarget;

		public override bool Prepare(out string[] Informations)
		{
			bool b = false;
			Informations = new string[] { };
			if (getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
			{ 
				b = getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; });
				if (!b)
				{
					throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
				}
			}
			return true;
		}

		public override bool ReadFromSnippet(byte[] data)
		{
			using (MemoryStream m = new MemoryStream(data))
			{
				using (BinaryReader br = new BinaryReader(m))
				{
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
					JumpTarget = br.ReadString();
				}
			}
			return true;
		}

		public override Guid Kennung
		{
			get { return Guid.Parse("8062F8C5-D3FA-4031-9B54-4CCFB0D0FD4E"); }
		}

		private int? alreadyWritten = null;

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// A revisit emits a relative jump back to this snippet's first instruction, p1 being
			// minus the distance from there.
			if (alreadyWritten.HasValue)
			{
				SnippetExecutionInstruction seiAdd = new SnippetExecutionInstruction();
				seiAdd.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
				seiAdd.p1 = Code.Count - alreadyWritten.Value;
				seiAdd.p1 *= -1;
				Code.Add(seiAdd);
				return true;
			}

			// Recorded before recursing, so a loop back here reaches the guard above.
			alreadyWritten = Code.Count();

			var sei = new SnippetExecutionInstruction();
			sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioLongCall;
			// The target name goes through safeRessource, and the instruction carries only the
			// handle it returns.
			sei.p1 = safeRessource(JumpTarget);
			Code.Add(sei);

			return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
		}
	}
}
