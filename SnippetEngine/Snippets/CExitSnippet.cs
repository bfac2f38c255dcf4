/*
 * Ends a command chain: it parses only inbox plugs and emits one terminate instruction without
 * following any further snippet.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SnippetEngine.Snippets
{
	public class CExitSnippet : CompilerSnippetClass
	{
		public override Guid Kennung
		{
			get { return Guid.Parse("D6E812E7-6063-40FD-B519-1B25790ABA87"); }
		}

		public override bool ReadFromSnippet(byte[] data)
		{
			using (MemoryStream m = new MemoryStream(data))
			{
				using (BinaryReader br = new BinaryReader(m))
				{
					// These reads only skip 32 bytes that this class does not use.
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
				}
			}
			return true;
		}

		public override bool Prepare(out string[] Informations)
		{
			Informations = new string[] { };
			return true;
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// Returns without recursing, so code generation along this path stops here.
			SnippetExecutionInstruction sei = new SnippetExecutionInstruction();
			sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioTerminate;
			Code.Add(sei);
			return true;
		}
	}
}
