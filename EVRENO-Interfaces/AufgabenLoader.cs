using System.Linq;
using System.IO;

namespace EVRENO.Contracts
{
    /// <summary>
    /// interface describing methodes for import of Aufgaben
    /// </summary>
    public interface AufgabenLoader : BasicPlugin
    {
        /// <summary>
        /// Queries of a given stream is supported
        /// </summary>
        /// <param name="m">a stream</param>
        /// <returns>if the given stream is supported</returns>
        bool canUseForFile(Stream m);

        /// <summary>
        /// Queries of the given Stream has an appropriate structure for this 
        /// </summary>
        /// <param name="m">a stream</param>
        /// <returns>
        ///   <para>a value for priotise when more than one reader is aplicable</para>
        ///   <para>0 represents the smallest priority index</para>
        ///   <para>255 represents the highes priority index</para>
        ///   <para>127 represents a medium prio</para>
        ///   <para>a Plugin throwing an exception will be tread same as a value of 0.</para>
        ///   <para>many values are depending on the whole pool of readers. A fair good suggestion is delivering a value relatively to avarage.</para>
        /// </returns>
        byte UsabilityIndex(Stream m);

        /// <summary>
        /// Get's the string displayed on the menu item
        /// </summary>
        /// <returns>displayed string on the mui item</returns>
        string getMenuItemString();

        /// <summary>
        /// Extracts the filter string
        /// </summary>
        /// <returns>the filter string</returns>
        string getFileFilterString();

        /// <summary>
        /// Extracts the aufgaben from the given stream
        /// The stream is open as often as requested for all four independent functions
        /// </summary>
        /// <param name="m">the stream with the data</param>
        /// <returns>the extracted aufgaben</returns>
        EVRENO_TestTaskData[] ImportAufgaben(Stream m);
    }
}
