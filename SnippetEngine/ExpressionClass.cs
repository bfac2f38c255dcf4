/*
 * Holds a compiled expression as an array of postfix instructions and runs it on an operand stack.
 * Execute walks Code in order, pushes constants or variable values, pops operands for each
 * operator and hands them to ExpressionExecutionEngine, then returns the single value left on the
 * stack. Names starting with "$$" live in a static dictionary shared by every instance and every
 * run until ResetGlobals clears it. Names starting with a single "$" are read from a dictionary
 * created anew for each Execute call. BringToBytes and LoadFromBytes turn the instruction array
 * into a byte format with a resource pool and back, and the two must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine
{
    /// <summary>
    /// Haupttypfür Laufzeitgespeicherter Expressions
    /// </summary>
    public class ExpressionClass
    {
        /// <summary>
        /// Source text of the expression; LoadFromBytes sets it to null because the byte format
        /// does not carry it.
        /// </summary>
        public string ExpressionSource;
        /// <summary>
        /// Instructions in postfix order; Execute reads them front to back, so each operator must
        /// come after the instructions that push its operands.
        /// </summary>
        public Expression[] Code;
        /// <summary>
        /// Flags gathered during the last Execute call; reset at its start and OR-ed with
        /// err_getUnkownVar whenever an unknown variable is read.
        /// </summary>
        public ErrorStats errors;

        /// <summary>
        /// Keyed by the full name including the "$$" prefix; static, so a value set by one
        /// expression is visible to every other ExpressionClass instance until ResetGlobals.
        /// </summary>
        static Dictionary<string, object> GlobalValues = new Dictionary<string, object>();
        /// <summary>
        /// Holds the result of the most recent Execute on any instance, or null when that run left
        /// the stack empty.
        /// </summary>
        static object _LastResult = null;

        /// <summary>
        /// Löscht alle Globalen Variablen und das ExpressionlastResult
        /// </summary>
        public static void ResetGlobals()
        {
            GlobalValues.Clear();
            _LastResult = null;
        }
        /// <summary>
        /// Hiermit wird der Ausdruck ausgeführt und eine Ergebnis liefernde Expression startet.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public object Execute()
        {
            // Operand stack for this run; a binary operator pops two entries, so an instruction
            // list with too few pushes makes Pop throw InvalidOperationException.
            var stack = new Stack<object>();
            // Variables stored by etSet under a non-global name; created per call, so they vanish
            // when Execute returns.
            var Local = new Dictionary<string, object>();

            errors = ErrorStats.err_None;

            for (int i = 0; i < Code.Count(); i++)
            {
                var opc = Code[i].expressionType;
                object v = Code[i].Value;

                switch (opc)
                {
                    case ExpressionType.etAnd: //AND
                        {
                            // The first Pop yields the right-hand operand (pushed last) and the
                            // second the left-hand one; AND, OR, XOR, ==, !=, + and * give the
                            // same result either way, so passing (a, b) keeps their meaning.
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._AND(a, b);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etOr: //OR
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._OR(a, b);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etXor: //XOR
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._XOR(a, b);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etNot: //NOT
                        {
                            object a = stack.Pop();

                            a = ExpressionExecutionEngine._NOT(a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etEqual: //==
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._EQUAL(a, b);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etNotEqual: //!=
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._NotEQUAL(a, b);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etLessEqual: //<=
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            // Ordered operators get (b, a) so the earlier-pushed value stays on
                            // the left: for the postfix list 2, 5, <= this calls _LessEQUAL(2, 5)
                            // and pushes true.
                            a = ExpressionExecutionEngine._LessEQUAL(b, a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etMoreEqual: //>=
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._MoreEQUAL(b, a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etMore: //>
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._MORE(b, a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etLess: //<
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._LESS(b, a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etPlus: //+
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._ADD(a, b);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etMinus: //-
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            // For 10, 3, - the pops give a = 3 and b = 10, so _MINUS(10, 3) pushes
                            // 7; swapping the arguments would give -7.
                            a = ExpressionExecutionEngine._MINUS(b, a);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etMult: //*
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._Multiply(a, b);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etDiv: 
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._Divide(b, a);

                            stack.Push(a);
                        }
                        break;
                    case ExpressionType.etMod: 
                        {
                            object a = stack.Pop();
                            object b = stack.Pop();

                            a = ExpressionExecutionEngine._MODULO(b, a);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etCall:
                        {
                            // Calls take no operands from the stack; the instruction's own value,
                            // such as "int(42)", carries the function name and its argument text,
                            // and the result is pushed.
                            object a = ExpressionExecutionEngine._Call(v);

                            stack.Push(a);
                        }
                        break;

                    case ExpressionType.etConst: // Konstante oder Variable auf Stackpushen.
                        // String constants double as variable references; any other value type is
                        // pushed unchanged.
                        if (v is string)
                        {
                            var str = v as string;
                            // Global names need at least one character after "$$"; the bare string
                            // "$$" fails this test and is looked up as a local name instead.
                            if (str.Length > 2 && str[0] == '$' && str[1] == '$') //Globale Variable
                            {
                                if (GlobalValues.ContainsKey(str))
                                {
                                    stack.Push(GlobalValues[str]);
                                }
                                else
                                {
                                    // An unknown variable pushes null rather than throwing, so the
                                    // engine's operators that consume it also yield null; the
                                    // error flag records the miss.
                                    stack.Push(null);
                                    errors |= ErrorStats.err_getUnkownVar;
                                }
                            }
                            else if (str.Length > 1 && str[0] == '$') //Lokale Variable
                            {
                                // Only values stored earlier in this same run by etSet can be
                                // found here.
                                if (Local.ContainsKey(str))
                                {
                                    stack.Push(Local[str]);
                                }
                                else
                                {
                                    stack.Push(null);
                                    errors |= ErrorStats.err_getUnkownVar;
                                }
                            }
                            else
                            {
                                // Strings without a "$" prefix, and the one-character string "$",
                                // are pushed as literal text.
                                stack.Push(v); // String als const übergeben
                            }
                        }
                        else
                        {
                            stack.Push(v);
                        }
                        break;
                    case ExpressionType.etSet: //Tue OBJEKT 'STRING'      
                        {
                            // etSet consumes the value and pushes nothing, so assignments do not
                            // add to the final stack count.
                            object val = stack.Pop();

                            var str = v as string;

                            // Only the "$$" prefix selects the global table; every other name,
                            // with or without a single "$", is stored locally, and existing
                            // entries are overwritten.
                            if (str.Length > 2 && str[0] == '$' && str[1] == '$') //Globale Variable
                            {
                                if (GlobalValues.ContainsKey(str))
                                {
                                    GlobalValues[str] = val;
                                }
                                else
                                {
                                    GlobalValues.Add(str, val);
                                }
                            }
                            else //Lokale Variable
                            {
                                if (Local.ContainsKey(str))
                                {
                                    Local[str] = val;
                                }
                                else
                                {
                                    Local.Add(str, val);
                                }
                            }
                        }
                        break;         
                }
            }

            // Exactly one value must remain: more than one means the instruction list pushed
            // values no operator consumed, which throws.
            if (stack.Count > 1)
            {
                throw new ExpressionExecutionEngineException("Ausführungsfehler beim Auswerten des Ausdrucks!\nDer Stack ist beschädigt. Stack.Count()>" + stack.Count.ToString());
            }
            else if (stack.Count == 0)
            {
                // An empty stack, for example a list holding only assignments, is a valid run
                // returning null.
                _LastResult = null;
                return null;
            }
            else
            {
                var Result = stack.Pop();

                _LastResult = Result;

                return Result;
            }
        }

        /// <summary>
        /// Runs the expression and returns its result only when it is a boxed bool; any other
        /// result, including null, gives null, and exceptions from Execute pass through.
        /// </summary>
        public bool? ExecuteBool()
        {
            var res = Execute();
            if (res is bool)
                return (bool)res;
            else
                return null; 
        }

        /// <summary>
        /// Serializes Code into a byte array laid out as: the five chars ".exb-", a short resource
        /// count, the resources, an int instruction count, an int byte length, and the instruction
        /// bytes.
        /// </summary>
        public byte[] BringToBytes()
        {
            var ms = new System.IO.MemoryStream();

            List<object> Res = new List<object>();

            var tmp = new byte[0];

            using (var ms2 = new System.IO.MemoryStream())
            {
                //Serialisiere Binärer Codeinhalt in Ms
                for (int i = 0; i < Code.Count(); i++)
                {
                    // Each instruction writes itself into ms2 and hands any object it needs stored
                    // to this callback, which appends it to the pool and returns its index as a
                    // short; equal objects are not merged, so every callback call adds a new
                    // entry.
                    Code[i].WriteToStream(ms2, (o) =>
                    {
                        Res.Add(o);
                        return (short)((Res.Count) - 1);
                    });
                }
                // The instruction bytes are buffered first because the resource pool, filled
                // during this loop, must precede them in the output.
                tmp = ms2.ToArray();
            }
            using (var bw = new System.IO.BinaryWriter(ms))
            {
                // BinaryWriter writes the char array without a length prefix, so LoadFromBytes
                // reads back exactly five chars.
                bw.Write(".exb-".ToCharArray());
                bw.Write((short)Res.Count);

                //Ressourcenpool schreiben
                for (int i = 0; i < Res.Count; i++)
                {
                    ExecutableByteCode.WriteRessource(bw, Res[i]);
                }

                // The instruction count tells LoadFromBytes how many expressions to read; the byte
                // length that follows is read back but not used there.
                bw.Write(Code.Count());
                bw.Write(tmp.Count());
                bw.Write(tmp);

                bw.Flush();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the layout written by BringToBytes in the same order; the resource pool must be
        /// read before the instructions because instructions refer to its entries by index.
        /// </summary>
        public static ExpressionClass LoadFromBytes(byte[] Data)
        {
            using (var ms = new System.IO.MemoryStream(Data))
            {
                using (var br = new System.IO.BinaryReader(ms))
                {
                    var Identifier = br.ReadChars(".exb-".Length);

                    // A wrong header throws InvalidDataException before anything else is read.
                    if (new string(Identifier) != ".exb-")
                        throw new System.IO.InvalidDataException("Der Datenstrom bildet keine gültige kompilierte binäre Expression ab!");

                    var Respool = br.ReadInt16();

                    List<object> Res = new List<object>();
                    List<Expression> Code = new List<Expression>();

                    for (int i = 0; i < Respool; i++)
                    {
                        Res.Add(ExecutableByteCode.ReadRessource(br));
                    }
                    int CodeLen = br.ReadInt32();
                    int CodeExecLen = br.ReadInt32(); //wird hier nicht benötigt
                    for (int i = 0; i < CodeLen; i++)
                    {
                        // The callback maps a stored short index back to the pool entry, mirroring
                        // the index returned during BringToBytes.
                        var ex = Expression.ReadExpressionFromStream(br, (s) => 
                        {
                            return Res[s];
                        });

                        Code.Add(ex);
                    }
                    // The loaded instance has no source text but can be executed right away.
                    return new ExpressionClass() { Code = Code.ToArray(), ExpressionSource = null };
                }
            }
        }
    }
}
