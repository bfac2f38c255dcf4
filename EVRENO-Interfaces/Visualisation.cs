using System;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Describes a plugin item for visualisation
    /// </summary>
    public interface ResultVisulizer : BasicPlugin
    {
        /// <summary>
        /// Describes for which case a specialized item name will be created
        /// </summary>
        /// <returns>Array with all possible cases</returns>
        EVRENO_PluginVisulizer_Type[] UseableFor();

        /// <summary>
        /// gets the name for the visualisation
        /// </summary>
        /// <returns>The string for the visualisation item to be displayed</returns>
        string getVisName();

        /// <summary>
        /// Code to generate the visualisation object
        /// </summary>
        /// <param name="data">the results</param>
        /// <param name="callback">access information and callback to engine</param>
        /// <returns>The visualisation object</returns>
        EVRENO_Visualization Visualize(EVRENO_ResultData data, EVRENO_getDelegate callback);
    }

    /// <summary>
    /// How a visualisation is presented
    /// </summary>
    [Flags]
    public enum EVRENO_Visualization_PresentationMode : int
    {
        /// <summary>
        /// With pmUnkown at 0, HasFlag(pmUnkown) is true for every value, so test it by equality.
        /// pmTabbed | pmWindow gives 3, both modes set.
        /// </summary>
        pmUnkown = 0,
        pmTabbed = 1,
        pmWindow = 2
    }
}
