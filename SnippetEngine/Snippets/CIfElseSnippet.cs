/*
 * Branches on a compiled condition between two outboxes, plug 1 for the first branch and plug 2
 * for the else branch. Prepare compiles the condition and, when the inbox is wired, demands that
 * both outboxes are wired. WriteInstructions lays out the condition, the first branch, an optional
 * jump over the else branch and then the else branch, patching offsets once each part is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	class CIfElseSnippet : CompilerSnippetClass
	{
		public string ExpressionString { get; private set; }

		private int? alreadyWritten = null;

		public override Guid Kennung
		{
			get { return Guid.Parse("{227D4AA8-BA53-4964-ADBE-D5E624BF9073}"); }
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
					ExpressionString = br.ReadString();
					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
					AddPlug(new Plugs(2, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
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

			//sicherheitsnetz: wenn inbox verbunden, müssen auch beide outboxen verbunden sein.
			if (getPlugs().Any((Plugs p) => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
			{ //wenn eingang angeschlossen
				// Every outbox must be wired here, so an open else branch fails as well.
				b = getPlugs().Where((Plugs p) => { return (p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0; }).All((Plugs p) => { return p.connectedClass != null; });
				if (!b)
				{
					throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
				}
			}

			Informations = new string[] { "IfElseSnippet-> ExpressionCode: " +
					exp.Code.Count().ToString() + " Bytes."};
			return true;
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			if (alreadyWritten.HasValue) //damit auch der Else-Teil ins richtige Jump kommt.
			{
				SnippetExecutionInstruction seiAdd = new SnippetExecutionInstruction();
				seiAdd.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
				seiAdd.p1 = Code.Count - alreadyWritten.Value;
				seiAdd.p1 *= -1;
				Code.Add(seiAdd);
				return true;
			}

			SnippetExecutionInstruction sei = new SnippetExecutionInstruction();
			alreadyWritten = Code.Count();
			sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioIfElse;
			sei.p1 = safeRessource(this.exp);
			Code.Add(sei);

			var b = getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);

			// True when the first branch ends in a jump, for example a loop back to a snippet that
			// is already written. Control then never falls into the else branch, so no jump over
			// it is added.
			bool EndsWithJump = Code[Code.Count - 1].Code == SnippetExecutionInstruction.InstructionOpCode.ioJump;

			//if-Block numero uno.
			sei.p2 = Code.Count - alreadyWritten.Value;
			if (!EndsWithJump)
				sei.p2++;
			Code[alreadyWritten.Value] = sei;

			//nun der if-block numero zwo.
			int offsetElse = -1;
			SnippetExecutionInstruction seiend = null;
			if (!EndsWithJump)
			{
				//jump schnippsel am Ende des IF-Blocks..
				offsetElse = Code.Count();
				seiend = new SnippetExecutionInstruction();
				seiend.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
				Code.Add(seiend);
			}

			b &= getPlugs(2)[0].connectedClass.WriteInstructions(Code, safeRessource);

			if (!EndsWithJump)
			{
				//jump ans ende der IF-Anweisungen
				seiend.p1 = Code.Count - offsetElse - 1;
				Code[offsetElse] = seiend;
			}
			return b;
		}
	}
}
