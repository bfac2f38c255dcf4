namespace SnippetEngine
{
    /// <summary>
    /// Funktion, die Fehlerinformation im Compiler entgegennimmt.
    /// </summary>
    /// <param name="message">Nachricht von der der entgegengenommenen Information.</param>
    /// <param name="position">Position, worauf sich die Nachricht bezieht.</param>
    /// <returns>Soll abgebrochen werden, ohne dass das Compilen abgeschlossen wurde?</returns>
    public delegate CompilationDelegateResult CompilationLogEntry(string message, CompilationErrorPosition position);
}
