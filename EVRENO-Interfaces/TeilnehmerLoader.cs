using System.Linq;
using System.IO;

namespace EVRENO.Contracts
{
    /// <summary>
    /// interface describing methodes for import of Teilnehmer/Tasker
    /// </summary>
    public interface TeilnehmerLoader : BasicPlugin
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
        /// get's the string displayed in the menu
        /// </summary>
        /// <returns>the string</returns>
        string getMenuItemString();

        /// <summary>
        /// extracts the Filter string
        /// </summary>
        /// <returns>the filter string</returns>
        string getFileFilterString();

        /// <summary>
        /// gets the data from the stream
        /// </summary>
        /// <param name="m">the stream contaning the data</param>
        /// <returns>An array containg the data</returns>
        EVRENO_Teilnehmer[] ImportTeilnehmer(Stream m);
    }   
}
