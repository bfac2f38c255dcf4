/*
 * Links a participant and a test task with points for one attempt, turns that into an ID-only
 * TestDataSet, and stores it as participant ID, task ID, attempt byte and points double.
 */
using EVRENO.Contracts;
using System.Linq;

namespace EVRENO
{
    public class EVRENO_TestData
    {
        public readonly EVRENO_Projekt Projekt;
        public EVRENO_Teilnehmer teilnehmer;
        public EVRENO_TestTask aufgaben;
        public double Punkte;
        public byte Versuch;

        public EVRENO_TestData(EVRENO_Projekt projekt)
        {
            this.Projekt = projekt;
        }

        public TestDataSet getDataSet()
        {
            return new TestDataSet()
            {
                Aufgaben = this.aufgaben.ID,
                Punkte = this.Punkte,
                Teilnehmer = this.teilnehmer.ID,
                Versuch = this.Versuch
            };
        }

        public void WriteToBinary(System.IO.BinaryWriter bw)
        {
            bw.Write(teilnehmer.ID);
            bw.Write(aufgaben.ID);
            bw.Write(Versuch);
            bw.Write(Punkte);
        }

        public static EVRENO_TestData ReadFromBinary(EVRENO_Projekt projekt, System.IO.BinaryReader br)
        {
            EVRENO_TestData r = new EVRENO_TestData(projekt);

            int id = br.ReadInt32();
            int aid = br.ReadInt32();

            // All four fields are read before the lookups, so a record that returns null still
            // leaves the reader at the next record.
            r.Versuch = br.ReadByte();

            r.Punkte = br.ReadDouble();

            // Unknown participant or task IDs yield null, which the project loader skips.
            if (!projekt.Teilnehmer.Any(a => a.ID == id)) return null;
            r.teilnehmer = projekt.Teilnehmer.First(a => a.ID == id);
            
            if (!projekt.Aufgaben.Any(a => a.ID == aid)) return null;
            r.aufgaben = projekt.Aufgaben.First(a => a.ID == aid);
            return r;
        }
    }
}
