namespace SnippetEngine
{
    /// <summary>
    /// Funktion, die externe Funktion sicher in der VM ausführt.
    /// </summary>
    /// <param name="Params">Parameterobjekte, die die Funktion übernehmen soll.</param>
    /// <returns>Ausgabe der Funktion.</returns>
    public delegate object CallExternalFunction(params object[] Params);
}
