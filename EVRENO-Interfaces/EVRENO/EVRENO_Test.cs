/*
 * Holds a test's tasks and participants, plus a time per participant Kennung in Erster, and builds
 * per-attempt score summaries from the project's result data. exTeilnehmerInfo concatenates
 * generateFor for each participant in list order. Serialization stores only the IDs of tasks and
 * participants, and for each participant the ticks of its Erster entry, so reading needs the
 * project's task and participant lists already loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace EVRENO
{
    public class exEVRENO_TestTeilnehmerInfo
    {
        public String Name;
        public byte Versuch;
        public DateTime Datum;

        public Double Max;
        public Double Erreichbar;
        /// <summary>
        /// Example: attempt 2 with 7 of 10 points gives "2. Name (date time) 7/10".
        /// </summary>
        public String Header { get { return Versuch + ". " + Name + " (" + Datum.ToShortDateString() + " " + Datum.ToShortTimeString() + ") " + Max.ToString() + "/" + Erreichbar.ToString(); } }
        
        public exEVRENO_TestTeilnehmerInfo.exEVRENO_TestTeilnehmerDetail[] AufgabenWerte { get; set; }
        
        public class exEVRENO_TestTeilnehmerDetail
        {
            public String Aufgabe;
            public Double Punkte;
            public Double Maximum;

            public String Header { get { return this.Aufgabe + " " + Punkte.ToString() + "/" + Maximum.ToString(); } }
        }
    }

    public class EVRENO_Test
    {
        public Boolean isSelected { get; set; }

        public readonly EVRENO_Projekt Projekt;

        public int ID { get; internal set; }
        public String Name { get; set; }
        public String Beschreibung { get; set; }

        public List<EVRENO_Teilnehmer> Teilnehmer;
        public List<EVRENO_TestTask> Aufgaben;
        public EVRENO_Teilnehmer[] TeilnehmerListe { get { return Teilnehmer.ToArray(); } }
        public EVRENO_TestTask[] AufgabenListe { get { return Aufgaben.ToArray(); } }

        /// <summary>
        /// Keyed by Kennung, not by ID; WriteToBinary needs an entry for every participant.
        /// </summary>
        public Dictionary<String, DateTime> Erster; 

        public EVRENO_Test(EVRENO_Projekt projekt)
        {
            Projekt = projekt;
            Aufgaben = new List<EVRENO_TestTask>();
            Teilnehmer = new List<EVRENO_Teilnehmer>();
            Erster = new Dictionary<string, DateTime>();
        }
        
        public exEVRENO_TestTeilnehmerInfo[] exTeilnehmerInfo { get {
            List<exEVRENO_TestTeilnehmerInfo> l = new List<exEVRENO_TestTeilnehmerInfo>();
            foreach (EVRENO_Teilnehmer part in Teilnehmer)
            {
                l.AddRange(generateFor(part));
            }
            return l.ToArray();
        } }

        public exEVRENO_TestTeilnehmerInfo[] generateFor(EVRENO_Teilnehmer teilnehmer)
        {
            // Matches by Kennung over all project data entries, whatever test their tasks belong
            // to.
            var all = Projekt.Data.Where(a => a.teilnehmer.Kennung == teilnehmer.Kennung).ToList();
            // Attempts are numbered from 1; with no data, or only attempt 0 entries, no summaries
            // are produced.
            byte maxVersuch = all.Count == 0 ? (byte)0 : all.Max(a => a.Versuch);
            if (maxVersuch == 0) return new exEVRENO_TestTeilnehmerInfo[0];
            // One summary per attempt number up to the highest, e.g. entries for attempts 1, 1 and
            // 3 give three summaries, the second with Max 0 and no details.
            exEVRENO_TestTeilnehmerInfo[] result = new exEVRENO_TestTeilnehmerInfo[maxVersuch];

            // The reachable total is the sum of this test's task maxima, the same for every
            // attempt.
            double gesMax = Aufgaben.Sum(a => a.Maximal);

            for (int durchgang = 1; durchgang <= maxVersuch; durchgang++)
            {
                result[durchgang - 1] = new exEVRENO_TestTeilnehmerInfo();

                result[durchgang - 1].Name = teilnehmer.Name;

                result[durchgang - 1].Versuch = (byte)durchgang;
                result[durchgang - 1].Erreichbar = gesMax;

                result[durchgang - 1].Max = all.Where(a => a.Versuch == durchgang).Sum(a => a.Punkte);
                // Every attempt gets the same date; without an Erster entry it stays
                // default(DateTime).
                if (Erster.ContainsKey(teilnehmer.Kennung))
                {
                    result[durchgang - 1].Datum = Erster[teilnehmer.Kennung];
                }

                result[durchgang - 1].AufgabenWerte = all.Where(a => a.Versuch == durchgang).Select<EVRENO_TestData, exEVRENO_TestTeilnehmerInfo.exEVRENO_TestTeilnehmerDetail>
                    (a => new exEVRENO_TestTeilnehmerInfo.exEVRENO_TestTeilnehmerDetail
                    {
                        Aufgabe = a.aufgaben.Name,
                        Maximum = a.aufgaben.Maximal,
                        Punkte = a.Punkte
                    }).ToArray();
            }
            return result;
        }

        public void WriteToBinary(BinaryWriter bw)
        {
            bw.Write(this.ID);
            bw.Write(this.Name == null ? "" : this.Name);
            bw.Write(this.Beschreibung == null ? "" : this.Beschreibung);

            int c = Aufgaben.Count;
            bw.Write(c);
            for (int i = 0; i < c; i++)
            {
                bw.Write(Aufgaben[i].ID);
            }

            c = Teilnehmer.Count;
            bw.Write(c);
            for (int i = 0; i < c; i++)
            {
                bw.Write(Teilnehmer[i].ID);
                // Throws KeyNotFoundException when a participant's Kennung has no Erster entry.
                bw.Write(Erster[Teilnehmer[i].Kennung].Ticks);
            }
        }

        public static EVRENO_Test ReadFromBinary(BinaryReader br, EVRENO_Projekt Projekt)
        {
            EVRENO_Test result = new EVRENO_Test(Projekt);

            result.ID = br.ReadInt32();
            result.Name = br.ReadString();
            result.Beschreibung = br.ReadString();

            int l = br.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int id = br.ReadInt32();
                // First throws InvalidOperationException if a stored task ID is not in the
                // project, aborting the load.
                result.Aufgaben.Add(Projekt.Aufgaben.First(a => a.ID == id));
            }

            l = br.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int id = br.ReadInt32();
                // The ticks are read even for an unknown participant, keeping the reader aligned
                // with the next record; such participants are skipped.
                long tick = br.ReadInt64();
                if (Projekt.Teilnehmer.Any(a => a.ID == id))
                {
                    EVRENO_Teilnehmer temp = Projekt.Teilnehmer.First(a => a.ID == id);
                    result.Teilnehmer.Add(temp);
                    // Add throws if two loaded participants share a Kennung.
                    result.Erster.Add(temp.Kennung, DateTime.FromBinary(tick));
                }
            }

            return result;
        }
    }
}
