using System;
using System.Linq;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Describe interface for values the user can sellect before displaying data
    /// </summary>
    public interface AnalyzeFilter : BasicPlugin
    {
        /// <summary>
        /// Some special handling will be performed
        /// </summary>
        /// <returns>the flags to use</returns>
        EVRENO_AnalyzeFilter_RequireFlags Flags();

        /// <summary>
        /// Describe the source the Filter can be applied
        /// </summary>
        /// <returns>The possible sources</returns>
        EVRENO_AnalyzeFilter_Source Sources();

        /// <summary>
        /// The menu path for this Filter
        /// </summary>
        /// <returns>An arry of the single menu names</returns>
        string[] MenuPaths();

        /// <summary>
        /// Checks if the filter '<b><i>can</i></b>' be applied to the data. <br/>
        /// Implementation should point to the Execute function with requireFlags not set!
        /// </summary>
        /// <param name="data">data from one of the case described in Sources()</param>
        /// <returns>True, if this Filter '<b><i>can</i></b>' be applied</returns>
        bool isApplicable(object data);

        /// <summary>
        /// Executes the filter with temporary data
        /// </summary>
        /// <param name="data">the data to operate on</param>
        /// <param name="subIndex">the ID of the subeleent</param>
        /// <param name="Instance">the instance of the tool</param>
        /// <param name="callback">access information and callback to engine</param>
        /// <returns></returns>
        EVRENO_ResultData Execute(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback); // Sources: EVRENO_ResultData

        /// <summary>
        /// Executes the filter
        /// </summary>
        /// <param name="task">task to operate on</param>
        /// <param name="ID">the tasks ID</param>
        /// <param name="callback">access information and callback to engine</param>
        void Execute(EVRENO_TestTask task, int ID, EVRENO_getDelegate callback); // Sources: EVRENO_TaskKompilation, EVRENO_Task
    }

    /// <summary>
    /// Special handling a filter requires
    /// </summary>
    [Flags]
    public enum EVRENO_AnalyzeFilter_RequireFlags : int
    {
        /// <summary>
        /// none is 0, so HasFlag(none) is true for every value; test for "no special handling" by
        /// comparing the whole value with none.
        /// </summary>
        none = 0,
        /// <summary>
        /// Values are single bits so they can be combined, e.g. Instanced | SubResultID gives 3.
        /// </summary>
        Instanced = 1,
        SubResultID = 2
    }

    /// <summary>
    /// Sources a filter can be applied to
    /// </summary>
    [Flags]
    public enum EVRENO_AnalyzeFilter_Source : int
    {
        /// <summary>
        /// unkown is 0 and carries no bit, so a filter returning it matches no source.
        /// </summary>
        unkown = 0,
        /// <summary>
        /// Sources combine as bits, e.g. EVRENO_TaskKompilation | EVRENO_Task gives 6; both of
        /// these are served by the Execute overload taking an EVRENO_TestTask.
        /// </summary>
        EVRENO_ResultData = 1,
        EVRENO_TaskKompilation = 2,
        EVRENO_Task = 4
    }
}
