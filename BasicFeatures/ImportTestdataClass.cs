/*
 * Holds the rows of one participant from the export and converts them into TestDataSet entries
 * under a chosen pool variant. ImportFrames accumulates task, points and pass number per column
 * and records the first-access date of each pass-1 pair. EnsureUser and EnsureTasks map the
 * participant and task names onto indices in lists shared by all frames, and Compute refuses to
 * run until both have been called. The three variants differ only in how the attempt number is
 * derived from the pass number and from repeated occurrences of a task.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Contracts = EVRENO.Contracts;
using md = BasicFeatures.Dialogs;

namespace BasicFeatures
{
    internal class ImportTestdataClass
    {

        /// <summary>
        /// One cell of the export: task name from the first row of a pair, points text and pass
        /// number from the second.
        /// </summary>
        private struct DataFrame
        {
            public string Aufgabe;
            public string Punktzahl;
            public byte Durchgang;
        }
        private List<DataFrame> dataFrames = new List<DataFrame>();
        public DateTime[] Erster { get { return _Erster.ToArray(); } }
        private List<DateTime> _Erster  = new List<DateTime>();

        private string UserKennung;
        private int? UserId;
        private Dictionary<string,int> TaskId;

        /// <summary>
        /// Most recent first-access date; reused when a pass-1 row has an empty date cell, and the
        /// default DateTime before any date was read.
        /// </summary>
        private DateTime last;

        /// <summary>
        /// Column 18 of the second row holds the pass number; a pass of 1 when data already exists
        /// signals the next participant, and an unparseable pass also returns false without storing
        /// anything.
        /// </summary>
        public bool ImportFrames(string[] line1, string[] line2)
        {
            byte c;
            if (byte.TryParse(line2[18], out c))
            {
                if(c == 1 && dataFrames.Count > 0)
                {
                    return false;
                }

                if (c == 1)
                {                    
                    UserKennung = line2[1];
                    if (line2[10].Length > 0)
                    {
                        last = Convert.ToDateTime(line2[10]);
                        _Erster.Add(last);
                    }
                    else
                    {
                        _Erster.Add(last);
                    }
                }

                // Every column from 19 to the end of the first row becomes one entry, so a pair
                // with 25 columns adds six.
                for (int ie = 19; ie < line1.Count(); ie++)
                    dataFrames.Add(new DataFrame()
                    {
                        Aufgabe = line1[ie],
                        Durchgang = c,
                        Punktzahl = line2[ie]
                    });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: shared Tasks [A, B] and this frame's tasks B and C give Tasks [A, B, C] and
        /// TaskId {B: 1, C: 2}; the map is rebuilt on each call.
        /// </summary>
        public void EnsureTasks(ref List<string> Tasks)
        {
            TaskId = new Dictionary<string, int>();
            foreach (var task in dataFrames.Select(x => x.Aufgabe).Distinct())
            {
                if (!Tasks.Contains(task))
                {
                    Tasks.Add(task);
                    TaskId.Add(task, Tasks.Count - 1);
                }
                else
                    TaskId.Add(task, Tasks.IndexOf(task));
            }
        }

        /// <summary>
        /// A participant seen in an earlier frame keeps the index it was given there.
        /// </summary>
        public void EnsureUser(ref List<string> User)
        {
            if(!User.Contains(UserKennung))
            {
                User.Add(UserKennung);
            }

            UserId = User.IndexOf(UserKennung);
        }

        public Contracts.TestDataSet[] Data { get; private set; }
        public bool Compute(md.PoolImportOptions.PoolImportVariante poolImportVariante)
        {
            if (!UserId.HasValue)
                throw new Exception("Ensure user first.");

            if (TaskId == null)
                throw new Exception("Ensure Tasks first.");

            switch (poolImportVariante)
            {
                case md.PoolImportOptions.PoolImportVariante._1zu1:
                    return Import1zu1();
                case md.PoolImportOptions.PoolImportVariante.virtuell:
                    return ImportVirtuell();
                case md.PoolImportOptions.PoolImportVariante.mixed:
                    return ImportMixed();
                case md.PoolImportOptions.PoolImportVariante.none:
                    throw new InvalidOperationException("Es wurde keine Import-Variante angegeben.");
            }

            return false;
        }

        /// <summary>
        /// Uses the pass number directly as the attempt; points that do not parse as a double
        /// become 0.
        /// </summary>
        private bool Import1zu1()
        {
            Data = dataFrames.ConvertAll<Contracts.TestDataSet>(
                x => new Contracts.TestDataSet() {
                    Aufgaben = TaskId[x.Aufgabe],
                    Teilnehmer = UserId.Value,
                    Versuch = x.Durchgang,
                    Punkte = ((Func<double>)(() => { double d; if (double.TryParse(x.Punktzahl, out d)) { return d; } else { return 0; } }))()
                }).ToArray();

            return true;
        }
        /// <summary>
        /// Renumbers attempts by how often the task index has occurred up to and including this
        /// entry, so task indices 0, 1, 0, 0 give attempts 1, 1, 2, 3.
        /// </summary>
        private bool ImportVirtuell()
        {
            if (!Import1zu1())
                return false;

            for (int i = 0; i < Data.Count(); i++)
            {
                ref Contracts.TestDataSet x = ref Data[i];
                x.Versuch = (byte)Data.Take(i + 1).Select(t => t.Aufgaben).Where(t => t == Data[i].Aufgaben).Count();
            }

            return true;


        }
        private bool ImportMixed()
        {
            if (!Import1zu1())
                return false;

            for(int i = 0;i<Data.Length;i++)
            {
                // Data[i] still holds the raw pass number here, since only earlier entries have
                // been rewritten.
                int am = Data.Take(i+1).Select(x => x.Aufgaben).Where(x => x == Data[i].Aufgaben).Count();
                if(am == 1)
                {
                    // First occurrence: pass 3 gives 0.75, raised to 1; pass 8 gives 2.
                    Data[i].Versuch = (byte)Math.Max(1,Data[i].Versuch * 0.25);
                }
                else
                {
                    // Later occurrences: occurrence 2 with pass 5 gives 2 + 2.25, truncated to 4;
                    // with pass 1 the negative part is clamped, giving 2.
                    Data[i].Versuch = (byte) ( am + Math.Max(0,(Data[i].Versuch - am) * 0.75) );
                }
            }

            return true;
        }
    }
}
