namespace EVRENO.Contracts
{
    /// <summary>
    /// Descripton of the type of the analyzation for later sub naming
    /// </summary>
    public enum EVRENO_PluginAnalyzer_Type : short
    {
        /// <summary>
        /// ptUnkown is 0, the value an unassigned field of this type holds.
        /// </summary>
        ptUnkown = 0,
        ptAufgabenCollection = 1,
        ptTestAuswertung = 2,
        ptKompGüteDiag = 3,
        ptKompGüteDiagEx = 4,
        ptKompAuswertung = 5
    }
}
