/*
 * Detects ILIAS test result CSV exports and imports them as EVRENO test data, exporting itself to
 * the host as a test loader. canUseForFile and ImportTest both try ASCII, UTF-7, UTF-8 and Unicode
 * readers on the stream and accept one whose header row carries the expected column titles.
 * ImportTest then turns each participant row into one TestDataSet per task column from column 19
 * on, counting repeated rows of the same user as further attempts. If a later row repeats the
 * header, the file goes to ProcessRandomOrder instead, which remaps the task columns for each
 * header block. Header titles come from the localization storage, so they follow the host
 * catalogue once setLocCatalog has been called.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using EVRENO.Contracts;
using LocalizeMe;
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Linq;

namespace BasicFeatures
{
    [Export(typeof(EVRENO.Contracts.TestLoader))]
    public class ILIAS_TestCSVImport : TestLoader, BasicPlugin, LocalizeInterface
    {
        private LocalizationStorageCataloge _cataloge;
        private LocalizationStorage _storage;

        public ILIAS_TestCSVImport()
        {
            // The storage derived from the class is used until setLocCatalog swaps in the host
            // catalogue's entry.
            _storage = Localizer.DeriveLocStorageFromClass(this);
        }

        [BeforLocalization()]
        public void BeforeLocalization(LocalizationStorage stor)
        {
            // Keys c0 to c15 hold the expected column titles. The header checks compare CSV cells
            // against these and pass the same German text as a second argument.
            stor.AddLocalMessage("Programmer", "Programmierer");
            stor.AddLocalMessage("FilterString", "ILIAS Test Punkte Export(*.csv)|*.csv|Alle Dateien(*.*)|*.*");
            stor.AddLocalMessage("DialogTitle", "ILIAS CSV Import");
            stor.AddLocalMessage("Description", "Importiert Testdaten aus ILIAS-CSV-Exporten");
            stor.AddLocalMessage("PluginName", "ILIAS CSV Import");
            stor.AddLocalMessage("c0", "Name");
            stor.AddLocalMessage("c1", "Benutzername");
            stor.AddLocalMessage("c2", "Testergebnis in Punkten");
            stor.AddLocalMessage("c3", "Maximal erreichbare Punktezahl");
            stor.AddLocalMessage("c4", "Testergebnis als Note");
            stor.AddLocalMessage("c5", "Bereits bearbeitete Fragen");
            stor.AddLocalMessage("c6", "Gesamtzahl der Fragen");
            stor.AddLocalMessage("c7", "Prozentsatz (vollständig bearbeitet)");
            stor.AddLocalMessage("c8", "Bearbeitungsdauer");
            stor.AddLocalMessage("c9", "Durchschnittliche Bearbeitungsdauer");
            stor.AddLocalMessage("c10", "Erster Aufruf");
            stor.AddLocalMessage("c11", "Letzter Aufruf");
            stor.AddLocalMessage("c12", "Dem Median zugeordnete Note");
            stor.AddLocalMessage("c13", "Rang der Teilnehmerin");
            stor.AddLocalMessage("c14", "Dem Median zugeordneter Rang");
            stor.AddLocalMessage("c15", "Gesamtzahl der Teilnehmer");

            stor.AddLocalMessage("Warning_RandomOrder", "Der Import von Tests mit zufälliger Reihenfolge der Aufgaben ist noch in der Entwicklungsphase.");
            stor.AddLocalMessage("Warning", "Achtung!");
        }

        /// <summary>
        /// Rejects a null or empty reader and any file with fewer than 10 columns before comparing
        /// titles; cells 0 to 14 of row 0 must then all match.
        /// </summary>
        private bool TestCSVForEasyImport(CSVFileReader csv)
        {
            if (csv == null) return false;
            if (csv.Empty) return false;
            if (csv.RowCount < 1) return false;
            if (csv.ColsCount < 10) return false;

            // The != operator on strings compares ordinally and case-sensitively, so a header with
            // even a slightly different title is rejected.
            if (csv[0, 0] != _storage.GetLocalMessage("c0", "Name")) return false;
            if (csv[0, 1] != _storage.GetLocalMessage("c1", "Benutzername")) return false;
            if (csv[0, 2] != _storage.GetLocalMessage("c2", "Testergebnis in Punkten")) return false;
            if (csv[0, 3] != _storage.GetLocalMessage("c3", "Maximal erreichbare Punktezahl")) return false;
            if (csv[0, 4] != _storage.GetLocalMessage("c4", "Testergebnis als Note")) return false;
            if (csv[0, 5] != _storage.GetLocalMessage("c5", "Bereits bearbeitete Fragen")) return false;
            if (csv[0, 6] != _storage.GetLocalMessage("c6", "Gesamtzahl der Fragen")) return false;
            if (csv[0, 7] != _storage.GetLocalMessage("c7", "Prozentsatz (vollständig bearbeitet)")) return false;
            if (csv[0, 8] != _storage.GetLocalMessage("c8", "Bearbeitungsdauer")) return false;
            if (csv[0, 9] != _storage.GetLocalMessage("c9", "Durchschnittliche Bearbeitungsdauer")) return false;
            if (csv[0, 10] != _storage.GetLocalMessage("c10", "Erster Aufruf")) return false;
            if (csv[0, 11] != _storage.GetLocalMessage("c11", "Letzter Aufruf")) return false;
            if (csv[0, 12] != _storage.GetLocalMessage("c12", "Dem Median zugeordnete Note")) return false;
            if (csv[0, 13] != _storage.GetLocalMessage("c13", "Rang der Teilnehmerin")) return false;
            if (csv[0, 14] != _storage.GetLocalMessage("c14", "Dem Median zugeordneter Rang")) return false;

            return true;
        }

        /// <summary>
        /// Only the first four cells are compared. A row after row 0 that repeats those titles
        /// starts another header block, and one such row is enough to return true.
        /// </summary>
        private bool TestCSVForRandomOrder(CSVFileReader csv)
        {
            bool ok = false;
            for (int i = 1; i < csv.RowCount; i++)
            {
                bool b = true;
                if (csv[i, 0] != _storage.GetLocalMessage("c0", "Name")) b = false;
                if (csv[i, 1] != _storage.GetLocalMessage("c1", "Benutzername")) b = false;
                if (csv[i, 2] != _storage.GetLocalMessage("c2", "Testergebnis in Punkten")) b = false;
                if (csv[i, 3] != _storage.GetLocalMessage("c3", "Maximal erreichbare Punktezahl")) b = false;

                ok = ok || b;
            }
            return ok;
        }

        #region TestLoader Member

        public string[,] getAdditionalRows()
        {
            return new string[,] { { _storage.GetLocalMessage("Programmer"), "Erika Beispiel" } };
        }

        /// <summary>
        /// Returns true when any of the four encodings yields a matching header. Unlike ImportTest,
        /// it builds all four readers even after a match.
        /// </summary>
        public bool canUseForFile(System.IO.Stream m)
        {
            bool status;
            CSVFileReader csv;

            csv = new CSVFileReader(m, Encoding.ASCII);
            status = (csv == null) ? false : TestCSVForEasyImport(csv);

            csv = new CSVFileReader(m, Encoding.UTF7);
            status = status || ((csv == null) ? false : TestCSVForEasyImport(csv));
            csv = new CSVFileReader(m, Encoding.UTF8);
            status = status || ((csv == null) ? false : TestCSVForEasyImport(csv));
            csv = new CSVFileReader(m, Encoding.Unicode);
            status = status || ((csv == null) ? false : TestCSVForEasyImport(csv));

            return status;
        }

        public string getFileFilterString()
        {
            return _storage.GetLocalMessage("FilterString");
        }

        public string getMenuItemString()
        {
            return _storage.GetLocalMessage("DialogTitle");
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return _storage.GetLocalMessage("Description");
        }

        public string getPluginName()
        {
            return _storage.GetLocalMessage("PluginName");
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0; min = 1;
        }

        public EVRENO_TestData ImportTest(System.IO.Stream m)
        {
            int encIndex = 0;
            bool eq_passed = false;
            CSVFileReader csv = null;
            Encoding enc = Encoding.ASCII;
            // Tries the encodings in the order ASCII, UTF-7, UTF-8, Unicode. When encIndex reaches
            // 4, the default case returns null, so a file with no recognizable header yields null
            // rather than an exception.
            while (!eq_passed)
            {
                switch (encIndex)
                {
                    case 0:
                        enc = Encoding.ASCII;
                        break;
                    case 1:
                        enc = Encoding.UTF7;
                        break;
                    case 2:
                        enc = Encoding.UTF8;
                        break;
                    case 3:
                        enc = Encoding.Unicode;
                        break;
                    default:
                        return null;
                }
                csv = new CSVFileReader(m, enc);
                eq_passed = (csv == null) ? false : TestCSVForEasyImport(csv);
                if (!eq_passed)
                    encIndex++;
            }
            // A repeated header sends the whole file to ProcessRandomOrder after a warning box,
            // which blocks until the user closes it.
            if (TestCSVForRandomOrder(csv))
            {
                System.Windows.Forms.MessageBox.Show(_storage.GetLocalMessage("Warning_RandomOrder", "Der Import von Tests mit zufälliger Reihenfolge der Aufgaben ist noch in der Entwicklungsphase."),
                                                     _storage.GetLocalMessage("Warning", "Achtung!"));
                return ProcessRandomOrder(csv);
            }


            List<string> clients = new List<string>();
            List<string> tasks = new List<string>();
            List<EVRENO.Contracts.TestDataSet> data = new List<EVRENO.Contracts.TestDataSet>();

            List<DateTime> dates = new List<DateTime>();

            string actuClient = "";

            int cliId = -1;

            byte Versuch = 0;
            // Task names are the row-0 titles from column 19 on, so task index 0 is column 19.
            for (int i = 19; i < csv.ColsCount; i++)
            {
                string t = csv[0, i];
                tasks.Add(t);
            }
            DateTime lastDateTime = DateTime.Now;
            for (int i = 1; i < csv.RowCount; i++)
            {
                // An empty user name marks another attempt by the previous participant. Versuch is
                // one counter shared by all users and is reset only for a user seen for the first
                // time: rows a, (empty), b, a give attempts 1, 2, 1 and 2.
                if (csv[i, 1].Length > 0)
                {
                    actuClient = csv[i, 1];
                    if (!clients.Contains(actuClient))
                    {
                        clients.Add(actuClient);
                        Versuch = 0;
                    }
                }
                cliId = clients.IndexOf(actuClient);
                Versuch++;

                // Column 10 is parsed with the current culture. An empty cell keeps the previous
                // row's value, which starts as DateTime.Now.
                if (csv[i, 10].Length > 0)
                {
                    lastDateTime = Convert.ToDateTime(csv[i, 10]);
                }
                // dates grows only when a new user was added above, so each user gets the date in
                // effect at their first row, and VersuchDatum lines up with TeilnehmerKennungen by
                // index.
                if (dates.Count < clients.Count)
                {
                    dates.Add(lastDateTime);
                }
                // Points use the German number format, so a cell holding 1,5 parses as 1.5; an
                // empty cell counts as 0 points.
                NumberFormatInfo provider = CultureInfo.GetCultureInfo("DE-de").NumberFormat;

                for (int j = 19; j < csv.ColsCount; j++)
                {
                    EVRENO.Contracts.TestDataSet d = new EVRENO.Contracts.TestDataSet();

                    // Every data row yields one record per task column, empty cells included, so a
                    // row with 5 task columns adds 5 records.
                    d.Aufgaben = j - 19;
                    if (csv[i, j].Length != 0)
                    {
                        d.Punkte = Convert.ToDouble(csv[i, j], provider);
                    }
                    else
                        d.Punkte = 0;
                    d.Teilnehmer = cliId;
                    d.Versuch = Versuch;
                    data.Add(d);
                }
            }

            // PublishDate is the earliest participant date, or DateTime.MinValue when no data row
            // was read, because DefaultIfEmpty supplies default(DateTime) for an empty list.
            return new EVRENO.Contracts.EVRENO_TestData()
            {
                AufgabenNamen = tasks.ToArray(),
                Beschreibung = "",
                Name = "",
                PublishDate = dates.DefaultIfEmpty().Min(),
                TeilnehmerKennungen = clients.ToArray(),
                VersuchDatum = dates.ToArray(),
                Data = data.ToArray()
            };

        }

        /// <summary>
        /// Returns true if the given row is a header row, i.e. column 18 holds no number.
        /// </summary>
        private bool TestCSVForReOrder(int row, CSVFileReader csv)
        {
            // TryParse uses the current culture; an empty cell also fails to parse and so counts
            // as a header row.
            int id;
            if (int.TryParse(csv[row, 18], out id))
                return false;
            else
                return true;

        }

        /// <summary>
        /// Walks every row from row 0, so the first header builds the initial column map before any
        /// data row is read.
        /// </summary>
        private  EVRENO.Contracts.EVRENO_TestData ProcessRandomOrder(CSVFileReader csv)
        {
            List<string> clients = new List<string>();
            List<string> tasks = new List<string>();
            List<EVRENO.Contracts.TestDataSet> data = new List<EVRENO.Contracts.TestDataSet>();
            List<DateTime> dates = new List<DateTime>();
            string actuClient = "";
            int cliId = -1;
            byte Versuch = 0;
            for (int i = 19; i < csv.ColsCount; i++)
            {
                string t = csv[0, i];
                tasks.Add(t);
            }
            DateTime lastDateTime = DateTime.Now;
            Dictionary<int, int> colLut = new Dictionary<int, int>();

            for (int i = 0; i < csv.RowCount; i++)
            {
                if (TestCSVForReOrder(i, csv))
                {
                    colLut.Clear();
                    for (int j = 19; j < csv.ColsCount; j++)
                    {
                        string t = csv[i, j];
                        // Maps column j of this header block to the position of its title in the
                        // row-0 task list; a title missing from row 0 gives -1. Example: row 0
                        // lists A, B and a later header lists B, A, so columns 19 and 20 map to 1
                        // and 0.
                        int id = tasks.IndexOf(t);
                        colLut.Add(j, id);
                    }
                }
                else
                {


                    // Attempts, dates and points follow the same rules as in ImportTest.
                    if (csv[i, 1].Length > 0)
                    {
                        actuClient = csv[i, 1];
                        if (!clients.Contains(actuClient))
                        {
                            clients.Add(actuClient);
                            Versuch = 0;
                        }
                    }
                    cliId = clients.IndexOf(actuClient);
                    Versuch++;

                    if (csv[i, 10].Length > 0)
                    {
                        lastDateTime = Convert.ToDateTime(csv[i, 10]);
                    }
                    if (dates.Count < clients.Count)
                    {
                        dates.Add(lastDateTime);
                    }
                    NumberFormatInfo provider = CultureInfo.GetCultureInfo("DE-de").NumberFormat;

                    for (int j = 19; j < csv.ColsCount; j++)
                    {
                        EVRENO.Contracts.TestDataSet d = new EVRENO.Contracts.TestDataSet();

                        // Task indices come from the current block's map instead of j - 19, so
                        // points land on the same task whatever column order the block uses.
                        d.Aufgaben = colLut[j];
                        if (csv[i, j].Length != 0)
                        {
                            d.Punkte = Convert.ToDouble(csv[i, j], provider);
                        }
                        else
                            d.Punkte = 0;
                        d.Teilnehmer = cliId;
                        d.Versuch = Versuch;
                        data.Add(d);
                    }
                }

            }

            return new EVRENO.Contracts.EVRENO_TestData()
            {
                AufgabenNamen = tasks.ToArray(),
                Beschreibung = "",
                Name = "",
                PublishDate = dates.DefaultIfEmpty().Min(),
                TeilnehmerKennungen = clients.ToArray(),
                VersuchDatum = dates.ToArray(),
                Data = data.ToArray()
            };
        }

        /// <summary>
        /// Always reports a usability index of 0, whatever the stream holds.
        /// </summary>
        public byte UsabilityIndex(Stream m)
        {
            return 0;
        }

        #endregion

        #region LocalizeInterface Member

        public string getCatalogFolder()
        {
            return "BasicFeatures\\TestCSVImport";
        }

        /// <summary>
        /// Replaces the constructor's storage with the host catalogue's entry for this type, so
        /// later header checks compare against the catalogue's texts.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            _cataloge = cat;
            _storage = _cataloge.getCataloge(GetType());
        }

        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            return true;
        }

        #endregion
    }
}
