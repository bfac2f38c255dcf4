using System;

namespace SnippetEngine
{
    /// <summary>
    /// Kennt die Fehlerrelevanten Knoten, die während des Compilierens entstanden sind.
    /// </summary>
    [Flags]
    public enum ErrorStats
    {
        /// <summary>
        /// Keine Fehler
        /// </summary>
        err_None = 0x0000,
        /// <summary>
        /// Variablen Name wurde nicht gefunden.
        /// </summary>
        err_getUnkownVar = 0x0002,
        /// <summary>
        /// Gleichungstyp konnte nicht bestimmt werden.
        /// </summary>
        err_cannotSolveType = 0x0004,
    }
}
