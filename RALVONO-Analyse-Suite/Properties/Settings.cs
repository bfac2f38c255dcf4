/*
 * Stores the chosen interface language file as a user-scoped setting, empty by default, through
 * one shared Settings instance.
 */
using System.Configuration;

namespace VelvoBex.Properties
{
    /// <summary>
    /// Benutzereinstellungen des Programms (die gewählte Sprache der Oberfläche).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LanguageFile
        {
            get { return (string)this["LanguageFile"]; }
            set { this["LanguageFile"] = value; }
        }
    }
}
