/*
 * Holds one top-level segment of an expression during parsing: its text and whether it was
 * enclosed in square brackets. Each instance gets a pseudo-random id when it is constructed.
 * Equality, inequality and the hash code compare only that id, so two segments with identical text
 * are still distinct, while copies of the same struct value stay equal. ExprTree relies on this to
 * remove one particular segment from an array by value.
 */
using System;

namespace SnippetEngine
{
    /// <summary>
    /// Hilfsstruktur zum Normalisieren von Ausdrücken
    /// </summary>
    internal struct ExpressionBracket
    {
        private static Random _rand;
        private long id;

        public string Expression;
        public bool Bracket;

        static ExpressionBracket()
        {
            _rand = new Random();
            //Make random cooler
            while (_rand.Next() % 17 != 5)
            {
                _rand.Next();
            }
        }

        /// <summary>
        /// The id is the sum of a random number, the current tick count and the hash of the text,
        /// so it is only probably unique.
        /// </summary>
        public ExpressionBracket(string expression, bool bracket = false)
        {
            Expression = expression;
            Bracket = bracket;
            id = Convert.ToInt64(_rand.Next()) + Convert.ToInt64(Environment.TickCount) + (Expression ?? "").GetHashCode();
        }

        /// <summary>
        /// Compares ids only, never the text or the Bracket flag, so changing Bracket on a copy
        /// does not affect equality.
        /// </summary>
        public static bool operator ==(ExpressionBracket a, ExpressionBracket b)
        {
            return a.id == b.id;
        }

        public static bool operator !=(ExpressionBracket a, ExpressionBracket b)
        {
            return a.id != b.id;
        }

        public override bool Equals(object obj)
        {
            if (obj is ExpressionBracket)
            {
                return ((ExpressionBracket)obj).id == id;
            }
            // Any object that is not an ExpressionBracket falls back to ValueType equality.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Reduces the 64-bit id modulo int.MaxValue so the result fits in an int; a negative
            // id gives a negative hash.
            return Convert.ToInt32(id % int.MaxValue);
        }
    }
}
