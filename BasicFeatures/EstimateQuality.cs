/*
 * Registers, via a MEF export, a task analyzer for estimating the quality of a task collection,
 * with a localized name, description and menu text. AnalyzeTestTasks does not use the participant
 * IDs or the data. It opens the quality dialog with the number of selected tasks and returns an
 * empty result. Texts come from a localization storage derived from the class at construction and
 * filled with German defaults by BeforLocalization. Once the host calls setLocCatalog, the host
 * catalogue's entry replaces that storage. The nested extended interface tells the host that the
 * analyzer needs an STA thread and cannot run on empty data.
 */
using EVRENO;
using EVRENO.Contracts;
using LocalizeMe;
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BasicFeatures
{
    [Export(typeof(TaskAnalyzer))]
    public class EstimateQuality : TaskAnalyzer, BasicPlugin, LocalizeInterface
    {
        private  LocalizationStorageCataloge _cataloge;
        private LocalizationStorage _storage;

        public EstimateQuality()
        {
            if(_storage == null)
            {
                _storage = Localizer.DeriveLocStorageFromClass(this);
            }
        }

        public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
        {
            // Count() is the LINQ count over the ID array, so the dialog receives the number of
            // selected task IDs.
            Dialogs.ShowCritQuality.Show("Task Collection", aufgabenID.Count());            
            return new EmptyResult(false, "");

        }

        [BeforLocalization()]
        public void BeforLocalization(LocalizationStorage stor)
        {
            stor.AddLocalMessage("name", "Güte-Schätzung");
            stor.AddLocalMessage("desc", "Schätzt die Güte eine Aufgabenzusammenstellung ein.");
            stor.AddLocalMessage("menu", "Güte-Schätzung");
        }

        #region BasicPlugin Member

        public  string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Erika Beispiel" } };
        }

        public  string getCatalogFolder()
        {
            return "BasicFeatures\\EstimateQuality";
        }

        public EVRENO_PluginAnalyzer_Type[] UseableFor()
        {
            return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptKompGüteDiagEx };
        }

        public  string getMenuItemString()
        {
            // The same German text registered in BeforLocalization is passed as the second
            // argument here.
            return _storage.GetLocalMessage("menu", "Güte-Schätzung");
        }

        public  int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return _storage.GetLocalMessage("desc");
        }

        public string getPluginName()
        {
            return _storage.GetLocalMessage("name");
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0; min = 1;
        }

        /// <summary>
        /// Adds this plugin's current storage to the shared catalogue and returns true
        /// unconditionally.
        /// </summary>
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            return true;
        }

        /// <summary>
        /// After this call, every text lookup uses the catalogue's storage for this type instead of
        /// the one built in the constructor.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            _cataloge = cat;
            _storage = _cataloge.getCataloge(GetType());
        }

        #endregion

        public TaskAnalyzerEx getExtendendIntf()
        {
            return new ExtendedInfo();
        }

        private class ExtendedInfo : TaskAnalyzerEx
        {
            public bool canUseEmptyData()
            {
                return false;
            }

            /// <summary>
            /// Returns true because AnalyzeTestTasks opens a dialog on the calling thread.
            /// </summary>
            public bool needSTAThread()
            {
                return true;
            }
        }
    }
}
