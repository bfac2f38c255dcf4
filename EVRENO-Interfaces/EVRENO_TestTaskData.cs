namespace EVRENO.Contracts
{
    /// <summary>
    /// Enthällt Namen, Beschreibung, AufgabenTyp und maximale_anzahl_von_punkten
    /// </summary>
    public class EVRENO_TestTaskData
    {
        public string Name;
        public string Beschreibung;
        public string AufgabenTyp;

        /// <summary>
        /// Maximal holds the maximum points that the class summary mentions.
        /// </summary>
        public double Maximal;

    }
}
