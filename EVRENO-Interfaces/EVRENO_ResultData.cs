/*
 * Declares the result types exchanged with visualizations and the abstract visualization contract:
 * a visualization hands out an EVRENO_ResultData through getResult and receives one through
 * InvokeResults, in a XAML-string variant and a WPF-object variant.
 */
using EVRENO;

namespace EVRENO.Contracts
{
    public abstract class EVRENO_ResultData
    {
        public string Title;
        public string PreferedVis;
    }
    public class EmptyResult : EVRENO_ResultData
    {
        /// <summary>
        /// Carries no data, only whether an alert should be shown and its message.
        /// </summary>
        public EmptyResult(bool showAlert, string alertMessage)
        {
            ShowAlert = showAlert;
            AlertMessage = alertMessage;
        }
        public bool ShowAlert { get; private set; }
        public string AlertMessage { get; private set; }
    }
    public class AnalyzerResult : EVRENO_ResultData
    {
        public AnalyzerResult()
        {
            // Only DataType gets a default; the name arrays, Data, ColorData and NextResult stay
            // null until filled.
            DataType = "";
        }
        public string[] ColumNames;
        public string[] RowNames;

        public object[,] Data;
        public object[,] ColorData;

        public int[] noSortRows;

        public string DataType;

        /// <summary>
        /// Links a further AnalyzerResult so several results travel as one chain; null ends the
        /// chain.
        /// </summary>
        public AnalyzerResult NextResult;
    }

    public abstract class EVRENO_Visualization
    {
        public abstract bool ProduceMainMenu(RegisterEvent regMenu);

        public abstract string getTitle();
        public abstract void Dispose();

        public abstract EVRENO_Visualization_PresentationMode[] AvailablePresentationModes();
        public abstract EVRENO_Visualization_PresentationMode PreferedPresentationModes();

        public abstract System.Windows.Size getBounds();

        public abstract string UniqueID();
        public abstract EVRENO_ResultData getResult();

        public abstract void InvokeResults(EVRENO_ResultData data);
    }

    public abstract class EVRENO_XAMLVisualization : EVRENO_Visualization
    {
        public abstract string getXAMLData();
        public abstract bool DoRegisterEvents(RegisterEvent regEvents);
    }

    public abstract class EVRENO_WPFVisualization : EVRENO_Visualization
    {
        public abstract object getVisual();
    }

}
