using System;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Describes a plugin item for analyzing
    /// </summary>
    public interface TaskAnalyzer : BasicPlugin
    {
        /// <summary>
        /// Describes for which case a specialized item name will be created
        /// </summary>
        /// <returns>Array with all possible concands, depends of masked data</returns>
        EVRENO_PluginAnalyzer_Type[] UseableFor();

        /// <summary>
        /// gets the menu item string for analyzing
        /// </summary>
        /// <returns>The string for the item to be used</returns>
        string getMenuItemString();

        /// <summary>
        /// gets the extended interface
        /// </summary>
        /// <returns>null or *this*</returns>
        TaskAnalyzerEx getExtendendIntf();

        /// <summary>
        /// Analyzes a given task
        /// </summary>
        /// <param name="aufgabenID">Array of aufgaben-ids sellected. Use Callback to get them, when first element is <see cref="int.MinValue"/></param>
        /// <param name="teilnehmerID">Array of teilnehmer-ids sellected. Use Callback to get them, when first element is <see cref="int.MinValue"/></param>
        /// <param name="data">temporary data record - first element alle <see cref="int.MaxValue"/> means : datarecord completly</param>
        /// <param name="callback">callback-container</param>
        /// <returns><c>null</c> or the analysed data to display</returns>
        EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback);

    }

    /// <summary>
    /// Extended interface for an Analyser function
    /// </summary>
    public interface TaskAnalyzerEx
    {
        /// <summary>
        /// Is the analyzer able to use the empty data set
        /// </summary>
        /// <returns>true, if it's able to work with empty data sets</returns>
        bool canUseEmptyData();

        /// <summary>
        /// Does the analyser need STA-Thread
        /// </summary>
        /// <returns>treu, if it do</returns>
        bool needSTAThread();
    }
}
