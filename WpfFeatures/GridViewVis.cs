/*
 * Provides a table visualizer for AnalyzerResult data, where several results can be chained
 * through NextResult. GridViewVis is the MEF-exported plugin: its static constructor fills the
 * shared localization catalog for GridVisualization and GridVisPage, and Visualize wraps each
 * AnalyzerResult in a GridVisualization. That object builds a GridVisPage in getVisual and
 * registers menu entries that switch the page between results in the chain or compute Cronbach's
 * alpha. It stores the index of the shown result through the host's setVar callback under
 * "visIndex" and its unique ID, and InvokeResults reads that index back when new data arrives.
 */
using System;
using System.Linq;
using EVRENO.Contracts;
using System.ComponentModel.Composition;
using System.Windows;

using System.Windows.Controls;
using System.Drawing;

using LocalizeMe;

namespace WpfFeatures
{
    [Export(typeof(ResultVisulizer))]
    public class GridViewVis : ResultVisulizer, LocalizeInterface
    {
        LocalizationStorage _storage;
        public GridViewVis()
        {
            _storage = Localizer.DeriveLocStorageFromClass(this);
        }

        /// <summary>
        /// Runs once before GridViewVis is first used and builds a catalog with one storage per
        /// type. GridVisPage is created with null data so its constructor skips SetData and only
        /// yields a localizable instance.
        /// </summary>
        static GridViewVis()
        {
            GridVisualization._cataloge = new LocalizationStorageCataloge();
            LocalizationStorage stor = Localizer.DeriveLocStorageFromClass(new GridVisualization());
            GridVisualization._cataloge.AddCataloge(stor);

            stor = Localizer.DeriveLocStorage(new GridVisPage(null));
            GridVisualization._cataloge.AddCataloge(stor);
        }

        [BeforLocalization]
        public void BeforeLocalization(LocalizeMe.LocalizationStorage stor)
        {
            stor.AddLocalMessage("programmer", "Programmierer");
            stor.AddLocalMessage("desc", "Stellt Ergebnisse als Tabelle dar.");
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public String[,] getAdditionalRows()
        {
            return new String[,]{ {"Programmierer", "Max Mustermann"} };
        }

        public string getPluginDescription()
        {
            return _storage.GetLocalMessage("desc");
        }

        public string getPluginName()
        {
            return "GridVisualization";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        public EVRENO_PluginVisulizer_Type[] UseableFor()
        {
            return new EVRENO_PluginVisulizer_Type[] { EVRENO_PluginVisulizer_Type.ptvTestAuswertung };
        }

        public string getVisName()
        {
            return "Tabelle (einfach)";
        }

        public EVRENO_Visualization Visualize(EVRENO_ResultData data, EVRENO_getDelegate callback)
        {
            if (data is AnalyzerResult)
            {
                return produceAnalyzerGrid(data as AnalyzerResult, callback);
            }
      

            return null;
        }

        EVRENO_Visualization produceAnalyzerGrid(AnalyzerResult data, EVRENO_getDelegate callback)
        {
            return new GridVisualization(data, callback);
        }

        public string getCatalogFolder()
        {
            return @"WpfFeatures\GridViewVis";
        }

        /// <summary>
        /// Replaces the catalog shared by all GridVisualization instances, so pages built later are
        /// localized from it; existing GridVisualization objects keep the _storage they already
        /// took.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            GridVisualization._cataloge = cat;
            _storage = cat.getCataloge(this.GetType());
        }

        /// <summary>
        /// Adds this plugin's storage plus the GridVisualization and GridVisPage storages from the
        /// shared catalog, the same three types registered in the static constructor.
        /// </summary>
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            cat.AddCataloge(GridVisualization._cataloge.getCataloge(typeof(GridVisualization)));
            cat.AddCataloge(GridVisualization._cataloge.getCataloge(typeof(GridVisPage)));

            return true;
        }
    }

    public class GridVisualization : EVRENO_WPFVisualization
    {
        EVRENO_getDelegate _callback;
        LocalizationStorage _storage;
        /// <summary>
        /// Static and shared by every instance; set by the GridViewVis static constructor and
        /// replaced by setLocCatalog.
        /// </summary>
        internal static LocalizationStorageCataloge _cataloge;
        int _UniqueID;
        /// <summary>
        /// Seeded from Environment.TickCount and separate from EmptyVisClass's counter.
        /// Interlocked.Increment gives each instance its own ID, which also keys its "visIndex"
        /// value in the host.
        /// </summary>
        static int _LastUniqueID = Environment.TickCount;

        EVRENO.Contracts.AnalyzerResult data;
        readonly String Title;
        GridVisPage _visData;

 
        public override void Dispose()
        {
            
        }

        public override string UniqueID()
        {
            return _UniqueID.ToString();
        }

        internal GridVisualization()
        {
            
        }

        public GridVisualization(EVRENO.Contracts.AnalyzerResult Data, EVRENO_getDelegate callback)
            :base()
        {
            this.data = Data;
            this.Title = Data.Title;
            _callback = callback;
           
            _UniqueID = System.Threading.Interlocked.Increment(ref _LastUniqueID);

            // The catalog's storage for this type is preferred; a storage is derived from the
            // class only when there is no catalog or it holds none for this type.
            if (_storage == null && _cataloge != null)
            {
                _storage = _cataloge.getCataloge(this.GetType());
            }

            if (_storage == null)
            {
                _storage = Localizer.DeriveLocStorageFromClass(this);
            }
        }

        /// <summary>
        /// Each call builds a new page, localizes it from the shared catalog and resets the stored
        /// index to 0 to match the first result shown. _visData is only assigned here, so
        /// MenuVisClick and InvokeResults rely on getVisual having run first.
        /// </summary>
        public override object getVisual()
        {
            GridVisPage vis = new GridVisPage(data);
            Localizer.Localize(_cataloge.getCataloge(vis.GetType()), vis);
            (_callback(EVRENO_CallbackTypes.ptsetVar) as EVRENO_setVar)("visIndex", _UniqueID.ToString(), 0);

            _visData = vis;
            return vis;
        }

        [BeforLocalization]
        public void BeforLocalization(LocalizeMe.LocalizationStorage stor)
        {
            stor.AddLocalMessage("bester", "Bester");
            stor.AddLocalMessage("internal consistency", "Interne Konsistenz");
            stor.AddLocalMessage("AlphaByPearson", "Cronbachs α über Pearson:");
            stor.AddLocalMessage("AlphaBySpearman", "Cronbachs α über Spearman:");
            stor.AddLocalMessage("AlphaTitle", "Cronbachs Alpha");
        }
        /// <summary>
        /// Shows the result whose title matches the clicked item and stores its chain position. The
        /// localized "bester" entry, used when the first result has no title, maps to index 0.
        /// Otherwise the chain is walked from the head, so clicking the third result's title stores
        /// index 2. A name that matches nothing changes neither the page nor the index.
        /// </summary>
        public void MenuVisClick(Object sender, String ItemName)
        {
            EVRENO.Contracts.AnalyzerResult d = this.data; int index = 0;
            var f = _callback(EVRENO_CallbackTypes.ptsetVar) as EVRENO_setVar;

            if (ItemName == _storage.GetLocalMessage("bester"))
            {
                _visData.SetData(d);
                f("visIndex", _UniqueID.ToString(), index);
                return;
            }

            while (d != null)
            {
                if (d.Title == ItemName)
                {
                    _visData.SetData(d);
                    f("visIndex", _UniqueID.ToString(), index);
                    return;
                }

                d = d.NextResult;
                index++;
            }
        }

        /// <summary>
        /// Looks for results titled exactly "Spearman" and "Pearson" anywhere in the chain, and a
        /// later duplicate title wins. A result that is missing, or that has no usable cells,
        /// leaves its alpha as NaN, and that line is left out of the message box.
        /// </summary>
        public void MenuAlphaClick(Object sender, String ItemName)
        {
            AnalyzerResult Spearman = null, Pearson = null;

            for (AnalyzerResult current = data; current != null; current = current.NextResult)
            {
                if (current.Title == "Spearman")
                    Spearman = current;
                else if (current.Title == "Pearson")
                    Pearson = current;
            }

            Double alphaS = Double.NaN, alphaP = Double.NaN;

            if (Spearman != null)
                alphaS = CalculateCronbachsAlpha(Spearman);

            if (Pearson != null)
                alphaP = CalculateCronbachsAlpha(Pearson);

            String Message = _storage.GetLocalMessage("internal consistency") + ": ";

            if (!Double.IsNaN(alphaP))
                Message += "\n" + _storage.GetLocalMessage("AlphaByPearson") + "\t" + alphaP.ToString();

            if (!Double.IsNaN(alphaS))
                Message += "\n" + _storage.GetLocalMessage("AlphaBySpearman") + "\t" + alphaS.ToString();

            MessageBox.Show(Message, 
                _storage.GetLocalMessage("AlphaTitle"),
                MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Averages the numeric, non-NaN cells above the diagonal (i &lt; j) and applies the
        /// standardized alpha formula k·r / (1 + (k−1)·r), where k is the row count. For example, 3
        /// rows with a mean correlation of 0.5 give 3·0.5 / (1 + 2·0.5) = 0.75.
        /// </summary>
        double CalculateCronbachsAlpha(AnalyzerResult a)
        {
            int n = 0;
            double sum = 0;

            for(var i = 0; i < a.RowNames.Count()-1; ++i)
            {
                for(var j = i+1; j < a.ColumNames.Count(); ++j)
                {
                    if (a.Data[i, j] is Double &&
                        !Double.IsNaN((Double)a.Data[i, j]))
                    {
                        sum += (Double)a.Data[i, j];
                        ++n;
                    }
                }
            }

            // With no usable cell n is 0, and 0/0 gives NaN, so the alpha is NaN and the caller
            // omits it.
            var meanCorrelation = sum / n;
            return a.RowNames.Count() * meanCorrelation / (1 + (a.RowNames.Count() - 1) * meanCorrelation);
        }

        /// <summary>
        /// Entries are only registered when the chain holds more than one result: the head, each
        /// following result by its title, and the alpha entry for "crosstable" data. True is
        /// returned in every case.
        /// </summary>
        public override bool ProduceMainMenu(EVRENO.Contracts.RegisterEvent regMenu)
        {
            if (this.data.NextResult != null)
            {
                regMenu(this.data.Title ?? _storage.GetLocalMessage("bester"), MenuVisClick);

                for (var run = this.data.NextResult; run != null; run = run.NextResult)
                {
                    regMenu(run.Title, MenuVisClick);
                }

                if (this.data.DataType == "crosstable")
                {
                    regMenu(_storage.GetLocalMessage("AlphaTitle"), MenuAlphaClick);
                }
            }
            return true;
        }

        public override string getTitle()
        {
            return this.Title;
        }

        public override EVRENO_Visualization_PresentationMode[] AvailablePresentationModes()
        {
            return new EVRENO_Visualization_PresentationMode[] { EVRENO_Visualization_PresentationMode.pmTabbed, EVRENO_Visualization_PresentationMode.pmWindow };
        }

        public override EVRENO_Visualization_PresentationMode PreferedPresentationModes()
        {
            return EVRENO_Visualization_PresentationMode.pmTabbed;
        }

        public override System.Windows.Size getBounds()
        {
            // Both dimensions are NaN rather than a fixed size such as EmptyVisClass's 300 by 220.
            return new System.Windows.Size(double.NaN, double.NaN);
        }

        public override EVRENO.Contracts.EVRENO_ResultData getResult()
        {
            return this.data;
        }

        public override void InvokeResults(EVRENO.Contracts.EVRENO_ResultData Data)
        {
            this.data = Data as EVRENO.Contracts.AnalyzerResult;
            if (data == null)
                return;

            // The index saved by getVisual or MenuVisClick is read back so the page keeps showing
            // the same position in the new chain.
            var getIndex = _callback(EVRENO_CallbackTypes.ptgetVar) as EVRENO_getVar;
            int? index = getIndex("visIndex", _UniqueID.ToString()) as int?;

            AnalyzerResult run = this.data;
            if (index != null)
            {
                // Steps forward index times but stops on the last result when the new chain is
                // shorter; for example, index 4 with a chain of two results shows the second one.
                for (var i = 0; i < index; ++i)
                {
                    run = run.NextResult == null ? run : run.NextResult;
                }
            }
            _visData.SetData(run);
        }
    }
}
