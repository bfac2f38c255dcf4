/*
 * Tests for the snippet engine, first for the expression compiler alone and then for whole snippet
 * sheets. The sheets are assembled byte by byte, compiled, run, saved, linked and executed. The
 * helpers Snip, Plugs, Wire and Sheet write the binary layout that the compiler reads; plug IDs
 * match outboxes to inboxes through pairs of wire-node snippets. Compile collects compiler
 * messages as text lines, which the failure tests search by prefix. Values assigned to $$
 * variables are still readable by later, separately compiled expressions, and several assertions
 * rely on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SnippetEngine;
using Xunit;

namespace Tests
{
    public class SnippetEngineTests
    {
        // Snippet-Sheets im Binärformat, das SnippSheetReader liest
        const string Start = "DC3065DE-D624-43DB-91E2-EA473CB48B96", Calc = "976FFC2C-D7F6-4992-BFDF-94F9314C6BF9",
            If = "6FC3BED0-7DB4-44EB-A1C9-550BD6753617", IfElse = "227D4AA8-BA53-4964-ADBE-D5E624BF9073",
            Message = "3A0B15B9-EF16-46F4-BB0A-158F124F90E2", Exit = "D6E812E7-6063-40FD-B519-1B25790ABA87",
            Jump = "8062F8C5-D3FA-4031-9B54-4CCFB0D0FD4E", FunctionCall = "4BD4F477-047D-423D-BB81-E6F98488F874",
            WireNode = "00E8CD7F-1A4E-46D7-93AA-9D94D8ACAB78";

        /// <summary>
        /// The body is built in its own stream first because its length has to precede it. The
        /// frame is then an int marker, the 16 GUID bytes of the snippet type, the body length and
        /// the raw body bytes.
        /// </summary>
        static byte[] Snip(string kennung, Action<BinaryWriter> body)
        {
            var m = new MemoryStream();
            var bw = new BinaryWriter(m);
            // Every body starts with four doubles, 32 bytes, written as zeros here.
            for (int i = 0; i < 4; i++) bw.Write(0.0);
            body(bw);
            bw.Flush();
            var data = m.ToArray();
            var f = new MemoryStream();
            var fw = new BinaryWriter(f);
            fw.Write(123123);
            fw.Write(Guid.Parse(kennung).ToByteArray());
            fw.Write(data.Length);
            fw.Write(data);
            fw.Flush();
            return f.ToArray();
        }

        /// <summary>
        /// Writes the inbox count as an int, then each inbox ID as a long, then the outbox IDs as
        /// longs with no count. For example, Plugs({6}, 7, 8) writes 1, 6, 7, 8.
        /// </summary>
        static Action<BinaryWriter> Plugs(long[] inbox, params long[] outbox)
        {
            return bw =>
            {
                bw.Write(inbox.Length);
                foreach (var p in inbox) bw.Write(p);
                foreach (var p in outbox) bw.Write(p);
            };
        }

        /// <summary>
        /// A wire is two WireNode snippets, each with a plug count of 1 and three longs. The first
        /// is (from, -1, to) and the second (to, from, -1), so -1 fills the slot that the other
        /// node covers.
        /// </summary>
        static IEnumerable<byte[]> Wire(long from, long to)
        {
            foreach (var n in new[] { new[] { from, -1, to }, new[] { to, from, -1 } })
                yield return Snip(WireNode, bw => { bw.Write(1); bw.Write(n[0]); bw.Write(n[1]); bw.Write(n[2]); });
        }

        /// <summary>
        /// The header is an int marker, the length-prefixed name, the main flag as one byte and the
        /// snippet count, followed by the framed snippets back to back. ToList enumerates the lazy
        /// Wire sequences once, so Count and the loop see the same snippets.
        /// </summary>
        static byte[] Sheet(string name, bool main, IEnumerable<byte[]> snippets)
        {
            var all = snippets.ToList();
            var m = new MemoryStream();
            var bw = new BinaryWriter(m);
            bw.Write(555888991);
            bw.Write(name);
            bw.Write(main);
            bw.Write(all.Count);
            foreach (var s in all) bw.Write(s);
            bw.Flush();
            return m.ToArray();
        }

        static byte[] StartSnip(long wire) { return Snip(Start, bw => bw.Write(wire)); }
        static byte[] CalcSnip(long inbox, long outbox, params string[] lines)
        {
            // Calc stores its expression lines after the plugs, as a count followed by
            // length-prefixed strings.
            return Snip(Calc, bw => { Plugs(new[] { inbox }, outbox)(bw); bw.Write(lines.Length); foreach (var l in lines) bw.Write(l); });
        }
        static byte[] MessageSnip(long inbox, long outbox, string text)
        {
            // Message stores a title and then the text after its plugs.
            return Snip(Message, bw => { Plugs(new[] { inbox }, outbox)(bw); bw.Write("Titel"); bw.Write(text); });
        }
        static byte[] ExitSnip(long inbox) { return Snip(Exit, Plugs(new[] { inbox })); }

        /// <summary>
        /// Each message is logged with pos.Raison in front; a failed compile yields null, and tests
        /// look for the reason by prefix.
        /// </summary>
        static ExecutableByteCode Compile(byte[] sheet, List<string> log)
        {
            return SnippetCompilerEngine.CompileSnippSheet(sheet, (msg, pos) => { log.Add(pos.Raison + ": " + msg); return new CompilationDelegateResult(); });
        }

        /// <summary>
        /// The compile result is asserted first, so a compile failure is reported here instead of
        /// failing later on c.
        /// </summary>
        static object Eval(string expression)
        {
            ExpressionClass c;
            Assert.True(ExpressionCompiler.CompileExpression(expression, out c));
            return c.Execute();
        }

        [Fact]
        public void ExpressionsCompileAndEvaluate()
        {
            // $$summe becomes 20 and stays readable by the next, separately compiled expressions:
            // 20+2 is 22 and 20 mod 6 is 2.
            Eval("$$summe = (2+3)*4");
            Assert.Equal(22, Eval("$$summe + 2"));
            Assert.Equal(2, Eval("$$summe % 6"));
            Assert.Equal(10, Eval("((10 - 3) - 2) * 2"));
            Assert.Equal(false, Eval("! true"));
            ExpressionClass c;
            Assert.True(ExpressionCompiler.CompileExpression("3 <= 5", out c));
            Assert.True(c.ExecuteBool());
            Assert.True(ExpressionCompiler.CompileExpression("3 >= 5", out c));
            Assert.False(c.ExecuteBool());
            // An unknown variable still compiles; the problem only shows at run time, as a flag in
            // errors.
            Assert.True(ExpressionCompiler.CompileExpression("$unbekannt == 1", out c));
            c.Execute();
            Assert.True(c.errors.HasFlag(ErrorStats.err_getUnkownVar));
            // Unbalanced parentheses throw ExpressionCompilationException instead of returning
            // false.
            Assert.Throws<ExpressionCompilationException>(() => ExpressionCompiler.CompileExpression("(1+2", out c));
        }

        [Fact]
        public void ComparisonsAndBitwiseNotGiveTheRightResult()
        {
            ExpressionClass c;
            Assert.True(ExpressionCompiler.CompileExpression("3 > 2", out c));
            Assert.Contains(c.Code, e => e.expressionType == ExpressionType.etMore);
            Assert.True(c.ExecuteBool());
            Assert.True(ExpressionCompiler.CompileExpression("3 < 2", out c));
            Assert.Contains(c.Code, e => e.expressionType == ExpressionType.etLess);
            Assert.False(c.ExecuteBool());
            // "!" is logical on booleans but bitwise on integers, so !0 is -1.
            Assert.Equal(-1, Eval("! 0"));
        }

        [Fact]
        public void ExpressionEndingInAnOperatorCompilesLikeOneEndingInABlank()
        {
            foreach (var text in new[] { "3 +", "3 >=" })
            {
                ExpressionClass c, mitLeerzeichen;
                Assert.True(ExpressionCompiler.CompileExpression(text + " ", out mitLeerzeichen));
                Assert.True(ExpressionCompiler.CompileExpression(text, out c));
                Assert.Equal(mitLeerzeichen.ExpressionSource, c.ExpressionSource);
            }
        }

        [Fact]
        public void CompiledExpressionIsSavedAndLoadedAgain()
        {
            ExpressionClass c;
            Assert.True(ExpressionCompiler.CompileExpression("$$geladen = (7 - 2) * 3", out c));
            // Bytes from BringToBytes rebuild runnable code. Running the loaded copy sets
            // $$geladen to (7-2)*3 = 15, which a fresh Eval reads back; seven arbitrary bytes must
            // raise InvalidDataException.
            var loaded = ExpressionClass.LoadFromBytes(c.BringToBytes());
            loaded.Execute();
            Assert.Equal(15, Eval("$$geladen"));
            Assert.Throws<InvalidDataException>(() => ExpressionClass.LoadFromBytes(new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
        }

        [Fact]
        public void SheetWithCalcIfIfElseAndMessagesRuns()
        {
            // Route: Start 1 goes to Calc inbox 2, Calc outbox 3 to If inbox 4, and If outbox 5 to
            // IfElse inbox 6. IfElse outboxes 7 and 8 lead to the "klein" (9) and "gross" (12)
            // messages, each followed by its own Exit. $$wert is 5, so 5 > 2 passes the If and 5
            // <= 3 fails, which takes outbox 8, and "gross" is the only output expected.
            var sheet = Sheet("Haupt", true, new[] {
                StartSnip(1), CalcSnip(2, 3, "$x = 5", "$$wert = $x"),
                Snip(If, bw => { bw.Write("$$wert > 2"); Plugs(new long[] { 4 }, 5)(bw); }),
                Snip(IfElse, bw => { bw.Write("$$wert <= 3"); Plugs(new long[] { 6 }, 7, 8)(bw); }),
                MessageSnip(9, 10, "klein"), ExitSnip(11), MessageSnip(12, 13, "gross"), ExitSnip(14)
            }.Concat(Wire(1, 2)).Concat(Wire(3, 4)).Concat(Wire(5, 6)).Concat(Wire(7, 9)).Concat(Wire(10, 11)).Concat(Wire(8, 12)).Concat(Wire(13, 14)));
            var log = new List<string>();
            var exe = Compile(sheet, log);
            Assert.NotNull(exe);

            var output = new List<object>();
            // The first callback records each output and returns true; the second answers every
            // request with null.
            exe.Execute(o => { output.Add(o); return true; }, s => null);
            Assert.Equal(new object[] { "gross" }, output);
            Assert.Equal(5, Eval("$$wert"));
        }

        [Fact]
        public void IfElseWithOneBranchUnwiredIsReported()
        {
            // IfElse outbox 4 has no wire, so compiling must fail with a message starting "outbox
            // empty".
            var sheet = Sheet("Halb", true, new[] {
                StartSnip(1), Snip(IfElse, bw => { bw.Write("1 == 1"); Plugs(new long[] { 2 }, 3, 4)(bw); }), ExitSnip(5)
            }.Concat(Wire(1, 2)).Concat(Wire(3, 5)));
            var log = new List<string>();
            Assert.Null(Compile(sheet, log));
            Assert.Contains(log, l => l.StartsWith("outbox empty"));
        }

        [Fact]
        public void BrokenWireIsReported()
        {
            // Wire(1, 3) ends at plug 3, which no snippet has (Exit's inbox is 2), so compiling
            // fails with "WireID not found.".
            var sheet = Sheet("Kaputt", true, new[] { StartSnip(1), ExitSnip(2) }.Concat(Wire(1, 3)));
            var log = new List<string>();
            Assert.Null(Compile(sheet, log));
            Assert.Contains(log, l => l.StartsWith("WireID not found."));
        }

        [Fact]
        public void SavedSheetsAreLinkedAndJumpIntoSecondSheet()
        {
            // The main sheet sets $$sprung to 1, jumps to "Zweit", then outputs "zurück". The
            // expected order shows the second sheet runs, adding 41 and outputting "in Zweit",
            // before the main sheet continues, which leaves 42.
            var main = Sheet("Haupt", true, new[] {
                StartSnip(1), CalcSnip(2, 3, "$$sprung = 1"),
                Snip(Jump, bw => { Plugs(new long[] { 4 }, 5)(bw); bw.Write("Zweit"); }),
                MessageSnip(6, 7, "zurück"), ExitSnip(8)
            }.Concat(Wire(1, 2)).Concat(Wire(3, 4)).Concat(Wire(5, 6)).Concat(Wire(7, 8)));
            var second = Sheet("Zweit", false, new[] {
                StartSnip(1), CalcSnip(2, 3, "$$sprung = $$sprung + 41"), MessageSnip(4, 5, "in Zweit"), ExitSnip(6)
            }.Concat(Wire(1, 2)).Concat(Wire(3, 4)).Concat(Wire(5, 6)));

            var linker = new SnippetLinker();
            // Each sheet is compiled, saved and bound as bytes; the non-main sheet is bound first,
            // and hasMainPage is true once the main one follows.
            foreach (var sheet in new[] { second, main })
            {
                var saved = new MemoryStream();
                Compile(sheet, new List<string>()).SaveToStream(saved);
                Assert.True(linker.BindExecutableByteCode(saved.ToArray()));
            }
            Assert.True(linker.hasMainPage);
            var linked = new MemoryStream();
            Assert.True(linker.LinkProject(linked));

            var output = new List<object>();
            // The linked bytes are loaded from a new stream, and this Execute takes only the
            // output callback.
            new SnippetExecutable(new MemoryStream(linked.ToArray())).Execute(o => { output.Add(o); return true; });
            Assert.Equal(new object[] { "in Zweit", "zurück" }, output);
            Assert.Equal(42, Eval("$$sprung"));
        }

        [Fact]
        public void FunctionCallSnippetCallsRegisteredFunction()
        {
            object[] received = null;
            // The function is registered as "Protokoll" and called as "protokoll", so the name
            // lookup is expected to ignore case. The delegate keeps its arguments and returns how
            // many there are.
            ExpressionExecutionEngine._RegisterExternalFunction("Protokoll", a => { received = a; return a.Length; });
            // The argument text is split at semicolons: 1+2 evaluates to 3, 4 stays 4, and the
            // quoted text arrives with its quotes. LastResult is the function's return value,
            // which is 3 for three arguments.
            var sheet = Sheet("Funktion", true, new[] {
                StartSnip(1),
                Snip(FunctionCall, bw => { bw.Write(0); bw.Write("protokoll"); bw.Write("1+2;4;\"drei\""); Plugs(new long[] { 2 }, 3)(bw); }),
                ExitSnip(4)
            }.Concat(Wire(1, 2)).Concat(Wire(3, 4)));
            var exe = Compile(sheet, new List<string>());
            exe.Execute(o => true, s => null);
            Assert.Equal(new object[] { 3, 4, "\"drei\"" }, received);
            Assert.Equal(3, exe.LastResult);
        }
    }
}
