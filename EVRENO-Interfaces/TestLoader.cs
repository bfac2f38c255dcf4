using System;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Loader for test files; UsabilityIndex returns a byte, so its weighting always lies between 0
    /// and 255.
    /// </summary>
    public interface TestLoader : BasicPlugin
    {
        /// <summary>
        /// Kann dieser Loader die Datei öffnen / erkennt er sie ("ich schafft das!")?
        /// </summary>
        /// <param name="m">Ein Stream mit Datein daten</param>
        bool canUseForFile(System.IO.Stream m);

        /// <summary>
        /// Ermittlung des Nutzungs-Index ("Gewichtung")
        /// </summary>
        /// <param name="m">Ein Stream mit Datein daten</param>
        byte UsabilityIndex(System.IO.Stream m);
        string getMenuItemString();
        string getFileFilterString();

        EVRENO_TestData ImportTest(System.IO.Stream m);

    }
}
