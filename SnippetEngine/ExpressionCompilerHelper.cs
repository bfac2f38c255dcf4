/*
 * Provides the two text splitters used by ExprTree.Normalize. TestAufKlammern cuts a normalized
 * expression into top-level segments at square brackets and marks which segments were bracketed.
 * isRegExpr finds the first operator token in a space-separated text and splits it into left,
 * operator and right parts. Both depend on the output of NormalizeString, in which operators are
 * delimited by spaces and grouping parentheses have become square brackets.
 */
using System;
using System.Linq;

namespace SnippetEngine
{
    internal static class ExpressionCompilerHelper
    {
        /// <summary>
        /// Stops at the first token that exactly matches an operator. Tokens are the
        /// space-separated pieces, so "a+b" written without spaces contains no operator token.
        /// Example: "a + b * c" gives left "a", op "+" and right "b * c".
        /// </summary>
        public static bool isRegExpr(string expression, out string left, out string right, out string op)
        {
            string[] items = expression.Split(' ');
            if (items.Count() == 0)
            {
                left = null;
                right = null;
                op = expression;
                return false;
            }
            for (int i = 0; i < items.Count(); i++)
            {
                string str = items[i];
                if (str == "&" || str == "|" || str == "^" || str == "=" || str == "==" || str == "!=" || str == "<" || str == ">" || str == "<=" || str == ">=" || str == "!" || str == "+" || str == "-" || str == "*" || str == "/" || str == "%")
                {
                    // Text that is nothing but an operator returns with both sides null, which
                    // Normalize treats as a bare operator node.
                    if (items.Count() == 1)
                    {
                        left = null;
                        right = null;
                        op = items[0];
                        return true;
                    }
                    // The tokens before the operator are joined again with single spaces. Empty
                    // tokens produced by leading spaces yield empty text, so " + b" gives left ""
                    // and right "b".
                    left = "";
                    foreach (string part in items.Take(i))
                    {
                        left += part + ' ';
                    }

                    if (left.Length > 0) left = left.Substring(0, left.Length - 1);

                    right = "";
                    foreach (string part in items.Skip(i + 1))
                    {
                        right += part + ' ';
                    }

                    if (right.Length > 0) right = right.Substring(0, right.Length - 1);

                    op = items[i];
                    return true;
                }
            }

            left = null;
            right = null;
            op = null;
            return false;
        }

        /// <summary>
        /// Tracks nesting depth: brackets at depth 0 start and end a segment, while deeper brackets
        /// are copied into the segment text so that the child node splits them later. Example: "[a]
        /// + [b * [c]]" gives "a" bracketed, " + " plain and "b * [c]" bracketed.
        /// </summary>
        public static bool TestAufKlammern(string expression, out ExpressionBracket[] Brackets)
        {
            string text = "";
            System.Collections.Generic.List<ExpressionBracket> newBrackets = new System.Collections.Generic.List<ExpressionBracket>();

            int counter = 0;
            for (int i = 0; i < expression.Length; i++)
            {
                if (expression[i] == '[')
                {
                    if (counter == 0)
                    {
                        newBrackets.Add(new ExpressionBracket(text, false));
                        text = "";
                    }
                    else text += expression[i];

                    counter++;
                }
                else if (expression[i] == ']')
                {
                    counter--;
                    if (counter == 0)
                    {
                        newBrackets.Add(new ExpressionBracket(text, true));
                        text = "";
                    }
                    else if (counter < 0)
                    {
                        throw new ExpressionCompilationException("Die Klammern sind im Ausdruck nicht ausgeglichen. Es gibt mehr schließende als öffnende Klammern.");
                    }
                    else text += expression[i];
                }
                else
                {
                    text += expression[i];
                }
            }

            if (counter != 0)
            {
                throw new ExpressionCompilationException("Die Klammern sind im Ausdruck nicht ausgeglichen. Es gibt mehr öffnende als schließende Klammern.");
            }

            // Text after the last bracket is kept as a plain segment unless it is blank or starts
            // with ';'.
            if (text.Trim().Length > 0 && text.Trim()[0] != ';')
                newBrackets.Add(new ExpressionBracket(text));

            // Empty segments are dropped, such as the one recorded before a leading '['; segments
            // made only of whitespace are kept.
            newBrackets = newBrackets.Where(b => (b.Expression ?? "").Length > 0).ToList();

            Brackets = newBrackets.ToArray();

            // Returns true unless exactly one segment remains, so text without brackets, or text
            // fully enclosed in a single bracket pair, yields false.
            return newBrackets.Count != 1;
        }
    }
}
