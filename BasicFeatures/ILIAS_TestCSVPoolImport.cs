/*
 * Registers, via MEF export, a test-data loader that recognises score exports by their header row
 * and turns them into EVRENO_TestData. Both canUseForFile and ImportTest probe the stream with
 * ASCII, UTF7, UTF8 and Unicode in that order, accepting the first encoding whose reader passes
 * TestCSVForEasyImport. ImportTest then asks for a pool import variant, splits the rows into
 * per-participant ImportTestdataClass frames, registers each frame's user and tasks in shared
 * lists, and computes the frames in parallel. All captions, including the expected header cells,
 * come from a LocalizationStorage that setLocCatalog can replace after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.ComponentModel.Composition;
using EVRENO.Contracts;
using md = BasicFeatures.Dialogs;
using LocalizeMe;
using System.Windows;

namespace BasicFeatures
{
    [Export(typeof(TestLoader))]
    public class ILIAS_TestCSVPoolImport : TestLoader, BasicPlugin, LocalizeInterface
    {
        /// <summary>
        /// Environment.TickCount of the last time the options dialog returned a real variant; zero
        /// means no variant has been chosen yet.
        /// </summary>
        static int LastOptionTick = 0;

        /// <summary>
        /// Source of every caption and header text; starts as the storage derived from this class
        /// and is swapped for the catalog's entry in setLocCatalog.
        /// </summary>
        private LocalizationStorage _storage;
        private LocalizationStorageCataloge _cataloge;

        public ILIAS_TestCSVPoolImport()
        {
            _storage = Localizer.DeriveLocStorageFromClass(this);
        }

        /// <summary>
        /// Returns true as soon as one of the four encodings yields a reader whose header matches,
        /// and false once the counter passes 3; for example a file readable only as UTF8 fails at 0
        /// and 1 and succeeds at 2.
        /// </summary>
        public bool canUseForFile(System.IO.Stream m)
        {
            int i = 0;
            System.Text.Encoding codierung = System.Text.Encoding.ASCII;
            bool Opened = false;
            CSVFileReader reader = null;
            while (!Opened)
            {
                switch (i)
                {
                    case 0:
                        codierung = System.Text.Encoding.ASCII; break;
                    case 1:
                        codierung = System.Text.Encoding.UTF7; break;
                    case 2:
                        codierung = System.Text.Encoding.UTF8; break;
                    case 3:
                        codierung = System.Text.Encoding.Unicode; break;
                    default:
                        return false;                        
                }
                reader = new CSVFileReader(m,codierung);
                Opened = reader != null && this.TestCSVForEasyImport(reader);
                if (!Opened)
                    i++;
            }
            return true;

        }

        /// <summary>
        /// Two-column rows of label and value for the plugin's info display; the label is
        /// localized.
        /// </summary>
        public string[,] getAdditionalRows()
        {
            return new[,]
            {
                {_storage.GetLocalMessage("Programmer"),"Jonas Mustermann"}
            };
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

        /// <summary>
        /// Reports plugin version 0.1.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        /// <summary>
        /// Shared by all instances so that a variant chosen for one import can be reused by the
        /// next call within the time window below.
        /// </summary>
        static md.PoolImportOptions.PoolImportVariante importVariante = md.PoolImportOptions.PoolImportVariante.none;

        /// <summary>
        /// Returns null when no encoding passes the header check or when the user picks no variant;
        /// otherwise every frame's results are concatenated in frame order.
        /// </summary>
        public EVRENO_TestData ImportTest(System.IO.Stream m)
        {
            int i = 0;
            System.Text.Encoding codierung = System.Text.Encoding.ASCII;
            bool Opened = false;
            CSVFileReader reader = null;
            while (!Opened)
            {
                switch (i)
                {
                    case 0:
                        codierung = System.Text.Encoding.ASCII; break;
                    case 1:
                        codierung = System.Text.Encoding.UTF7; break;
                    case 2:
                        codierung = System.Text.Encoding.UTF8; break;
                    case 3:
                        codierung = System.Text.Encoding.Unicode; break;
                    default:
                        return null;
                }
                reader = new CSVFileReader(m,codierung);
                Opened = reader != null && this.TestCSVForEasyImport(reader);
                if (!Opened)
                    i++;
            }

            // The dialog is skipped if a variant was chosen less than 1000 ms ago: with
            // LastOptionTick 5000 and TickCount 5600 the stored variant is reused, at 6200 the
            // dialog opens again.
            if(LastOptionTick == 0 || Environment.TickCount - LastOptionTick > 1000)
            {
                importVariante = md.PoolImportOptions.Execute();
                // A cancelled dialog leaves the timestamp unchanged, so the next import asks
                // again.
                if (importVariante != md.PoolImportOptions.PoolImportVariante.none)
                    LastOptionTick = Environment.TickCount;
            }              


            if(importVariante == md.PoolImportOptions.PoolImportVariante.none)
            {
                MessageBox.Show(_storage.GetLocalMessage("MustSelectMsg","Sie müssen einen Auswahl treffen.\nSonst kann kein Import durgeführt werden."),_storage.GetLocalMessage("MustSelectCapt","Fehler!"),MessageBoxButton.OK,MessageBoxImage.Hand);
                return null;
            }


            var dataFrames = new List<ImportTestdataClass>();

            // Frames collect consecutive row pairs of one participant; Tasks and User are shared
            // across frames and their indices become the task and participant numbers in the
            // result.
            var frame = new ImportTestdataClass();

            var Tasks = new List<string>();
            var User = new List<string>();

            // Rows are read in pairs: the first supplies the task names from column 19 on, the
            // second the values for the same columns.
            for(int irow=0;irow<reader.RowCount;irow+=2)
            {
                var temp = reader.getRow(irow);
                var temp2 = reader.getRow(irow + 1);                                    
                // A false return marks the start of another participant (or an unusable pair), so
                // the current frame is closed and the same pair is fed to a fresh frame.
                if(!frame.ImportFrames(temp,temp2))
                {
                    // Both Ensure calls must run before Compute, which throws if the user index or
                    // task map is missing.
                    frame.EnsureUser(ref User);
                    frame.EnsureTasks(ref Tasks);

                    dataFrames.Add(frame);

                    frame = new ImportTestdataClass();
                    frame.ImportFrames(temp, temp2);
                }
            }

            // The last frame is never closed inside the loop, so it is registered and added here.
            frame.EnsureUser(ref User);
            frame.EnsureTasks(ref Tasks);

            dataFrames.Add(frame);

            // Each Compute call writes only its own frame's Data from its own fields, so frames
            // can run concurrently.
            Parallel.ForEach(dataFrames, x => x.Compute(importVariante));

            var ret = new EVRENO_TestData();
            ret.AufgabenNamen = Tasks.ToArray();
            ret.TeilnehmerKennungen = User.ToArray();

            ret.Data = dataFrames.SelectMany(x => x.Data).ToArray();
            // One start date per pass-1 pair of each frame, in the same frame order as Data.
            ret.VersuchDatum = dataFrames.SelectMany(x => x.Erster).ToArray();

            ret.Beschreibung = "";
            ret.Name = "";

            return ret;

        }

        /// <summary>
        /// Accepts a reader only if it is non-empty, has at least ten columns and its first row
        /// carries the expected captions in cells 0 to 14; the localized text is used, with the
        /// German caption as fallback.
        /// </summary>
        private bool TestCSVForEasyImport(CSVFileReader csv)
        {
            if (csv == null)
                return false;

            if (csv.Empty)
                return false;

            if (csv.RowCount < 1)
                return false;

            if (csv.ColsCount < 10)
                return false;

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
        /// Not implemented; callers receive NotSupportedException.
        /// </summary>
        public byte UsabilityIndex(System.IO.Stream m)
        {
            throw new NotSupportedException();
        }

        string LocalizeInterface.getCatalogFolder()
        {
            return @"BasicFeatures\TestCSVPoolImport";
        }

        /// <summary>
        /// Adds the current storage to the catalog and always reports success.
        /// </summary>
        bool LocalizeInterface.getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            return true;
        }

        /// <summary>
        /// After this call all captions, including the header cells checked on import, are taken
        /// from the catalog's storage for this type.
        /// </summary>
        void LocalizeInterface.setLocCatalog(LocalizationStorageCataloge cat)
        {
            _cataloge = cat;
            _storage = _cataloge.getCataloge(this.GetType());

        }


        /// <summary>
        /// Registers the default text for each key read elsewhere in this class, including the
        /// header captions c0 to c14.
        /// </summary>
        [BeforLocalization]
        public void BeforeLocalization(LocalizationStorage stor)
        {
            stor.AddLocalMessage("Programmer", "Programmierer");
            stor.AddLocalMessage("FilterString", "ILIAS Test Punkte Export(*.csv)|*.csv|Alle Dateien(*.*)|*.*");
            stor.AddLocalMessage("DialogTitle", "ILIAS CSV Pool Test Import");
            stor.AddLocalMessage("Description", "Importiert Testdaten aus ILIAS-CSV-Exporten (Poolauswahl-Modus)");
            stor.AddLocalMessage("PluginName", "ILIAS CSV Pool Test Import");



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
            stor.AddLocalMessage("c15", "Gesamtzahl der Teilnehmerinnen");
        }
    }
}
