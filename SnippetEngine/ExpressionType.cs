namespace SnippetEngine
{
    /// <summary>
    /// Über das Grundobjekt der Variablendarstellung oder eines Funktion, entstehen beim Parsen 
    /// Etwas, was ein Ausdruck genannt wird. Jeder Ausdruck besitzt einen Typ des Ausdrucks. Diese Typen also greifen
    /// darauf zu.
    /// </summary>
    public enum ExpressionType
    {
        /// <summary>
        /// Gleichheitszeichenoperator
        /// </summary>
        etSet       = 96,
        /// <summary>
        /// Operator um Werte auszulesen.
        /// </summary>
        etGet       = 97,

        /// <summary>
        /// Gleichheitsoperator
        /// </summary>
        etEqual     = 101,
        /// <summary>
        /// Ungleichheitsoperator
        /// </summary>
        etNotEqual  = 103,
        /// <summary>
        /// Operator um Werte zu negieren
        /// </summary>
        etNot       = 17,

        /// <summary>
        /// Plusoperator
        /// </summary>
        etPlus      = 33,
        /// <summary>
        /// Minusoperator
        /// </summary>
        etMinus     = 34,
        /// <summary>
        /// Multiplikationsoperator
        /// </summary>
        etMult      = 35,
        /// <summary>
        /// Divisionsoperator
        /// </summary>
        etDiv       = 36,
        /// <summary>
        /// Möduloperator
        /// </summary>
        etMod       = 37,

        /// <summary>
        /// Größeroperator
        /// </summary>
        etMore      = 104,
        /// <summary>
        /// Kleineroperator
        /// </summary>
        etLess      = 105,
        /// <summary>
        /// Abgleichoperator für Großergleich
        /// </summary>
        etMoreEqual = 112,
        /// <summary>
        /// Abgleichoperator für Kleinergleich
        /// </summary>
        etLessEqual = 113,

        /// <summary>
        /// Boolschesundoperator
        /// </summary>
        etAnd       = 7,
        /// <summary>
        /// Boolschesoderoperator
        /// </summary>
        etOr        = 8,
        /// <summary>
        /// Boolsches entweder-oder
        /// </summary>
        etXor       = 9,

        /// <summary>
        /// Konstanter Wert
        /// </summary>
        etConst     = 145,
        /// <summary>
        /// Aufruf einer Funktion
        /// </summary>
        etCall      = 146,

        /// <summary>
        /// Unbekannter Typ
        /// </summary>
        etUnknown   = 0
    }
}
