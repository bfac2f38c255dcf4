/*
 * Entry point of a chain: it has only an outbox plug and emits no instruction of its own, passing
 * code generation straight to the connected snippet.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SnippetEngine.Snippets
{
	public class CStartSnippet : CompilerSnippetClass
	{
		public override Guid Kennung
		{
			get { return Guid.Parse("DC3065DE-D624-43DB-91E2-EA473CB48B96"); }
		}

		public override bool Prepare(out string[] Informations)
		{
			Informations = new string[] { };
			//prüfung ob outbox auch verbunden.
			if (getPlugs(1)[0].connectedClass is CStartSnippet)
			{
				throw new SnippetCompilationException("Start-Punkt zeigt zurück zum Start-Punkt.\nBitte Warnung mit 'OK' bestätigen.\n", new CompilationErrorPosition("outbox connected to other start", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
			}
			bool b = getPlugs(1)[0].connectedClass == null;
			if (b)
			{
				throw new SnippetCompilationException("Start-Punkt hat keine Ausgangsverbindung", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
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
					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
				}
			}
			return true;
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// Relies on Prepare having rejected an unwired outbox; with a null connection this
			// call would throw.
			return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
		}
	}
}
