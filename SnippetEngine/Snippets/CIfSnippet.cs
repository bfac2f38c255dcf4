/*
 * Emits a condition instruction for a compiled expression and continues with the snippet on its
 * single outbox. Prepare compiles ExpressionString and, if the inbox is wired, requires the outbox
 * to be wired. WriteInstructions relies on that expression and on plug 1 being connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	public class CIfSnippet : CompilerSnippetClass
	{
		public string ExpressionString { get; private set; }

		private int? alreadyWritten = null;

		public override Guid Kennung
		{
			get { return Guid.Parse("{6FC3BED0-7DB4-44EB-A1C9-550BD6753617}"); }
		}

		public override bool ReadFromSnippet(byte[] data)
		{
			using (MemoryStream m = new MemoryStream(data))
			{
				using (BinaryReader br = new BinaryReader(m))
				{
					// Skips 32 unused bytes; the condition text comes before the plugs in the
					// payload.
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					ExpressionString = br.ReadString();
					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
				}
			}
			return true;

		}

		ExpressionClass exp;

		public override bool Prepare(out string[] Informations)
		{
			bool b = false;
			try
			{
				// Any exception from the expression compiler is rethrown as a
				// SnippetCompilationException tagged with this snippet's Id.
				b = ExpressionCompiler.CompileExpression(ExpressionString, out exp);
			}
			catch (Exception e)
			{
				throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. " + e.Message, new CompilationErrorPosition("compile expression failed.", Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
			}
			if (!b)
			{
				throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren.", new CompilationErrorPosition("compile expression failed.", Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
			}

			Informations = new string[] { "IfSnippet-> ExpressionCode: " +
					exp.Code.Count().ToString() + " Bytes."};

			//sicherheitsnetz: wenn inbox verbunden, muss auch outbox verbunden sein.
			if (getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
			{ //wenn eingang angeschlossen
				b = getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; });
				if (!b)
				{
					throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
				}
			}

			return true;
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// A revisit emits a jump back to the ioIf. Written at 3 and reached again when Code
			// has 9 entries gives p1 = -6.
			if (alreadyWritten.HasValue)
			{
				SnippetExecutionInstruction seiAdd = new SnippetExecutionInstruction();
				seiAdd.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
				seiAdd.p1 = Code.Count - alreadyWritten.Value;
				seiAdd.p1 *= -1;
				Code.Add(seiAdd);
				return true;
			}

			alreadyWritten = Code.Count();
			SnippetExecutionInstruction sei = new SnippetExecutionInstruction();
			// p1 is the handle safeRessource returns for the compiled expression; unlike ioIfElse,
			// no p2 is set here.
			sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioIf;
			sei.p1 = safeRessource(exp);
			Code.Add(sei);
			return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
		}
	}
}
