/*
 * Turns infix expression text into postfix instruction arrays in three passes. NormalizeString
 * balances parentheses, turns grouping parentheses into square brackets while leaving call
 * parentheses alone, and puts spaces around operators. ExprTree then splits the text recursively
 * into a binary tree of operators and operands, and Compile walks that tree, emitting operands
 * before their operator. CompileExpression drives these steps and also stores a readable rendering
 * produced by TextOut. extractVariables reads variable names back out of compiled code by their $
 * or $$ prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine
{
    /// <summary>
    /// Kompiliert String Ausdrücke in Bytecode
    /// </summary>
    public static class ExpressionCompiler
    {
        /// <summary>
        /// all equals local | global, so HasFlag matches both flags when all is passed.
        /// </summary>
        [Flags]
        public enum ExtractVariablesScope
        {
            local = 1,
            global = 2,
            all = 3
        }

        /// <summary>
        /// Produces the spaced, bracket-marked text that TestAufKlammern and isRegExpr expect, and
        /// throws ExpressionCompilationException on unbalanced parentheses.
        /// </summary>
        private static string NormalizeString(string Expression)
        {

            int i = 0;

            string toret = "";

            // Remembers for each open parenthesis whether it became '[', so the matching ')' is
            // closed with the same kind.
            System.Collections.Generic.Stack<bool> ExprTypeParser = new System.Collections.Generic.Stack<bool>();

            while (i < Expression.Length)
            {
                // A '(' at the start, or after a space, an operator or a bracket, opens a group
                // and becomes '['; after any other character, such as a name, it opens a call
                // argument list and stays '('. Example: "f(x)*(y+1)" becomes "f(x)*[y+1]".
                if (Expression[i] == '(')
                {
                    if (i == 0)
                    {
                        toret += '[';

                        ExprTypeParser.Push(true);
                    }
                    else if (Expression[i - 1] == ' ' || Expression[i - 1] == '+' || Expression[i - 1] == '-' || Expression[i - 1] == '/' || Expression[i - 1] == '*' || Expression[i - 1] == '%' || Expression[i - 1] == '&' || Expression[i - 1] == '|' || Expression[i - 1] == '^' || Expression[i - 1] == '!' || Expression[i - 1] == '=' || Expression[i - 1] == '<' || Expression[i - 1] == '>' || Expression[i - 1] == '(' || Expression[i - 1] == '[' || Expression[i - 1] == ')' || Expression[i - 1] == ']')
                    {
                        toret += '[';

                        ExprTypeParser.Push(true);
                    }
                    else
                    {
                        toret += '(';
                        ExprTypeParser.Push(false);
                    }
                }
                else if (Expression[i] == ')')
                {
                    // A ')' with nothing open means the text has more closing than opening
                    // parentheses.
                    if (ExprTypeParser.Count == 0)
                    {
                        throw new ExpressionCompilationException("Die Anzahl der öffnenden und schließenden Klammern im Ausdruck ist nicht ausgeglichen. Es gibt mehr schließende Klammern als öffnende.");
                    }
                    if (ExprTypeParser.Pop())
                    {
                        toret += ']';
                    }
                    else
                    {
                        toret += ')';
                    }
                }
                else
                {
                    toret += Expression[i];
                }

                i++;
            }
            // Parentheses still open at the end of the text are rejected as well.
            if (ExprTypeParser.Count > 0)
            {
                throw new ExpressionCompilationException("Die Anzahl der öffnenden und schließenden Klammern im Ausdruck ist nicht ausgeglichen. Es werden nicht alle Klammern geschlossen.");
            }

            //Anhand Operatoren aufsplitten
            int x = 1;
            // The scan starts at index 1, so an operator in the first position gets no space
            // before it. IndexOfAny returning -1 ends the loop. Example: for "a<=b" it finds '<'
            // at 1, inserts a space before it, steps over the following '=', and inserts a space
            // after it, giving "a <= b".
            while (x < toret.Length && x > 0)
            {
                x = toret.IndexOfAny(new char[] { '!', '=', '+', '-', '/', '*', '&', '%', '|', '<', '>', '^' }, x);

                if (x > 0)
                {
                    if (toret[x - 1] != ' ')
                    {
                        toret = toret.Substring(0, x) + " " + toret.Substring(x);
                        x++;
                    }

                    // A following '=' stays attached, so ==, !=, <= and >= remain single tokens
                    // for isRegExpr.
                    if (x + 1 < toret.Length && toret[x + 1] == '=')
                    {
                        x++;
                    }

                    if (x + 1 < toret.Length && toret[x + 1] != ' ')
                    {
                        toret = toret.Substring(0, x + 1) + " " + toret.Substring(x + 1);
                        x++;
                    }

                    x++;
                }
                else
                {
                    // No further operator was found, so x is moved to the end to stop the loop.
                    x = toret.Length;
                }
            }

            return toret;
        }

        /// <summary>
        /// Null or empty text returns false with a null result. Otherwise the normalized text is
        /// parsed into a tree, and expressionClass is filled with the TextOut rendering and the
        /// postfix code only if ValidateTree passes. Malformed text can also throw
        /// ExpressionCompilationException from any stage.
        /// </summary>
        public static bool CompileExpression(string Expression, out ExpressionClass expressionClass)
        {
            expressionClass = null;
            if (Expression == null)
                return false;
            if (Expression == "")
                return false;

            Expression = NormalizeString(Expression);

            ExprTree et = new ExprTree();

            et.Expression = Expression;

            // Normalize builds the tree, but the value this method returns is the one assigned
            // from ValidateTree in the next condition.
            bool ret = et.Normalize();

            if (ret = et.ValidateTree())
            {
                expressionClass = new ExpressionClass();
                expressionClass.ExpressionSource = et.TextOut();
                expressionClass.Code = et.Compile();
            }

            return ret;
        }

        /// <summary>
        /// Collects names from set targets and string constants in the compiled code, returning
        /// them without their prefix and in code order. Duplicates are kept, so a variable that is
        /// both read and assigned appears once for each occurrence.
        /// </summary>
        public static string[] extractVariables(ExpressionClass expressionClass, ExtractVariablesScope scope)
        {
            var ret = new System.Collections.Generic.List<string>();
            foreach (var expr in expressionClass.Code)
            {
                if (expr.expressionType == ExpressionType.etSet || expr.expressionType == ExpressionType.etConst)
                {
                    var str = expr.Value as string;
                    if (str == null)
                    {
                        continue;
                    }
                    // The $$ test comes first because every global name also starts with $.
                    // Example: "$$count" yields "count" for the global scope, and "$x" yields "x"
                    // for the local scope.
                    if (str.Trim().StartsWith("$$"))
                    {
                        if (scope.HasFlag(ExtractVariablesScope.global)) ret.Add(str.Substring(2));
                    }
                    else if (str.Trim().StartsWith("$"))
                    {
                        if (scope.HasFlag(ExtractVariablesScope.local)) ret.Add(str.Substring(1));
                    }
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// A node of the parse tree. Before Normalize runs, either Expression holds raw text or
        /// Brackets holds segments passed down by the parent. Afterwards a leaf keeps its operand
        /// text with Operator false, while an inner node holds its operator token in Expression,
        /// with Operator true and its operands in Left and Right.
        /// </summary>
        private class ExprTree
        {
            /// <summary>
            /// Builds the text attached to the exception messages thrown in Normalize, which is the
            /// only place it is used.
            /// </summary>
            private string BracketsToString()
            {
                string ret = "";
                for (int i = 0; i < Brackets.Count(); i++)
                {
                    if (Brackets[i].Bracket)
                    {
                        ret += "(" + Brackets[i] + ") ";
                    }
                    else
                    {
                        ret += Brackets[i] + " ";
                    }
                }

                ret = ret.Substring(0, ret.Length - 1);

                return ret;
            }

            public ExpressionBracket[] Brackets = new ExpressionBracket[] { };
            public ExprTree Left = null;
            public ExprTree Right = null;
            public Expression Value = null;
            public string Expression;
            private bool Operator = false;

            /// <summary>
            /// Returns false when the node's own text contains no operator token, so the result
            /// does not signal success for leaves; malformed structure is reported by throwing
            /// instead.
            /// </summary>
            public bool Normalize()
            {
                bool ret = false;//Noch nicht normalisiert
                bool retb = true;

                // A fresh node splits its text into top-level segments. A node built from a
                // parent's leftover segments already has Brackets, and counts as split only if at
                // least one of them is bracketed.
                if (Brackets.Count() == 0)
                {
                    ret = (ExpressionCompilerHelper.TestAufKlammern(Expression, out Brackets));
                }
                else
                {
                    if (Brackets.Any(b => b.Bracket))
                    {
                        ret = true;
                    }
                }

                // A single segment, bracketed or not, is unwrapped into Expression, so "[a + b]"
                // becomes "a + b" and is parsed further below.
                if (ret && Brackets.Count() == 1)
                {
                    Brackets[0].Bracket = false;
                    ret = false;
                    Expression = Brackets[0].Expression;
                }
                else if (!ret && Brackets.Count() == 1)
                {
                    //Wenn gänzlich Frei
                    Brackets[0].Bracket = false;
                    ret = false;
                    Expression = Brackets[0].Expression;
                }

                // With several segments, the operator text must be an unbracketed segment at
                // position 0 or 1, for example "! " in ["! ", x] or " + " in [a, " + ", b].
                // Position 0 acts as a prefix and sends everything after it to the right; position
                // 1 sends the first segment left and the rest right.
                if (ret)
                {
                    if (!Brackets.Any(b => !b.Bracket))
                    {
                        throw new ExpressionCompilationException("Ungültige Auswertung!\n" + BracketsToString());
                    }

                    ExpressionBracket br = Brackets.First(b => !b.Bracket);

                    int index = Array.IndexOf(Brackets, br);

                    if (index > 1)
                    {
                        throw new ExpressionCompilationException("Kann Klammern nicht auflösen!\n" + BracketsToString());
                    }

                    if (index == 0)
                    {
                        Expression = br.Expression;
                        Left = null;
                        Right = new ExprTree();
                        // The removal relies on id-based equality, so only this exact segment is
                        // dropped even if another segment has the same text.
                        Right.Brackets = Brackets.Where(b => br != b).ToArray();
                    }
                    else if (index == 1)
                    {
                        Expression = br.Expression;
                        Left = new ExprTree();
                        Left.Expression = Brackets[0].Expression;
                        Right = new ExprTree();

                        ExpressionBracket br2 = Brackets[0];

                        Right.Brackets = Brackets.Where(b => br != b && br2 != b).ToArray();

                        // When nothing follows the operator segment, as in "[a] + b", the right
                        // operand is still inside the operator text, where isRegExpr below picks
                        // it up.
                        if (Right.Brackets.Count() == 0)
                            Right = null;
                    }

                    if (Left != null)
                        retb &= Left.Normalize();

                    if (Right != null)
                        retb &= Right.Normalize();
                }

                // Splits the node text on its first operator token. Because the leftmost operator
                // becomes the root and there is no precedence, "a - b + c" parses as a - (b + c).
                string leftText, rightText, operatorText;
                if (!ExpressionCompilerHelper.isRegExpr(Expression, out leftText, out rightText, out operatorText))
                {
                    return false;
                }

                // An operand found in the text becomes a new child; finding a child already built
                // from a bracket segment in the same slot is reported as an algorithm error.
                if ((leftText ?? "").Length > 0)
                {
                    //Left is not normalized => Left ist ein unnormalisierter Ausdruck
                    if (this.Left != null)
                    {
                        throw new ExpressionCompilationException("Algorithmus-Fehler!\nDer linke Ast ist wird doppelt belegt.");
                    }
                    this.Left = new ExprTree();
                    this.Left.Expression = leftText;
                    this.Left.Normalize();
                }

                if ((rightText ?? "").Length > 0)
                {
                    if (this.Right != null)
                    {
                        throw new ExpressionCompilationException("Algorithmus-Fehler!\nDer rechte Ast ist wird doppelt belegt.");
                    }
                    this.Right = new ExprTree();
                    this.Right.Expression = rightText;
                    this.Right.Normalize();
                }

                // Both sides being null means the text was a lone operator token, which stays as
                // the node's Expression.
                if (leftText == null && rightText == null)
                {
                    this.Operator = true;
                }
                else if (operatorText != null)
                {
                    this.Expression = operatorText;
                    this.Operator = true;
                }

                return retb;
            }

            /// <summary>
            /// Accepts the tree only if every node with a child is an operator node. A leaf may
            /// itself be an operator, such as a bare "!".
            /// </summary>
            public bool ValidateTree()
            {
                if (Left != null || Right != null)
                {
                    if (!Operator)
                    {
                        return false;
                    }
                }

                bool ret = true;

                if (Left != null)
                {
                    ret &= Left.ValidateTree();
                }

                if (Right != null)
                {
                    ret &= Right.ValidateTree();
                }

                return ret;
            }

            /// <summary>
            /// Renders the tree for ExpressionSource: calls as CALL-&gt;text, other operands in
            /// quotes, and operators as op(left;right) with an empty side left blank. Example: "$x
            /// = 1 + 2" renders as =("$x";+("1";"2")).
            /// </summary>
            public string TextOut()
            {
                if (!Operator)
                {
                    if (Expression.Contains('(') && Expression.Contains(')'))
                    {
                        return "CALL->" + Expression;
                    }
                    else
                    {
                        return "\"" + Expression + "\"";
                    }
                }
                else
                {
                    string str = Expression + "(";

                    if (Left != null)
                    {
                        str += Left.TextOut();
                    }

                    str += ";";

                    if (Right != null)
                    {
                        str += Right.TextOut();
                    }

                    str += ")";

                    return str;
                }
            }

            /// <summary>
            /// Maps the trimmed operator token to its instruction type; any unmatched token gives
            /// etUnknown, which Compile rejects.
            /// </summary>
            private ExpressionType findExpressionType(string textOperator)
            {
                ExpressionType et = ExpressionType.etUnknown;

                textOperator = textOperator.ToLower().Trim();
                if (textOperator == "&")
                {
                    et = ExpressionType.etAnd;
                }
                else if (textOperator == "|")
                {
                    et = ExpressionType.etOr;
                }
                else if (textOperator == "^")
                {
                    et = ExpressionType.etXor;
                }
                else if (textOperator == "=")
                {
                    et = ExpressionType.etSet;
                }
                else if (textOperator == "==")
                {
                    et = ExpressionType.etEqual;
                }
                else if (textOperator == "!=")
                {
                    et = ExpressionType.etNotEqual;
                }
                else if (textOperator == "<=")
                {
                    et = ExpressionType.etLessEqual;
                }
                else if (textOperator == ">=")
                {
                    et = ExpressionType.etMoreEqual;
                }
                else if (textOperator == ">")
                {
                    et = ExpressionType.etMore;
                }
                else if (textOperator == "<")
                {
                    et = ExpressionType.etLess;
                }
                else if (textOperator == "!")
                {
                    et = ExpressionType.etNot;
                }
                else if (textOperator == "+")
                {
                    et = ExpressionType.etPlus;
                }
                else if (textOperator == "-")
                {
                    et = ExpressionType.etMinus;
                }
                else if (textOperator == "/")
                {
                    et = ExpressionType.etDiv;
                }
                else if (textOperator == "*")
                {
                    et = ExpressionType.etMult;
                }
                else if (textOperator == "%")
                {
                    et = ExpressionType.etMod;
                }
                return et;
            }

            /// <summary>
            /// Emits postfix code: the left child's code, then the right child's, then the operator
            /// instruction. Example: "$x = 1 + 2" compiles to Const 1, Const 2, Plus, then Set
            /// "$x".
            /// </summary>
            public Expression[] Compile()
            {
                if (!Operator)
                {
                    // Text containing both parentheses, such as "f(x)", becomes a call instruction
                    // carrying the raw text.
                    if (Expression.Contains('(') && Expression.Contains(')'))
                    {
                        var ex = new Expression();
                        ex.expressionType = ExpressionType.etCall;
                        ex.Value = Expression;

                        return new Expression[] { ex };
                    }
                    else
                    {

                        Expression exp = new Expression();
                        exp.expressionType = ExpressionType.etConst;
                        object o = null;

                        if (this.Expression == null)
                        {
                            throw new ExpressionCompilationException("Kann Konstante nicht kompillieren." + "");
                        }

                        bool bo;
                        int i;
                        long l;
                        double d;
                        // The order of these tests decides the constant's type: "true" gives bool,
                        // "42" gives int, "3000000000" is too large for int and gives long, a text
                        // that fits neither integer type but parses as a number gives double, and
                        // anything else, such as "$x", stays a string.
                        if (bool.TryParse(this.Expression, out bo))
                        {
                            o = bo;
                        }
                        else if (int.TryParse(this.Expression, out i))
                        {
                            o = i;
                        }
                        else if (long.TryParse(this.Expression, out l))
                        {
                            o = l;
                        }
                        else if (double.TryParse(this.Expression, out d))
                        {
                            o = d;
                        }
                        else
                        {
                            // Two quote characters or the word EMPTY both stand for the empty
                            // string.
                            if (this.Expression == "\"\"" || this.Expression.Trim() == "EMPTY")
                            {
                                this.Expression = "";
                            }
                            o = this.Expression;
                        }

                        exp.Value = o;

                        return new Expression[] { exp };
                    }
                }
                else
                {
                    List<Expression> exps = new List<Expression>();
                    Expression[] lex = null, rex = null;
                    if (Left != null)
                    {
                        lex = Left.Compile();
                    }
                    if (Right != null)
                    {
                        rex = Right.Compile();
                    }

                    Expression main = new Expression();
                    main.expressionType = findExpressionType(Expression);

                    if (main.expressionType == ExpressionType.etUnknown)
                    {
                        throw new ExpressionCompilationException("Der Operator \"" + Expression + "\" konnte nicht aufgelöst werden.");
                    }

                    // An assignment emits only the right side's code followed by a Set instruction
                    // that carries the variable name. The left side must compile to exactly one
                    // non-empty string constant starting with '$', so "1 = 2" and "f(x) = 2" are
                    // rejected.
                    if (main.expressionType == ExpressionType.etSet)
                    {
                        if (lex == null)
                        {
                            throw new ExpressionCompilationException("Auf der linken Seite steht kein Ausdruck, dem etwas zugewiesen werden kann!");
                        }
                        if (lex.Count() != 1 || lex[0].expressionType != ExpressionType.etConst)
                        {
                            throw new ExpressionCompilationException("Der linken Seite kann nichts zugewiesen werden!");
                        }

                        main.Value = lex[0].Value;

                        if (main.Value is string == false)
                        {
                            throw new ExpressionCompilationException("Variablen namen können nicht vom Typ " + (main.Value == null ? "null" : main.Value.GetType().Name) + " sein!");
                        }
                        if ((main.Value as string).Length == 0)
                        {
                            throw new ExpressionCompilationException("Der Variablenname ist leer!");
                        }
                        if ((main.Value as string)[0] != '$')
                        {
                            throw new ExpressionCompilationException("Variablennamen beginnen mit einem \"$\"!");
                        }

                        if (rex == null)
                        {
                            throw new ExpressionCompilationException("Sie weisen \"" + main.Value + "\" keinen Wert zu!");
                        }

                        exps.AddRange(rex);
                    }
                    else
                    {
                        // Other operators carry no operand, and a unary operator such as ! has
                        // only one child, so only that child's code is emitted.
                        main.Value = null;

                        if (lex != null)
                            exps.AddRange(lex);

                        if (rex != null)
                            exps.AddRange(rex);
                    }

                    exps.Add(main);

                    return exps.ToArray();
                }
            }
        }
    }
}
