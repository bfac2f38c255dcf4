using System;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Base interface for any plugin
    /// Give access to basic informatoin
    /// </summary>
    public interface BasicPlugin
    {
        /// <summary>
        /// The name of the plugin
        /// </summary>
        /// <returns>The name of the plugin</returns>
        string getPluginName();

        /// <summary>
        /// A short description about the plugin.
        /// https and http links are supported and open the default webbrouser
        /// </summary>
        /// <returns>The short description</returns>
        string getPluginDescription();

        /// <summary>
        /// A matrix of additional rows to be displayed on the "Info" dialog.<br/>
        /// <b>Example:</b>
        /// <code>
        /// <![CDATA[
        /// String[,] GetAdditionalRows()
        /// {
        ///    return new string[,] { {"Row1" , r1.getValue()},
        ///                           {"Row2" , r2.getValue()},    
        ///                           {"Row3" , r3.getValue()} };
        /// }
        /// ]]>
        /// </code>
        /// </summary>
        /// <returns>The additinoal information rows</returns>
        string[,] getAdditionalRows();

        /// <summary>
        /// Get's the version of the plugin
        /// </summary>
        /// <param name="maj">Major version index</param>
        /// <param name="min">Minor version index</param>
        void getVersion(out int maj, out int min);

        /// <summary>
        /// Checks if plugin can be used on interface
        /// </summary>
        /// <returns>mininal interface version</returns>
        int getMinIntrfaceVersion();
    }
}
