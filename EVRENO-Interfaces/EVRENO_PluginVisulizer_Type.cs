namespace EVRENO.Contracts
{
    /// <summary>
    /// describe for which type of Analyzer the visulizer can be used
    /// </summary>
    public enum EVRENO_PluginVisulizer_Type : short
    {
        /// <summary>
        /// Plain values, not flags: ptvAll is 1, not a combination of the others.
        /// </summary>
        ptvUnkown = 0,
        ptvAll = 1,
        ptvTestAuswertung = 2,
        ptvEmptyResult = 3
    }
}
