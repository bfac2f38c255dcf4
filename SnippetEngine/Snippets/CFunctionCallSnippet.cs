/*
 * Calls a named function with parameters given as expressions. ReadFromSnippet reads the function
 * name and a semicolon-separated parameter string and compiles each parameter at once, so Prepare
 * has nothing left to check. WriteInstructions emits one load per parameter, then the call, then
 * continues along the outbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
	/// <summary>
	/// Zustand eines Funktionsaufrufs der VMM.
	/// </summary>
	public enum status
	{
		stat_Okay = 0
	}

	/// <summary>
	/// Ein Snippet ist im Snippet-Sheet fehlerhaft beschrieben.
	/// </summary>
	public class SnippetFormatException : Exception
	{
		public long SnippetId { get; private set; }

		public SnippetFormatException(string message, long snippetId) : base(message)
		{
			SnippetId = snippetId;
		}
	}

	/// <summary>
	/// Dieses Snippet führt Funktionen der VMM aus.
	/// </summary>
	public class CFunctionCallSnippet : CompilerSnippetClass
	{
		public status VmmFuncCallStatus = status.stat_Okay;
		public string FunctionName = "";
		public string plainParams = "";
		public ExpressionClass[] codedParams;

		#region Kennung

		public override Guid Kennung
		{
			get { return Guid.Parse("4BD4F477-047D-423D-BB81-E6F98488F874"); }
		}

		#endregion

		#region interface-methods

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

					// Status, function name and parameter string are read before the plugs, so the
					// payload must hold them in that order.
					VmmFuncCallStatus = (status)br.ReadInt32();
					FunctionName = br.ReadString();
					plainParams = br.ReadString();

					var plugc = br.ReadInt32();
					for (int i = 0; i < plugc; i++)
					{
						AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
					}
					AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
				}
			}

			var pp = "";
			List<ExpressionClass> expb = new List<ExpressionClass>();

			// Splitting on ';' skips empty pieces, so "a;;b;" yields the two parameters a and b. A
			// piece that fails to compile throws with snippet id 0.
			foreach (var i in plainParams)
			{
				if (i == ';')
				{ //parameter ende
					if(pp.Length > 0)
					{
						ExpressionClass ec = null;
						bool b = ExpressionCompiler.CompileExpression(pp, out ec);
						if (!b)
						{
							throw new SnippetFormatException("Ungültiger Parameter eines Snippets.", 0);
						}
						expb.Add(ec);
					}
					pp = "";
				}
				else pp += i;
			}

			// The last piece has no closing ';' and is compiled here.
			if(pp.Length > 0)
			{
				ExpressionClass ec = null;
				bool b = ExpressionCompiler.CompileExpression(pp, out ec);
				if (!b)
				{
					throw new SnippetFormatException("Ungültiger Parameter eines Snippets.", 0);
				}
				expb.Add(ec);
			}
			codedParams = expb.ToArray();

			return true;
		}

		public override bool Prepare(out string[] Informations)
		{
			Informations = new string[] { };
			return true;
		}

		public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
		{
			// Parameters are loaded in their written order; each p1 is the handle that
			// safeRessource returns for the compiled expression.
			SnippetExecutionInstruction[] seis = (from exp in codedParams select new SnippetExecutionInstruction() { Code = SnippetExecutionInstruction.InstructionOpCode.ioLoadStackBase, p1 = safeRessource(exp) }).ToArray();
			
			Code.AddRange(seis);

			SnippetExecutionInstruction sei2 = new SnippetExecutionInstruction();
			sei2.Code = SnippetExecutionInstruction.InstructionOpCode.ioInvokeFunction;
			sei2.p1 = safeRessource(FunctionName);
			// The parameter count also goes through safeRessource, like the function name.
			sei2.p2 = safeRessource(seis.Length);

			Code.Add(sei2);

			return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
		}

		#endregion
	}
}
