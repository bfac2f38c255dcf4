/*
 * Performs the work a compiled expression's instructions call for: arithmetic, comparison, bitwise
 * or logical operators on boxed values, and calls to named functions kept in a static registry.
 * Numeric operands are promoted to the wider type in the order byte, short, int, long, double
 * (bitwise operators accept only the integer types), and unsupported type combinations yield null
 * rather than throwing. _Call parses text like "name(arg1;arg2)", looks up the lowercased name in
 * the registry and passes the argument texts as strings. An optional debug hook decides whether
 * calling an unregistered function throws or returns an empty string.
 */
using System;
using System.Collections.Generic;

namespace SnippetEngine
{
    public static class ExpressionExecutionEngine
    {
        /// <summary>
        /// Function registry; every key is lowercase because the built-ins and
        /// _RegisterExternalFunction both store lowercase names and each lookup lowercases the
        /// requested name, making names case-insensitive.
        /// </summary>
        private static Dictionary<string, CallExternalFunction> Externals;

        /// <summary>
        /// Called for unknown function names; the hook sets Cancel to true to make _Call throw, or
        /// leaves it false to let the call yield an empty string.
        /// </summary>
        public delegate void SnippetEngineDebugHook(string message, ref bool Cancel);
        private static SnippetEngineDebugHook _debugHook = null;

        /// <summary>
        /// Stores the hook in a static field, so it applies to every expression; passing null
        /// restores throwing on unknown functions.
        /// </summary>
        public static void setDebugMode(SnippetEngineDebugHook hook)
        {
            _debugHook = hook;
        }

        /// <summary>
        /// Built-in functions. Every argument array comes from _Call splitting the text between the
        /// parentheses on ';', so arguments are strings.
        /// </summary>
        static ExpressionExecutionEngine()
        {
            Externals = new Dictionary<string, CallExternalFunction>();
            // The date and time functions ignore their arguments and format the current local date
            // or time with the current culture's short or long pattern.
            Externals.Add("date", (a) => { return DateTime.Today.ToShortDateString(); });
            Externals.Add("datelong", (a) => { return DateTime.Today.ToLongDateString(); });
            Externals.Add("time", (a) => { return DateTime.Now.ToShortTimeString(); });
            Externals.Add("timelong", (a) => { return DateTime.Now.ToLongTimeString(); });
            // Conversion functions use only the first argument text: "int(42)" gives the int 42,
            // "bool(true)" gives true; extra arguments are ignored, and text that does not parse
            // makes Convert throw FormatException.
            Externals.Add("int", (a) => { return Convert.ToInt32(a[0]); });
            Externals.Add("long", (a) => { return Convert.ToInt64(a[0]); });
            Externals.Add("double", (a) => { return Convert.ToDouble(a[0]); });
            Externals.Add("bool", (a) => { return Convert.ToBoolean(a[0]); });
            Externals.Add("str", (a) => { return Convert.ToString(a[0]); });
        }

        /// <summary>
        /// Names are lowercased before storing; Dictionary.Add throws ArgumentException if the
        /// name, in any letter case, is already registered, including the built-ins.
        /// </summary>
        public static void _RegisterExternalFunction(string name, CallExternalFunction external)
        {
            Externals.Add(name.ToLower(), external);
        }

        /// <summary>
        /// Removing an absent name is silently ignored.
        /// </summary>
        public static void _UnregisterExterrnalFunction(string name)
        {
            if (Externals.ContainsKey(name.ToLower()))
                Externals.Remove(name.ToLower());
        }

        /// <summary>
        /// Invokes a registered function with arguments that are already split, skipping _Call's
        /// parsing and debug hook; an unknown name throws.
        /// </summary>
        internal static object _Invoke(string func, object[] fparams)
        {
            if (!Externals.ContainsKey(func.ToLower()))
                throw new ExpressionExecutionEngineException("Funktion mit dem Namen \"" + func + "\" wurde nicht im ExpressionExecutionEngine hinterlegt.");
            return Externals[func.ToLower()](fparams);
        }

        #region OperatorLogic
        /// <summary>
        /// Bitwise AND for integer operands and logical AND for two bools; both operands are
        /// already evaluated, so nothing short-circuits.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _AND(object a, object b)
        {
            if (a is bool && b is bool)
                return (bool)a && (bool)b;
            else
            {
                // A null, double, string, or a bool paired with a non-bool fails this integer test
                // and the method returns null.
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte)) //Not an Integer!!
                    return null;
                else
                    if (a is long || b is long)
                {
                    // The result takes the widest integer type among the operands: (byte)12 with
                    // int 10 reaches the int branch and returns 12 & 10 = 8 as an int.
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o = o & p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o = o & p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o = (short)(o & p);
                    return o;
                }
                else //byte
                {
                    // Reached only when both operands are byte.
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o = (byte)(o & p);
                    return o;
                }
            }
        }

        /// <summary>
        /// Same type rules and promotion as _AND, with | and logical OR: (short)5 | (short)2
        /// returns the short 7.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _OR(object a, object b)
        {
            if (a is bool && b is bool)
                return (bool)a || (bool)b;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte)) //Not an Integer!!
                    return null;
                else
                    if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o = o | p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o = o | p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o = (short)(o | p);
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o = (byte)(o | p);
                    return o;
                }
            }
        }

        /// <summary>
        /// Same type rules and promotion as _AND; for bools, ^ is true when exactly one operand is
        /// true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _XOR(object a, object b)
        {
            if (a is bool && b is bool)
                return (bool)a ^ (bool)b;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte)) //Not an Integer!!
                    return null;
                else
                    if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o = o ^ p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o = o ^ p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o = (short)(o ^ p);
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o = (byte)(o ^ p);
                    return o;
                }
            }
        }
        /// <summary>
        /// Logical negation for bool, bitwise complement for integers with the result kept in the
        /// operand's own type; other values give null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _NOT(object a)
        {
            if (a is bool)
                return !((bool)a);
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte)) //Not an Integer!!
                    return null;
                else
                {
                    if (a is long)
                    {
                        long l = Convert.ToInt64(a);
                        l = ~l;
                        return l;
                    }
                    else if (a is int)
                    {
                        int l = Convert.ToInt32(a);
                        l = ~l;
                        return l;
                    }
                    else if (a is short)
                    {
                        // ~ on a short yields an int, so the cast brings it back: (short)0 becomes
                        // the short -1.
                        short l = Convert.ToInt16(a);
                        l = (short)~l;
                        return l;
                    }
                    else
                    {
                        // ~ on a byte would produce an int, so XOR with 0xFF flips the eight bits
                        // and stays a byte: 0x0F becomes 0xF0.
                        byte l = Convert.ToByte(a);
                        l = (byte)(l ^ ((byte)0xFF));
                        return l;
                    }
                }
            }
        }
        #endregion
        #region Comparsion
        /// <summary>
        /// Compares two bools or two strings directly, strings by ordinal character content;
        /// numbers are promoted first, so the int 3 equals the double 3.0. A string against a
        /// number, or any null, yields null rather than false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _EQUAL(object a, object b)
        {
            if (a is bool && b is bool)
                return (bool)a == (bool)b;
            else if (a is string && b is string)
                return (string)a == (string)b;
            else
            {
                // Double is accepted here, unlike in the bitwise operators; any operand outside
                // these five numeric types returns null.
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    // Double comparison follows IEEE rules, so NaN never equals anything,
                    // including itself.
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = o == p;
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = o == p;
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = o == p;
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = o == p;
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = o == p;
                    return res;
                }
            }
        }

        /// <summary>
        /// Mirrors _EQUAL and returns its negation for every case that gives a bool; unsupported
        /// combinations still give null, not true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _NotEQUAL(object a, object b)
        {
            if (a is bool && b is bool)
                return !((bool)a == (bool)b);
            else if (a is string && b is string)
                return (string)a != (string)b;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = !(o == p);
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = !(o == p);
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = !(o == p);
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = !(o == p);
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = !(o == p);
                    return res;
                }
            }
        }
        /// <summary>
        /// a is the left operand, because Execute passes the earlier-pushed value first. Bools,
        /// strings and nulls yield null, so strings cannot be ordered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _LessEQUAL(object a, object b)
        {
            if (a is bool || b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    // Mixed int and double operands compare as doubles, so 2 <= 2.0 is true.
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = o <= p;
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = o <= p;
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = o <= p;
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = o <= p;
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = o <= p;
                    return res;
                }
            }
        }
        /// <summary>
        /// Same rules as _LessEQUAL with &gt;=: _MoreEQUAL(5, (byte)5) promotes both to int and
        /// returns true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _MoreEQUAL(object a, object b)
        {
            if (a is bool || b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = o >= p;
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = o >= p;
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = o >= p;
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = o >= p;
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = o >= p;
                    return res;
                }
            }
        }

        /// <summary>
        /// Same rules as _LessEQUAL with a strict &lt;; for double operands any comparison with NaN
        /// returns false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _LESS(object a, object b)
        {
            if (a is bool || b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = o < p;
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = o < p;
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = o < p;
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = o < p;
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = o < p;
                    return res;
                }
            }
        }

        /// <summary>
        /// Same rules as _LessEQUAL with a strict &gt;: _MORE(2.5, 2) converts 2 to double and
        /// returns true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _MORE(object a, object b)
        {
            if (a is bool || b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    var res = o > p;
                    return res;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    var res = o > p;
                    return res;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    var res = o > p;
                    return res;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    var res = o > p;
                    return res;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    var res = o > p;
                    return res;
                }
            }
        }
        #endregion
        #region Mathematics

        /// <summary>
        /// Adds two numeric operands after promotion; strings are not concatenated and bools are
        /// not accepted, both giving null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _ADD(object a, object b)
        {
            // Two bools return null here; a bool mixed with a number also ends in null through the
            // numeric type test below.
            if (a is bool && b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    o += p;
                    return o;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o += p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o += p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    // Compound assignment converts the sum back to short, so the result type
                    // matches the promoted operand type even though short arithmetic is computed
                    // as int.
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o += p;
                    return o;
                }
                else //byte
                {
                    // Byte results stay byte: (byte)200 + (byte)50 returns the byte 250.
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o += p;
                    return o;
                }
            }
        }

        /// <summary>
        /// Computes a minus b, where a is the left operand that Execute pushed first: _MINUS(10, 3)
        /// returns 7.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _MINUS(object a, object b)
        {
            if (a is bool && b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    o -= p;
                    return o;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o -= p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o -= p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o -= p;
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o -= p;
                    return o;
                }
            }
        }

        /// <summary>
        /// Multiplies after promotion; an int times a double returns a double, so 4 * 0.5 gives
        /// 2.0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _Multiply(object a, object b)
        {
            if (a is bool && b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    o *= p;
                    return o;
                }
                else if (a is long || b is long)
                {
                    // A long operand pulls both into long: int 3 times long 4 returns the long 12.
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    o *= p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o *= p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o *= p;
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o *= p;
                    return o;
                }
            }
        }

        /// <summary>
        /// Computes a divided by b with a as the left operand. Integer branches truncate toward
        /// zero, so 7 / 2 gives 3 while 7 / 2.0 gives 3.5.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _Divide(object a, object b)
        {
            if (a is bool && b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    // Double division by zero yields infinity or NaN instead of throwing.
                    o /= p;
                    return o;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    // Integer division by zero throws DivideByZeroException, which propagates out
                    // of Execute.
                    o /= p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o /= p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o /= p;
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o /= p;
                    return o;
                }
            }
        }

        /// <summary>
        /// Remainder of a divided by b, a being the left operand; the sign follows the dividend, so
        /// -7 % 3 gives -1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _MODULO(object a, object b)
        {
            if (a is bool && b is bool)
                return null;
            else
            {
                if (!(a is int) && !(a is long) && !(a is short) && !(a is byte) && !(a is double)) //Not an Integer!!
                    return null;
                else if (!(b is int) && !(b is long) && !(b is short) && !(b is byte) && !(b is double)) //Not an Integer!!
                    return null;
                else
                    if (a is double || b is double)
                {
                    // A double remainder by zero yields NaN; the integer branches below throw
                    // DivideByZeroException for a zero divisor.
                    double o = Convert.ToDouble(a);
                    double p = Convert.ToDouble(b);

                    o %= p;
                    return o;
                }
                else if (a is long || b is long)
                {
                    long o = Convert.ToInt64(a);
                    long p = Convert.ToInt64(b);

                    // Integer remainders keep the promoted type: (long)10 % 4 returns the long 2.
                    o %= p;
                    return o;
                }
                else if (a is int || b is int)
                {
                    int o = Convert.ToInt32(a);
                    int p = Convert.ToInt32(b);

                    o %= p;
                    return o;
                }
                else if (a is short || b is short)
                {
                    short o = Convert.ToInt16(a);
                    short p = Convert.ToInt16(b);

                    o %= p;
                    return o;
                }
                else //byte
                {
                    byte o = Convert.ToByte(a);
                    byte p = Convert.ToByte(b);

                    o %= p;
                    return o;
                }
            }
        }
        #endregion
        #region Call
        /// <summary>
        /// Parses a call text from an etCall instruction and runs the matching registered function.
        /// For "Max(1;2)" the name is everything before the first '(' (lowercased to "max"), the
        /// argument text is everything between that '(' and the last ')', and splitting on ';'
        /// gives "1" and "2".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static object _Call(object a)
        {
            // Any non-string instruction value throws here.
            if (!(a is string))
                throw new ExpressionCompilationException("Fataler Fehler:\nDer _CALL erwartet einen String auf dem Stack. Kein " + a.GetType().Name + ".");

            var b = a as string;
            string func;
            string functionparams;
            // Without '(' the whole text is the name and the argument text is empty; Split then
            // returns a one-element array holding the empty string, not an empty array.
            if (b.IndexOf('(') == -1)
            {
                func = b;
                functionparams = "";
            }
            else
            {
                // An opening '(' with no ')' anywhere is rejected as malformed.
                if (b.LastIndexOf(')') == -1)
                    throw new ExpressionCompilationException("Fataler Fehler:\nFunktionsaufruf überschreitet zulässige Länge. (Missing \")\"?\n" + b);

                // Only the name is lowercased; the argument texts keep their casing.
                func = b.Substring(0, b.IndexOf('(')).ToLower();
                // Text between the first '(' and the last ')' is kept raw, so "f(g(1);2)" passes
                // the strings "g(1)" and "2"; nested calls are not evaluated and whitespace is not
                // trimmed.
                functionparams = b.Substring(b.IndexOf('(') + 1, b.LastIndexOf(')') - b.IndexOf('(') - 1);
            }

            var fparams = functionparams.Split(';');

            // Lowercasing again covers the branch without parentheses, where func keeps the
            // caller's casing.
            if (!Externals.ContainsKey(func.ToLower()))
            {
                // Without a hook an unknown function throws; with a hook, stop starts false and
                // only becomes true if the hook sets its Cancel argument.
                bool stop = true;
                if (_debugHook != null)
                {
                    stop = false;
                    _debugHook("Aufruf von externer Funktion: " + func, ref stop);
                }
                if (stop)
                    throw new ExpressionCompilationException("Fataler Fehler:\nFunktion mit dem Namen \"" + func + "\" wurde nicht im ExpressionExecutionEngine hinterlegt.");
                // When the hook lets execution continue, the unknown call yields an empty string,
                // which the numeric operators then turn into null.
                return "";
            }
            else
                return Externals[func.ToLower()](fparams);
        }
        #endregion
    }
}
