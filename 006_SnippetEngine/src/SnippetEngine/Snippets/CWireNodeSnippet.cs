using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	public class CWireNodeSnippet : CompilerSnippetClass
	{
		public long OwnID = -1;
		public override Guid Kennung
		{
			get { return Guid.Parse("85ED683A-BE26-47C6-BB69-05D750BE8A7C"); }
		}

		public WireTransformationMode TransformationMode { get; private set; }
		public WireColorDes ColorDes { get; private set; }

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
					OwnID = br.ReadInt64();
					ColorDes = (WireColorDes)br.ReadByte();
					TransformationMode = (WireTransformationMode)(br.ReadByte());
					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
					var plugoc = br.ReadInt32();
					for (int i = 0; i < plugoc; i++)
					{
						AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
					}
				}
			}
			return true;
		}

		public override bool Prepare(out string[] Informations)
		{
			//wenn keine verbindug bestehet dann werfe Warnung.
			var b = !getPlugs().Any((Plugs p) => { return p.connectedClass != null; });
			if (b)
			{
				throw new SnippetCompilationException("Warnung: WireNode hat keine zugewiesenen Verbindungen.\nDieses Snippet wird entfernt, so kann der Server die daraus ergebenen konsequenzen wohl austragen.", new CompilationErrorPosition("legacy wire", Id, CompilationErrorPosition.CompilationErrorType.LegacyLink));
			}

			Informations = new string[] { };
			return true;
		}

		public enum WireColorDes
		{
			wcol_Normal = 0,
			wcol_Error = 1,
			wcol_Good = 2,
			wcol_Failed = 3
		}

		public enum WireTransformationMode
		{
			wtmInput,
			wtmOutput,
			wtmReInputReAligned,
			wtmReOutputReAligned
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			throw new SnippetCompilationException("Schwerer unerwarteter Fehler. Ein Drahtnode wurde nicht richtig umgewandelt!", new CompilationErrorPosition("invalid wireNodePtr", Id, CompilationErrorPosition.CompilationErrorType.CorruptIntermediateForm));
		}
		public delegate CWireNodeSnippet findSnippetID(long l);

		/// <summary>
		/// Gibt an, ob sich der Node selbst aus der Liste entfernen kann.
		/// </summary>
		public bool NormalizeWire(findSnippetID findSnippetID)
		{
			return false;
		}
	}
}
