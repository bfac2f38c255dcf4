/*
 * Exercises the import, analysis, filter and export plugins through a TestHost, checking each
 * result against values worked out by hand from small fixed inputs. Helpers build ILIAS-style CSV
 * text with 19 fixed header columns followed by one column per task, and build in-memory projects
 * from {participant, task, attempt, points} tuples. Import tests read that text from a stream;
 * analyzer tests pass the project's records to a plugin as TestDataSet arrays and read its chain
 * of AnalyzerResult pages. Tests that parse numbers or dates set the thread culture to de-DE
 * first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BasicFeatures;
using EVRENO;
using EVRENO.Contracts;
using Xunit;

namespace Tests
{
    public class BasicFeaturesTests
    {
        /// <summary>
        /// The 19 fixed columns come before the task columns; Zeile fills only positions 0 (name),
        /// 1 (user name), 10 (first access) and 18 (pass number) and leaves the others empty.
        /// </summary>
        static readonly string[] Kopf = { "Name", "Benutzername", "Testergebnis in Punkten", "Maximal erreichbare Punktezahl", "Testergebnis als Note",
            "Bereits bearbeitete Fragen", "Gesamtzahl der Fragen", "Prozentsatz (vollständig bearbeitet)", "Bearbeitungsdauer",
            "Durchschnittliche Bearbeitungsdauer", "Erster Aufruf", "Letzter Aufruf", "Dem Median zugeordnete Note", "Rang der Teilnehmerin",
            "Dem Median zugeordneter Rang", "Gesamtzahl der Teilnehmer", "x", "y", "Durchgang" };

        static string Zeile(string name, string kennung, string datum, string durchgang, params string[] punkte)
        {
            // Unset slots stay null and are written as empty quoted fields by the join below, so
            // every row has exactly 19 leading fields.
            var z = new string[19];
            z[0] = name; z[1] = kennung; z[10] = datum; z[18] = durchgang;
            return string.Join(";", z.Concat(punkte).Select(s => "\"" + (s ?? "") + "\""));
        }

        static string KopfZeile(params string[] aufgaben) { return string.Join(";", Kopf.Concat(aufgaben).Select(s => "\"" + s + "\"")); }

        /// <summary>
        /// Lines are joined with CRLF and encoded as UTF-8; the new stream starts at position 0.
        /// </summary>
        static MemoryStream Datei(params string[] zeilen) { return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\r\n", zeilen))); }

        internal static TestHost Host(EVRENO_Projekt p = null) { return new TestHost(p ?? new EVRENO_Projekt(), typeof(ILIAS_TestCSVImport)); }

        /// <summary>
        /// Tasks are named A1..An with Maximal 10, participants T1..Tn with Kennung t1..tn; the
        /// 1-based indices in each tuple are turned into list positions.
        /// </summary>
        static EVRENO_Projekt Projekt(int aufgaben, int teilnehmer, params double[][] punkte)
        {
            var p = new EVRENO_Projekt();
            for (int i = 1; i <= aufgaben; i++) { var a = p.Aufgaben.AddNew(); a.Name = "A" + i; a.Maximal = 10; }
            for (int i = 1; i <= teilnehmer; i++) { var t = p.Teilnehmer.AddNew(); t.Name = "T" + i; t.Kennung = "t" + i; }
            // punkte: { Teilnehmer, Aufgabe, Versuch, Punkte }
            foreach (var d in punkte)
                p.Data.Add(new EVRENO.EVRENO_TestData(p) { teilnehmer = p.Teilnehmer[(int)d[0] - 1], aufgaben = p.Aufgaben[(int)d[1] - 1], Versuch = (byte)d[2], Punkte = d[3] });
            return p;
        }

        /// <summary>
        /// Records keep the order of p.Data, so the analyzers see them in the order the tuples were
        /// given.
        /// </summary>
        static TestDataSet[] Daten(EVRENO_Projekt p) { return p.Data.Select(d => d.getDataSet()).ToArray(); }

        [Fact]
        public void IliasCsvImportReadsTasksParticipantsAttemptsAndOneDatePerParticipant()
        {
            // Scores such as "1,5" and dates such as "01.03.2020 10:00:00" are written in German
            // format to match this culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var loader = Host().Plugin<ILIAS_TestCSVImport>(Host().TestLoaders);
            // The second row has no name or user name and pass 2, so it is Anna's second attempt
            // rather than a new participant.
            var datei = Datei(KopfZeile("Aufgabe 1", "Aufgabe 2"),
                Zeile("Anna", "anna", "01.03.2020 10:00:00", "1", "1,5", "2"),
                Zeile("", "", "02.03.2020 11:00:00", "2", "3", ""),
                Zeile("Bert", "bert", "05.03.2020 09:00:00", "1", "0", "1"));
            Assert.True(loader.canUseForFile(datei));

            var data = loader.ImportTest(datei);
            Assert.Equal(new[] { "Aufgabe 1", "Aufgabe 2" }, data.AufgabenNamen);
            // Only two participants result, because the continuation row adds no one.
            Assert.Equal(new[] { "anna", "bert" }, data.TeilnehmerKennungen);
            // Only the date of each participant's first row is kept; Anna's second row date is not
            // listed.
            Assert.Equal(new[] { new DateTime(2020, 3, 1, 10, 0, 0), new DateTime(2020, 3, 5, 9, 0, 0) }, data.VersuchDatum);
            // Each entry is participant/task/attempt/points with 0-based indices; Anna's empty
            // second-attempt cell for task 2 appears as 0 points ("0/1/2/0").
            Assert.Equal(new[] { "0/0/1/1,5", "0/1/1/2", "0/0/2/3", "0/1/2/0", "1/0/1/0", "1/1/1/1" },
                data.Data.Select(d => d.Teilnehmer + "/" + d.Aufgaben + "/" + d.Versuch + "/" + d.Punkte));
        }

        [Fact]
        public void FileThatIsNoIliasExportIsRefused()
        {
            var host = Host();
            // A plain two-column CSV is refused by every registered test loader.
            foreach (var loader in host.TestLoaders)
                Assert.False(loader.canUseForFile(Datei("Vorname;Nachname", "Anna;Muster")));
            // The pool importer still accepts a file with the full ILIAS header even when the date
            // field is empty.
            Assert.True(host.Plugin<ILIAS_TestCSVPoolImport>(host.TestLoaders).canUseForFile(Datei(KopfZeile("A"), Zeile("Anna", "anna", "", "1", "1"))));
        }

        [Fact]
        public void PoolImportCountsAttemptsForEachVariant()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // Anna's four passes hold tasks {A,B}, {A}, {A}, {A,B}; the variants differ only in
            // the attempt number of B's second record: 4 (the pass number), 2 (B's own count) and
            // 3.
            var erwartet = new[] {
                new { v = BasicFeatures.Dialogs.PoolImportOptions.PoolImportVariante._1zu1, versuche = new byte[] { 1, 1, 2, 3, 4, 4 } },
                new { v = BasicFeatures.Dialogs.PoolImportOptions.PoolImportVariante.virtuell, versuche = new byte[] { 1, 1, 2, 3, 4, 2 } },
                new { v = BasicFeatures.Dialogs.PoolImportOptions.PoolImportVariante.mixed, versuche = new byte[] { 1, 1, 2, 3, 4, 3 } } };
            foreach (var fall in erwartet)
            {
                var frames = new ImportTestdataClass();
                string[][] durchgaenge = { new[] { "A", "B" }, new[] { "A" }, new[] { "A" }, new[] { "A", "B" } };
                for (int d = 0; d < durchgaenge.Length; d++)
                    Assert.True(frames.ImportFrames(KopfZeile(durchgaenge[d]).Replace("\"", "").Split(';'),
                        Zeile("Anna", "anna", d == 0 ? "01.03.2020 10:00:00" : "", (d + 1).ToString(), durchgaenge[d].Select(x => "2").ToArray()).Replace("\"", "").Split(';')));
                // This frame is refused, and the later checks show Bert adds no participant and no
                // records.
                Assert.False(frames.ImportFrames(KopfZeile("A").Split(';'), Zeile("Bert", "bert", "", "1", "1").Replace("\"", "").Split(';')));

                var user = new System.Collections.Generic.List<string> { "vorher" };
                var tasks = new System.Collections.Generic.List<string> { "B" };
                // Lists passed in keep their existing entries; imported names are appended after
                // them, and a name already present ("B") is reused, giving B, A rather than B, A,
                // B.
                frames.EnsureUser(ref user);
                frames.EnsureTasks(ref tasks);
                Assert.True(frames.Compute(fall.v));
                Assert.Equal(new[] { "vorher", "anna" }, user);
                Assert.Equal(new[] { "B", "A" }, tasks);
                // Task indices refer to the merged list, so 1 is A and 0 is B; participant index 1
                // is "anna" after "vorher".
                Assert.Equal(new[] { 1, 0, 1, 1, 1, 0 }, frames.Data.Select(x => x.Aufgaben));
                Assert.Equal(fall.versuche, frames.Data.Select(x => x.Versuch));
                Assert.All(frames.Data, x => Assert.Equal(1, x.Teilnehmer));
                // Only the first pass carried a date, so a single first-access time results.
                Assert.Equal(new[] { new DateTime(2020, 3, 1, 10, 0, 0) }, frames.Erster);
            }
        }

        [Fact]
        public void TaskValuesGiveBestMinimumAndAverage()
        {
            // T1 has attempts of 4 and 8, T2 one of 10.
            var p = Projekt(1, 2, new[] { 1, 1, 1, 4.0 }, new[] { 1, 1, 2, 8.0 }, new[] { 2, 1, 1, 10.0 });
            var host = Host(p);
            var r = (AnalyzerResult)host.Plugin<AnalyzeAufgabenWerte>(host.Analyzers).AnalyzeTestTasks(new[] { 1 }, new[] { 1, 2 }, Daten(p), host.Callback);
            Assert.Equal(new[] { "T1", "T2", "Aufgabe:" }, r.RowNames);
            // Column 0 holds 2 and 1, each participant's number of attempts; column 1 holds the
            // best score, 8 and 10.
            Assert.Equal(new object[] { 2.0, 8.0, 1.0, 10.0 }, new[] { r.Data[0, 0], r.Data[0, 1], r.Data[1, 0], r.Data[1, 1] });
            // The second page gives T1's minimum, 4, and the third page T1's average, (4+8)/2 = 6.
            Assert.Equal(4.0, r.NextResult.Data[0, 1]);
            Assert.Equal(6.0, r.NextResult.NextResult.Data[0, 1]);
            // The "Aufgabe:" row gives (4+8+10)/3, the mean over all three records.
            Assert.Equal(22.0 / 3, r.Data[2, 1]);
        }

        [Fact]
        public void TaskValuesZDistributedAreStandardScores()
        {
            // Scores 10, 5 and 0 out of a maximum of 10 give fractions 1, 0.5 and 0 with mean 0.5;
            // the squared deviations sum to 0.5, so the population deviation is sqrt(0.5/3).
            var p = Projekt(1, 3, new[] { 1, 1, 1, 10.0 }, new[] { 2, 1, 1, 5.0 }, new[] { 3, 1, 1, 0.0 });
            var host = Host(p);
            var r = (AnalyzerResult)host.Plugin<AnalyzeAufgabenWerteZ>(host.Analyzers).AnalyzeTestTasks(new[] { 1 }, new[] { 1, 2, 3 }, Daten(p), host.Callback);
            double sd = Math.Sqrt(0.5 / 3);
            Assert.Equal(0.5 / sd, (double)r.Data[0, 1], 6);
            Assert.Equal(0.0, (double)r.Data[1, 1], 6);
            Assert.Equal(-0.5 / sd, (double)r.NextResult.NextResult.Data[2, 1], 6);
            // Row 3 carries that standard deviation itself.
            Assert.Equal(sd, (double)r.Data[3, 1], 6);
        }

        [Fact]
        public void CrossTablesGiveCovariancePearsonSpearmanAndQuadrantCorrelation()
        {
            // A1 scores are 1, 2, 3 and A2 scores 2, 4, 6, an exact linear relation.
            var p = Projekt(2, 3, new[] { 1, 1, 1, 1.0 }, new[] { 1, 2, 1, 2.0 }, new[] { 2, 1, 1, 2.0 }, new[] { 2, 2, 1, 4.0 }, new[] { 3, 1, 1, 3.0 }, new[] { 3, 2, 1, 6.0 });
            var host = Host(p);
            var cov = host.Plugin<CovAnalyse>(host.Analyzers);
            Assert.Contains(EVRENO_PluginAnalyzer_Type.ptKompAuswertung, cov.UseableFor());
            var r = (AnalyzerResult)cov.AnalyzeTestTasks(new[] { 1, 2 }, new[] { 1, 2, 3 }, Daten(p), host.Callback);
            Assert.Equal(new[] { "A1", "A2" }, r.ColumNames);
            // Means are 2 and 4; the products of deviations are 2, 0 and 2, so the population
            // covariance is 4/3.
            Assert.Equal(4.0 / 3, (double)r.Data[0, 1], 9);
            Assert.Equal(1.0, (double)r.NextResult.Data[0, 1], 9);
            Assert.Equal(1.0, (double)r.NextResult.NextResult.Data[0, 1], 9);
            // The four pages are covariance, Pearson, Spearman and quadrant correlation; the last
            // yields 2/3 here while the other two correlations are 1.
            Assert.Equal(2.0 / 3, (double)r.NextResult.NextResult.NextResult.Data[0, 1], 9);
            Assert.Equal("crosstable", r.DataType);
        }

        [Fact]
        public void SpearmanGivesTiedValuesTheirAverageRank()
        {
            // A1 scores 1, 1, 2, 3 rank as 1.5, 1.5, 3, 4 and A2 scores 1, 2, 3, 4 rank as 1..4;
            // deviation products sum to 4.5 and squared deviations to 4.5 and 5, so rho =
            // 4.5/sqrt(22.5) = sqrt(0.9).
            var p = Projekt(2, 4, new[] { 1, 1, 1, 1.0 }, new[] { 1, 2, 1, 1.0 }, new[] { 2, 1, 1, 1.0 }, new[] { 2, 2, 1, 2.0 }, new[] { 3, 1, 1, 2.0 }, new[] { 3, 2, 1, 3.0 }, new[] { 4, 1, 1, 3.0 }, new[] { 4, 2, 1, 4.0 });
            var host = Host(p);
            var r = (AnalyzerResult)host.Plugin<CovAnalyse>(host.Analyzers).AnalyzeTestTasks(new[] { 1, 2 }, new[] { 1, 2, 3, 4 }, Daten(p), host.Callback);
            Assert.Equal(Math.Sqrt(0.9), (double)r.NextResult.NextResult.Data[0, 1], 9);
        }

        [Fact]
        public void ConcatTasksSumsOrCopiesTheSourceTasks()
        {
            var p = Projekt(3, 2, new[] { 1, 1, 1, 1.0 }, new[] { 1, 2, 1, 2.0 }, new[] { 1, 2, 2, 5.0 }, new[] { 2, 1, 1, 3.0 }, new[] { 2, 3, 1, 7.0 });
            var host = Host(p);
            var concat = host.Plugin<ConcatTasks>(host.Filters);
            var summe = p.Aufgaben.AddNew();
            // Summing A1 and A2 adds scores with the same participant and attempt: T1 attempt 1 is
            // 1+2 = 3, T1 attempt 2 is A2's 5 alone, and T2 attempt 1 is A1's 3 alone.
            concat.ConcatenateTasks(summe, new[] { p.Aufgaben[0], p.Aufgaben[1] }, true, host.Callback);
            Assert.Equal(new[] { "1/1/3", "1/2/5", "2/1/3" }, p.Data.Where(d => d.aufgaben == summe).Select(d => d.teilnehmer.ID + "/" + d.Versuch + "/" + d.Punkte));
            Assert.Equal("Combined Result", summe.Aufgabe.Name);
            Assert.Equal("Aufgaben: A1 @1, A2 @2", summe.Beschreibung);
            // The combined task's Maximal is 5, which matches the largest combined score and not
            // the 10 + 10 of the source tasks.
            Assert.Equal(5, summe.Maximal);
            Assert.Contains("UpdateUI Aufgaben", host.Status);

            var kopie = p.Aufgaben.AddNew();
            // With false the source records are copied unchanged under the new task: A2's 2 and 5,
            // then A3's 7.
            concat.ConcatenateTasks(kopie, new[] { p.Aufgaben[1], p.Aufgaben[2] }, false, host.Callback);
            Assert.Equal(new[] { 2.0, 5.0, 7.0 }, p.Data.Where(d => d.aufgaben == kopie).Select(d => d.Punkte));
            Assert.Single(p.AufgabenTypen);
            // 5 original records plus 3 summed plus 3 copied make 11.
            Assert.Equal(11, p.Data.Count);
        }

        [Fact]
        public void ExportToCsvWritesTheChosenSubResult()
        {
            var host = Host();
            // The plugin writes to the host's FileName, here a temporary file deleted after
            // reading.
            host.FileName = Path.GetTempFileName();
            var data = new AnalyzerResult { Title = "erste", ColumNames = new[] { "x" }, RowNames = new[] { "r" }, Data = new object[,] { { 1 } } };
            data.NextResult = new AnalyzerResult { Title = "zweite", ColumNames = new[] { "A", "B" }, RowNames = new[] { "anna", "bert" }, Data = new object[,] { { 1.5, 2 }, { 3, "n" } } };
            var export = host.Plugin<ExportToCSV>(host.Filters);
            Assert.True(export.isApplicable(data));
            // Index 1 chooses the second page of the chain, so the first page is not written.
            export.DoTheJob(data, 1, null, host.Callback);
            var lines = File.ReadAllLines(host.FileName);
            File.Delete(host.FileName);
            // The header line starts with an empty cell for the row-name column and every field is
            // followed by ';'; commas are mapped to points so 1.5 compares the same in any
            // culture.
            Assert.Equal(new[] { ";\"A\";\"B\";", "\"anna\";\"1.5\";\"2\";", "\"bert\";\"3\";\"n\";" }, lines.Select(l => l.Replace(",", ".")));
            // The maximum equals the number of rows written, two.
            Assert.Contains("ProgressBar MaxValue 2", host.Status);
            Assert.Equal("disposed", host.Status.Last());
        }
    }
}
