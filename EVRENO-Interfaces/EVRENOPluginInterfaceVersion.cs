using System;
using System.Linq;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Describes which revision of the EVRENO Anlayse Suite interface is in use.
    /// </summary>
    public enum EVRENOPluginInterfaceVersion
    {
        /// <summary>
        /// Version not given
        /// </summary>
        intf_unkown = 0,

        /// <summary>
        /// Versin 0.1.x.y (EVRENO_DevOfline Plugin support)
        /// </summary>
        intf_0_1 = 1
    }

    /// <summary>
    /// Describes the type of the plugin
    /// </summary>
    public enum EVRENOPluginTypes
    {
        /// <summary>
        /// The plugin imports Takser/Teilnehmer from file
        /// </summary>
        ptTeilnehmerImport,

        /// <summary>
        /// The plugin imports Aufgaben from file
        /// </summary>
        ptAufgabenImport
    }
}
