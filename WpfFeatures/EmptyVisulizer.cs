/*
 * Offers the host a result visualizer, found through a MEF export, that handles only EmptyResult
 * data and turns it into a small window with one message. Visualize wraps the result in
 * EmptyVisClass, whose getVisual builds an EmptyVisPage with the result's AlertMessage, the
 * asterisk icon and a single OK button.
 */
using System;
using EVRENO.Contracts;
using System.ComponentModel.Composition;
using System.Windows;
using System.Drawing;

namespace WpfFeatures
{
    /// <summary>
    /// The Export attribute lets a MEF container that imports ResultVisulizer find this class
    /// without a direct reference to it.
    /// </summary>
    [Export(typeof(ResultVisulizer))]
    class EmptyVisulizer : ResultVisulizer
    {
        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Max Mustermann" }, { "EmptyResult Class Ref. "," 0.5"}};
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Visualisiert datenfreie Analyse-Rückgabewerte.";
        }

        public string getPluginName()
        {
            return "Empty Visulizer";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        public EVRENO_PluginVisulizer_Type[] UseableFor()
        {
            return new EVRENO_PluginVisulizer_Type[] { EVRENO_PluginVisulizer_Type.ptvEmptyResult };
        }

        public string getVisName()
        {
            return "empty";
        }

        public EVRENO_Visualization Visualize(EVRENO_ResultData data, EVRENO_getDelegate callback)
        {
            // Anything that is not an EmptyResult gets null instead of a visualization.
            if (!(data is EmptyResult))
                return null;

            return new EmptyVisClass(data as EmptyResult);
        }
    }

    public class EmptyVisClass : EVRENO_WPFVisualization
    {
        EVRENO.Contracts.EmptyResult Data;
        int _UniqueID;
        /// <summary>
        /// Seeded from Environment.TickCount and shared by all instances of this class;
        /// Interlocked.Increment gives each instance a distinct ID even when several are created on
        /// different threads.
        /// </summary>
        static int _LastUniqueID = Environment.TickCount;
        String title;

        public override string UniqueID()
        {
            return _UniqueID.ToString();
        }

        public EmptyVisClass(EmptyResult data)
        {
            this.Data = data;
            this.title = "Nachricht";

            _UniqueID = System.Threading.Interlocked.Increment(ref _LastUniqueID);
        }

        public override void Dispose()
        {
           
        }

        public override string getTitle()
        {
            return this.title;
        }

        public override bool ProduceMainMenu(EVRENO.Contracts.RegisterEvent regMenu)
        {   
            return false;
        }

        public override object getVisual()
        {
           // A new page is built on each call, always with the asterisk icon and only the OK
           // button.
           return new EmptyVisPage("Nachricht", this.Data.AlertMessage, MessageBoxImage.Asterisk, MessageBoxButton.OK);
        }

        public override EVRENO_Visualization_PresentationMode[] AvailablePresentationModes()
        {
            return new EVRENO_Visualization_PresentationMode[] { EVRENO_Visualization_PresentationMode.pmWindow };
        }

        public override EVRENO_Visualization_PresentationMode PreferedPresentationModes()
        {
            return EVRENO_Visualization_PresentationMode.pmWindow;
        }

        public override System.Windows.Size getBounds()
        {
            // Fixed size of 300 by 220; pmWindow is the only presentation mode this class offers.
            return new System.Windows.Size(300, 220);
        }

        public override EVRENO.Contracts.EVRENO_ResultData getResult()
        {
            return Data;
        }

        public override void InvokeResults(EVRENO_ResultData data)
        {

        }
    }
}
