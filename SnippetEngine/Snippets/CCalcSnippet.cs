/*
 * Compiles a multi-line script into one expression and emits it as a single calculation
 * instruction, then continues with the snippet wired to its outbox. ReadFromSnippet fills the
 * plugs and script lines, and Prepare compiles them and checks the wiring. WriteInstructions needs
 * Prepare to have run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	public class CCalcSnippet : CompilerSnippetClass
	{
		public override Guid Kennung
		{
			get { return Guid.Parse("976FFC2C-D7F6-4992-BFDF-94F9314C6BF9"); }
		}

		List<string> Skript = new List<string>();
		ExpressionClass exp = null;

		public override bool Prepare(out string[] Informations)
		{
			bool b = true;
			List<int> errs = new List<int>();
			
			int lineP = -1;
			List<Expression> expr = new List<Expression>();
			try
			{
				for (int i = 0; i < Skript.Count; i++)
				{
					if (Skript[i].Length < 3 || Skript[i].StartsWith("//"))
						continue; //geh davon aus, dass kein Ausdruck kürzer als 3 zeichen ist.

					// Holds the zero-based index of the line being compiled, which is what an
					// unexpected exception reports.
					lineP = i; //speicher nur bei fehlern die zeile
					ExpressionClass compiled;
					bool er = ExpressionCompiler.CompileExpression(Skript[i], out compiled);
					if (!er)
					{
						errs.Add(i);
					}
					else
					{
						// The code of every valid line is appended in script order, forming the
						// single code array that exp holds.
						expr.AddRange(compiled.Code);
					}
					b &= er;
				}
			}
			catch (Exception ex)
			{
				throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. Schwerer unerwarteter Fehler in Zeile " + lineP.ToString() + ".\n" + ex.Message, new CompilationErrorPosition("compile expression failed.", Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
			}
			if (!b)
			{
				var t = "";
				foreach (var i in errs)
				{
					t += i.ToString() + ",";
				}
				if (t.Length > 0)
				{
					t = t.Substring(0, t.Length - 1);
				}
				throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. Fehler in Zeile(n): " + t, new CompilationErrorPosition("compile expression failed.", Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
			}
			exp = new ExpressionClass();
			exp.Code = expr.ToArray();

			//sicherheitsnetz: wenn inbox verbunden, muss auch outbox verbunden sein.
			if (getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
			{ //wenn eingang angeschlossen
				b = getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; });
				if (!b)
				{
					throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
				}
			}

			// Reports the number of entries in the combined code, under the label Bytes.
			Informations = new string[] { "CalcSnippet-> ExpressionCode: " +
					exp.Code.Count().ToString() + " Bytes."};
			return true;
		}

		public override bool ReadFromSnippet(byte[] data)
		{
			using (MemoryStream m = new MemoryStream(data))
			{
				using (BinaryReader br = new BinaryReader(m))
				{
					// The four doubles are read only to skip 32 bytes that this class does not
					// use.
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();
					br.ReadDouble();

					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						// Inbox plugs carry number 0 and the single outbox carries number 1, which
						// getPlugs(1) in WriteInstructions looks up.
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}

					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));

					var ci = br.ReadInt32();
					Skript.Clear();
					for (int i = 0; i < ci; i++)
					{
						string s = br.ReadString();
						Skript.Add(s);
					}
				}
			}
			return true;
		}

		private int? alreadyWritten = null;

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// A second visit, as in a wired loop, emits only a relative jump back. Written at
			// index 5 and reached again when Code has 12 entries gives p1 = -7, and 12 - 7 = 5.
			// This also ends the recursion.
			if (alreadyWritten.HasValue)
			{
				SnippetExecutionInstruction seiAdd = new SnippetExecutionInstruction();
				seiAdd.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
				seiAdd.p1 = Code.Count - alreadyWritten.Value;
				seiAdd.p1 *= -1;
				Code.Add(seiAdd);
				return true;
			}
			if (exp == null)
			{
				throw new SnippetCompilationException("Ein CalcSnippet kann erst geschrieben werden, wenn der enthaltene Skript bereits compiliert wurde.", new CompilationErrorPosition("prepare needed", Id, CompilationErrorPosition.CompilationErrorType.IllegalCompilerUsage));
			}
			// Recorded before recursing, so a loop back to this snippet reaches the guard above.
			alreadyWritten = Code.Count;
			SnippetExecutionInstruction sei = new SnippetExecutionInstruction();
			sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioPerformCalc;
			sei.p1 = safeRessource(exp);
			Code.Add(sei);
			return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
		}
	}
}
