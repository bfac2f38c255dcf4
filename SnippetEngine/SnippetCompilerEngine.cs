/*
 * Turns a serialized snippet sheet into an ExecutableByteCode by running fixed stages in order:
 * read, normalize wires, connect plugs, prefetch data, then emit instructions. Each stage reports
 * progress and problems through the CompilationLogEntry callback. The connection and prefetch
 * stages each return a success flag plus a critical flag, and CompileSnippSheet folds these
 * together. A plain failure only produces a warning and compilation goes on. A critical failure, a
 * missing start snippet or any SnippetCompilationException raised while emitting instructions
 * makes CompileSnippSheet return null. CompileIt gathers the resources that snippets hand over
 * during emission into an indexed list that travels with the code.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine
{
    public static class SnippetCompilerEngine
    {
        /// <summary>
        /// Compiles the given data.
        /// </summary>
        /// <param name="data">Serialized snippsheet</param>
        /// <param name="callback">Delegate for logging function</param>
        /// <returns>Compiled snippsheet, bound in a executable instance, or null if critical failure</returns>
        public static ExecutableByteCode CompileSnippSheet(byte[] data, CompilationLogEntry callback)
        {
            bool critical = false;
            // ret collects any failure across the stages and critical only those that abort. The
            // size in the next log line uses integer division, so 1500 bytes shows as 1 kBytes and
            // anything under 1024 as 0.
            bool ret = true;

            //do the compilation stuff...
            callback("Lese Datenstruktur " + (data.Count()/1024).ToString() + " kBytes...", new CompilationErrorPosition("start SnippSheet compilation...", -1, CompilationErrorPosition.CompilationErrorType.NoError));

            bool isMainSheet;
            string title;
            // The reader also reports whether the sheet is the main sheet and what its title is;
            // both are attached to the finished ExecutableByteCode at the end.
            CompilerSnippetClass[] css = SnippSheetReader.ReadSnippSheet(data, out isMainSheet, out title);

            callback("Datenstruktur gelesen "+css.Count().ToString()+" Strukturen eingelesen.", new CompilationErrorPosition("SnippSheet read...", -1, CompilationErrorPosition.CompilationErrorType.NoError));

            //try normalizing...
            callback("Normalisieren...", new CompilationErrorPosition("SnippSheet normalize...", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            // The count before normalizing is kept so the log can report how many structures
            // NormalizeWires dropped, e.g. 12 before and 9 after reports 3.
            int BeforeCount = css.Count();
            css = SnippSheetReader.NormalizeWires(css, callback);
            callback("Es konnten " + (BeforeCount - css.Count()).ToString() + " Strukturen entfernt werden.", new CompilationErrorPosition("SnippSheet normalize removes", BeforeCount - css.Count(), CompilationErrorPosition.CompilationErrorType.NoError));

            //now try to connect struktures...
            callback("Verbinde Strukturen", new CompilationErrorPosition("SnippSheetClasses connect...", -1, CompilationErrorPosition.CompilationErrorType.NoError));

            bool tmp;
            // tmp is reused as each stage's critical flag. ret is ANDed and critical ORed, so a
            // later successful stage cannot hide an earlier failure.
            ret &= MakeConnection(css,callback,out tmp);
            critical |= tmp;

            //prefetch data...
            callback("Bereite Daten vor...", new CompilationErrorPosition("prefetch", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            ret &= PrefetchData(css, out tmp, callback);
            critical |= tmp;

            // Either stage that reports critical also returns false, so a critical failure always
            // lands in the second branch; a plain failure only logs a warning and compilation
            // continues.
            if (ret == false && critical == false)
            {
                //warn user of minor issues
                callback("Es traten Fehler bei der Bearbeitung auf!", new CompilationErrorPosition("errors", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            }
            else if (ret == false && critical == true)
            {
                //abort compilation due to major issues
                callback("Es traten schwerwiegende Fehler bei der Bearbeitung auf! Kompilieren abgebrochen.", new CompilationErrorPosition("fatal errors", -1, CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));
                return null;
            }

            //compile data...
            callback("Schreibe ByteCode", new CompilationErrorPosition("compile", -1, CompilationErrorPosition.CompilationErrorType.NoError));

            object[] RessourceList;
            SnippetExecutionInstruction[] codeBlock;
            try
            {
                // CompileIt signals a missing start snippet by throwing. That and any other
                // SnippetCompilationException from instruction writing are logged with their
                // position and turn into a null result.
                codeBlock = CompileIt(css, callback,out RessourceList);
            }
            catch (SnippetCompilationException ex)
            {
                callback(ex.Message, ex.ErrorPosition);
                return null;
            }

            callback("ByteCode erzeugt...", new CompilationErrorPosition("compile done", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            // The indices handed out by the resource delegate in CompileIt are positions in
            // RessourceList, which is bound here together with the code.
            ExecutableByteCode ebc = new ExecutableByteCode(codeBlock, RessourceList);
            ebc.Title = title;
            if (isMainSheet) ebc.setMainSheet();

            return ebc;
        }

        /// <summary>
        /// Load all data in the snippet sheet.
        /// </summary>
        /// <param name="snippets"></param>
        /// <param name="critical"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static bool PrefetchData(CompilerSnippetClass[] snippets, out bool critical, CompilationLogEntry callback)
        {
            bool ret = true;
            critical = false;

            // Every snippet is prepared even after an earlier one failed, so all warnings and
            // errors of the sheet are reported in one pass.
            foreach (CompilerSnippetClass css in snippets)
            {
                try
                {
                    string[] warnings;

                    // A false return from Prepare makes the result false but is not critical; its
                    // warnings are logged as NoError entries tagged with the snippet's Id.
                    ret &= css.Prepare(out warnings);

                    if(warnings.Count()>0)
                    {
                        foreach(string s in warnings)
                        {
                            callback(s, new CompilationErrorPosition("prefetching", css.Id, CompilationErrorPosition.CompilationErrorType.NoError));
                        }
                    }
                }
                catch (SnippetCompilationException ex)
                {
                    // An exception from Prepare counts as critical; the loop still goes on with
                    // the next snippet.
                    callback(ex.Message, ex.ErrorPosition);
                    critical = true;
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Requires at least one CStartSnippet and calls WriteInstructions only on the first one
        /// found, so everything emitted must be reached from that start snippet.
        /// </summary>
        public static SnippetExecutionInstruction[] CompileIt(CompilerSnippetClass[] snippets, CompilationLogEntry callback, out object[] data)
        {
            List<object> _data = new List<object>();

            //search startpoint
            if(!snippets.Any(cc=>cc is CStartSnippet))
            {
                throw new SnippetCompilationException("Kein Startpunkt gefunden!", new CompilationErrorPosition("no entry point", -1, CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));
            }

            CompilerSnippetClass start = snippets.First(cc => cc is CStartSnippet);

            //start compilation process...
            List<SnippetExecutionInstruction> _Code = new List<SnippetExecutionInstruction>();

            //connect first snippet to start
            bool ret = start.WriteInstructions(_Code, ob =>
            {
                // Resource delegate: each object is appended and its index returned, so the first
                // call yields 0 and the next 1. Equal objects are not merged here.
                _data.Add(ob);
                return _data.Count() - 1;
            });

            //creater return structures
            data = _data.ToArray();

            //Check for similar variablenames
            List<string> vars = new List<string>();
            // Only ExpressionClass resources are scanned, and their variable names are collected
            // in order across all expressions.
            foreach (object o in data)
            {
                if (o is ExpressionClass)
                {
                    string[] vs = ExpressionCompiler.extractVariables(o as ExpressionClass, ExpressionCompiler.ExtractVariablesScope.all);
                    foreach (string s in vs)
                    {
                        //does it contain a variable with differ'd case?
                        if (vars.Any(ss => ss.ToLower() == s.ToLower()))
                        {
                            // A hint is raised when a name matches an earlier one only if case is
                            // ignored. After count, Count gives a hint, while count again gives
                            // none because that exact spelling is already present.
                            if (!vars.Contains(s))
                            {
                                callback("Variablen unterscheiden sich in ihrer Groß-/Kleinschreibung! Abweichung gewollt? " + s, new CompilationErrorPosition("case sensivity", -1, CompilationErrorPosition.CompilationErrorType.CompilationHints));
                            }
                        }
                        // Every occurrence is added, exact repeats included. The check only
                        // produces hints and never stops compilation.
                        vars.Add(s);
                    }
                }
            }


            return _Code.ToArray();
        }

        /// <summary>
        /// Connects all snippets in a sheet.
        /// </summary>
        /// <param name="snippets"></param>
        /// <param name="callback"></param>
        /// <param name="critical_errors"></param>
        /// <returns></returns>
        private static bool MakeConnection(CompilerSnippetClass[] snippets, CompilationLogEntry callback, out bool critical_errors)
        {
            bool ret = true;
            bool critical = false;

            // All plugs of every snippet are gathered before any connection is made, so a snippet
            // can resolve a wire to a plug owned by a snippet later in the array.
            List<Plugs> plugs = new List<Plugs>();
            foreach (CompilerSnippetClass cc in snippets)
            {
                plugs.AddRange(cc.getPlugs());
            }

            foreach (CompilerSnippetClass cc in snippets)
            {
                // Wire-node snippets contribute their plugs above but are not asked to connect.
                if (!(cc is CWireNodeSnippet))
                {
                    try
                    {
                        cc.MakeConnection(id =>
                        {
                            // The lookup returns the first plug carrying the wire id, or null when
                            // no plug has it; how a null is handled is up to the snippet.
                            if (plugs.Any(p => p.WireID == id))
                            {
                                return plugs.First(p => p.WireID == id);
                            }
                            return null;
                        });
                    }
                    catch (SnippetCompilationException ex)
                    {
                        if (callback != null) callback(ex.Message, ex.ErrorPosition);

                        // Severity is decided by the reason text. Only the exact reasons for two
                        // connected inbox or two connected outbox plugs are critical, and any
                        // other reason is a plain failure, so changing those texts where they are
                        // raised changes this classification.
                        if (ex.ErrorPosition.Raison == "Two inbox plugs are connected" || ex.ErrorPosition.Raison == "Two outbox plugs are connected")
                        {
                            critical = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            critical_errors = critical;

            // A critical error also forces false, so callers can rely on critical implying
            // failure.
            if (critical) ret = false;
            return ret;
        }
    }
}
