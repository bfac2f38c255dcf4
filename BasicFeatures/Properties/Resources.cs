/*
 * Holds one fixed German notice, built into the code, about how the TrueSkill scores are computed.
 */
namespace BasicFeatures.Properties
{
    /// <summary>
    /// Texte des Plug-ins.
    /// </summary>
    internal static class Resources
    {
        internal static string TrueSkillLicense
        {
            get
            {
                return "TrueSkill wird hier von einem eigenen Ersatz für Moserware.Skills berechnet (stubs/Moserware.Skills), " +
                       "da die Bibliothek von keiner Paketquelle bezogen werden kann. TrueSkill ist ein Verfahren von Microsoft Research.";
            }
        }
    }
}
