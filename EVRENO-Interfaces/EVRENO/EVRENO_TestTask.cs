/*
 * Holds one test task of an EVRENO_Projekt: a task type kept only as its ID, display texts, and
 * statistics recomputed from the project's data entries. UpdateStatistics fills Maximal, Minimal,
 * Versuche, Teilnehmer and AvailPointSteps. WriteToStream and ReadFromStream persist those values
 * with the IDs in one fixed binary order, so a loaded task shows the last computed statistics
 * until UpdateStatistics runs again.
 */
using EVRENO.Contracts;
using System;
using System.Linq;

namespace EVRENO
{
    public class EVRENO_TestTask
    {
        public readonly EVRENO_Projekt Project;

        public EVRENO_TestTask(EVRENO_Projekt project)
        {
            Project = project;
        }

        public EVRENO_Task Aufgabe
        {
            get
            {
                // -1 marks "no task type"; otherwise the ID is resolved against
                // Project.AufgabenTypen on every read, and First throws if no entry carries that
                // ID.
                if (_TaskID <= -1)
                    return null;

                return Project.AufgabenTypen.First(a => a.ID == _TaskID);
            }
            set
            {
                // Only the ID is stored, so a later read returns whichever entry in AufgabenTypen
                // then has this ID.
                if (value == null)
                    _TaskID = -1;
                else
                    _TaskID = value.ID;
            }
        }

        private int _TaskID = -1;

        public int ID { get; internal set; }

        public void setID(int id)
        {
            ID = id;
        }

        public string Name { get; set; }

        public string Beschreibung { get; set; }

        public double[] AvailPointSteps;

        public double Maximal { get; set; }
        public double Minimal { get; internal set; }


        public int Versuche { get; internal set; }

        public int Teilnehmer { get; internal set; }

        public void UpdateStatistics()
        {
            var datas = Project.Data.Where(x => x.aufgaben.ID == this.ID).ToArray();
            // Example: matching entries with Punkte 2, 5, 5, 3 give Maximal 5, Minimal 2 and
            // AvailPointSteps [2, 3, 5]; with no match every statistic is reset to zero or empty.
            if (datas.Count() > 0)
            {
                Maximal = datas.Max(x => x.Punkte);
                Minimal = datas.Min(x => x.Punkte);
                // Math.Round defaults to rounding half to even, so an average of 2.5 attempts
                // becomes 2 and 3.5 becomes 4.
                Versuche = (Convert.ToInt32(Math.Round(datas.Average(x => x.Versuch))));
                Teilnehmer = datas.Select(x => x.teilnehmer.ID).Distinct().Count();
                AvailPointSteps = datas.Select(x => x.Punkte).Distinct().OrderBy(x => x).ToArray();
            }
            else
            {
                Maximal = 0;
                Minimal = 0;
                Versuche = 0;
                Teilnehmer = 0;
                AvailPointSteps = new double[0];
            }
        }


        /// <summary>
        /// Schreibt den aktuellen TestTask in einem Stream
        /// </summary>
        /// <param name="bw">Der Stream in welchen geschrieben werden soll</param>
        public void WriteToStream(System.IO.BinaryWriter bw)
        {
            bw.Write(ID);
            bw.Write(_TaskID);
            // Null texts are written as empty strings and a null AvailPointSteps as count 0, so
            // after reading they come back empty rather than null.
            bw.Write(Name ?? "");
            bw.Write(Beschreibung ?? "");
            bw.Write(Maximal);

            var ln = AvailPointSteps == null ? 0 : AvailPointSteps.Count();
            bw.Write(ln);
            for (int i = 0;i<ln;i++)
            {
                bw.Write(AvailPointSteps[i]);
            }

            bw.Write(Minimal);
            bw.Write(Versuche);
            bw.Write(Teilnehmer);
        }

        /// <summary>
        /// Ließt einen TestTask aus einem Stream
        /// </summary>
        /// <param name="br">Der Stream aus welchen gelesen wird</param>
        /// <param name="Projekt">Das Projekt, zu welchem der TestTask gehört</param>
        public static EVRENO_TestTask ReadFromStream(System.IO.BinaryReader br, EVRENO_Projekt Projekt)
        {
            // Values must be read in exactly the order WriteToStream writes them; _TaskID is set
            // directly, so the task type is only looked up in Projekt when Aufgabe is read.
            EVRENO_TestTask ret = new EVRENO_TestTask(Projekt);

            ret.ID = br.ReadInt32();
            ret._TaskID = br.ReadInt32();
            ret.Name = br.ReadString();
            ret.Beschreibung = br.ReadString();
            ret.Maximal = br.ReadDouble();

            int cnt = br.ReadInt32();
            ret.AvailPointSteps = new double[cnt];

            for (int i = 0; i < cnt; i++)
            {
                ret.AvailPointSteps[i] = br.ReadDouble();
            }

            ret.Minimal = br.ReadDouble();
            ret.Versuche = br.ReadInt32();
            ret.Teilnehmer = br.ReadInt32();

            return ret;
        }

    }
}
