/*
 * A WPF control that edits a benchmark job. It lists every competence the host reports, each with
 * two mutually exclusive flags, Base and Cont. It also keeps the job title, the path to a
 * benchmark profile and the path for the output file. getGrundKomp turns the checked items into
 * input for the progress dialog by returning the names of the Base items. getValiKomp does the
 * same with one validation result per Cont item, taken either from the host's "matchKomp" command
 * or from GenerateResultData. GenerateResultData scores each participant over tasks or trials and
 * then normalizes the scores by quota, leaves them raw, or z-standardizes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using EVRENO;
using EVRENO.Contracts;

namespace Benchmarking.Dialogs
{
    /// <summary>
    /// Interaktionslogik für BenchJobView.xaml
    /// </summary>
    public partial class BenchJobView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bound to KompItems. BenchJob.LoadVersion01 clears and refills it when a saved job is
        /// restored.
        /// </summary>
        public BindingList<BenchJobItem> komps = new BindingList<BenchJobItem>();
        EVRENO_getDelegate _callback;
        public BenchJobView(EVRENO_getDelegate callback)
        {
            InitializeComponent();
            _callback = callback;
            // The initial list holds every competence the host enumerates, in that order, with
            // both flags false.
            var kompcol = (callback(EVRENO_CallbackTypes.ptgetKomps) as EVRENO_enumKompetenz)();
            foreach (var komp in kompcol)
            {
                BenchJobItem item = new BenchJobItem(komp);
                komps.Add(item);
            }
            KompItems.ItemsSource = komps;
            komps.ResetBindings();
        }

        /// <summary>
        /// Public delegate field; BenchJob subscribes to forward name changes.
        /// </summary>
        public EventHandler TitleHasChanged = null;
        string _Title = "";
        /// <summary>
        /// The Title setter does not touch the text box, so callers must call this to show a new
        /// title.
        /// </summary>
        public void UpdateTitle()
        {
            jobTitel.Text = _Title;
        }
        public string Title
        {
            get { return _Title; }
            // The event fires on every assignment, even when the value is unchanged.
            set
            {
                _Title = value;
                if (TitleHasChanged != null)
                    TitleHasChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// RunJob and FetchResult read these properties. The click handlers set each property
        /// together with its text box.
        /// </summary>
        public string JobPath { get; set; }
        public string SavePath { get; set; }

        /// <summary>
        /// Uses a Windows Forms dialog; when it is cancelled, the path is left unchanged.
        /// </summary>
        private void jobPathDlg_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "LMSA Kit - Benchmark Profile (*.lmbp)|*.lmbp|Alle Dateien (*.*)|*.*";
            ofd.Title = "LMSA Kit - Benachmark Profile laden...";
            if(ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                JobPath = ofd.FileName;
                jobPath.Text = ofd.FileName;
            }
            ofd.Dispose();
        }

        private void saveDlg_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog ofd = new SaveFileDialog();
            // The extension chosen here later decides which export filter FetchResult uses.
            ofd.Filter = "Komma-Getrennte Tabelle|*.csv|Excel-Dokument (*.xlsx)|*.xlsx";
            ofd.Title = "Dokument speichern...";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SavePath = ofd.FileName;
                savePath.Text = ofd.FileName;
            }
            ofd.Dispose();
        }

        /// <summary>
        /// Names of the Base items, in list order.
        /// </summary>
        public string[] getGrundKomp()
        {
            return komps.Where(x => x.Base).Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// Produces one result per Cont item, in list order, each titled with the competence name.
        /// With the MatchScore source the host's "matchKomp" command computes the result. Every
        /// other source is computed locally from the competence's test data.
        /// </summary>
        public EVRENO_ResultData[] getValiKomp(BenchmarkWizzard.ConfigClass cfg)
        {
            var exec = _callback(EVRENO_CallbackTypes.ptExecuteCmd) as EVRENO_ExecuteCommand;
            List<EVRENO_ResultData> Vali = new List<EVRENO_ResultData>();
            foreach (var komp in komps.Where(x=>x.Cont))
            {
                        string matchString = cfg.generateMatchingControlString(komp.Name);
                        if (cfg.validationSource == BenchmarkWizzard.ConfigClass.ValidationSource.MatchScore)
                {
                                    EVRENO_ResultData resi = exec("matchKomp",matchString) as EVRENO_ResultData;
                                    resi.Title = komp.Name;
                                    Vali.Add(resi);
                }
                else
                {
                    var Datasets = komp.komp.gatherKompData();
                    EVRENO_ResultData resi = GenerateResultData(cfg.validationSource, cfg.trialProcessing, cfg.RealMax, Datasets, cfg.Aufgabenweise);
                    resi.Title = komp.Name;
                    Vali.Add(resi);
                }
            }
            return Vali.ToArray();
        }

        /// <summary>
        /// Builds a one-column "Punkte" table with one row per distinct participant, in order of
        /// first appearance and labelled by Kennung. A task's maximum is the highest score anyone
        /// reached on it in Data, not a nominal maximum. With Aufgabenweise, trials are combined
        /// per task and the results summed over tasks. Otherwise each trial is summed over tasks
        /// and the trials are then combined.
        /// </summary>
        EVRENO_ResultData GenerateResultData(BenchmarkWizzard.ConfigClass.ValidationSource source, BenchmarkWizzard.ConfigClass.TrialProcessing processing, bool realMax, TestDataSet[] Data, bool Aufgabenweise)
        {
            _callback(EVRENO_CallbackTypes.ptgetTasks);
            var getTN_ByID = _callback(EVRENO_CallbackTypes.ptgetTeilnehmerById) as EVRENO_getTeilnehmerById;
            int[] TNIDs = Data.Select(x => x.Teilnehmer).Distinct().ToArray();
            string[] TNKennungen = TNIDs.Select(x => getTN_ByID(x).Kennung).ToArray();
            int[] AufgabenIDs = Data.Select(x => x.Aufgaben).Distinct().ToArray();
            // Example: scores of 3, 5 and 4 on one task give that task a maximum of 5.
            double[] AufgabenMax = new double[AufgabenIDs.Count()];
            for (int iter = 0; iter < AufgabenMax.Count(); iter++)
                AufgabenMax[iter] = Data.Where(x => x.Aufgaben == AufgabenIDs[iter]).Select(x => x.Punkte).Max();

            var q = new AnalyzerResult();
            q.RowNames = TNKennungen;
            q.ColumNames = new string[1] { "Punkte" };
            object[,] values = new object[TNIDs.Count(), 1];
            q.Data = values;
            double[] MaxScore = new double[TNIDs.Count()];
            foreach (int TNID in TNIDs)
            {
                double result = 0.0;
                int pos = Array.IndexOf(TNIDs, TNID);
                double resultMax = 0.0;
                // Example: task A trials scoring 2 and 4, plus task B with one trial scoring 3.
                // mfBester gives 4+3=7 and mfMittel gives 3+3=6. mfQuadrMittel gives
                // sqrt((4+16)/2)≈3.16 plus 3, about 6.16.
                if (Aufgabenweise)
                {
                    foreach (int aufgaID in AufgabenIDs)
                    {
                        var scoreData = Data.Where(x => x.Teilnehmer == TNID && x.Aufgaben == aufgaID).Select(x => x.Punkte).ToArray();
                        // Tasks the participant never attempted add nothing to either the score or
                        // resultMax.
                        if (scoreData.Count() == 0)
                            result += 0.0;
                        else
                        {
                            int AufgID = Array.IndexOf(AufgabenIDs, aufgaID);
                            resultMax += AufgabenMax[AufgID];
                            switch (processing)
                            {
                                case BenchmarkWizzard.ConfigClass.TrialProcessing.mfBester:
                                    result += scoreData.Max();
                                    break;
                                case BenchmarkWizzard.ConfigClass.TrialProcessing.mfSchlechter:
                                    result += scoreData.Min();
                                    break;
                                case BenchmarkWizzard.ConfigClass.TrialProcessing.mfMittel:
                                    result += scoreData.Average();
                                    break;
                                case BenchmarkWizzard.ConfigClass.TrialProcessing.mfQuadrMittel:
                                    var quadratic = scoreData.Average((double d) => d * d);
                                    result += Math.Sqrt(quadratic);
                                    break;
                            }
                        }
                    }
                    values[pos, 0] = result;
                    // realMax counts only the maxima of attempted tasks; otherwise the maxima of
                    // all tasks are summed.
                    if (realMax)
                        MaxScore[pos] = resultMax;
                    else
                        MaxScore[pos] = AufgabenMax.Sum();
                }
                else
                {
                    // A trial's maximal points are the sum of the maxima of the tasks touched in
                    // that trial. Example: trial sums of 6 and 10 give 10 for best, 8 for mean and
                    // sqrt((36+100)/2)≈8.25 for the quadratic mean.
                    var Versuche = Data.Where(x => x.Teilnehmer == TNID).Select(x => x.Versuch).Distinct().ToArray();
                    var Sums = new double[Versuche.Count()];
                    var MaximalPoints = new double[Versuche.Count()];
                    for (int iter = 0; iter < Sums.Count(); iter++)
                    {
                        Sums[iter] = Data.Where(x => x.Teilnehmer == TNID && x.Versuch == Versuche[iter]).Select(x => x.Punkte).Sum();
                        MaximalPoints[iter] = Data.Where(x => x.Teilnehmer == TNID && x.Versuch == Versuche[iter]).Select(x => x.Aufgaben).Distinct().Select(x => AufgabenMax[Array.IndexOf(AufgabenIDs, x)]).Sum();
                    }
                    if (Sums.Count() == 0)
                    {
                        result = 0.0;
                        MaxScore[pos] = MaximalPoints.Min();
                    }
                    else
                    {
                        switch (processing)
                        {
                            case BenchmarkWizzard.ConfigClass.TrialProcessing.mfBester:
                                result = Sums.Max();
                                break;
                            case BenchmarkWizzard.ConfigClass.TrialProcessing.mfMittel:
                                result = Sums.Average();
                                break;
                            case BenchmarkWizzard.ConfigClass.TrialProcessing.mfSchlechter:
                                result = Sums.Min();
                                break;
                            case BenchmarkWizzard.ConfigClass.TrialProcessing.mfQuadrMittel:
                                result= Sums.Average((double x) => x*x);
                                result = Math.Sqrt(result);
                                break;
                        }

                        // For mean and quadratic mean the trial maxima are combined the same way
                        // as the sums. For best or worst, the maximum of the first trial whose sum
                        // equals the result is used. Example: sums [6,10] and maxima [8,12] give
                        // 12 with mfBester.
                        if (realMax)
                        {
                            if (processing == BenchmarkWizzard.ConfigClass.TrialProcessing.mfMittel) MaxScore[pos] = MaximalPoints.Average();
                            else if (processing == BenchmarkWizzard.ConfigClass.TrialProcessing.mfQuadrMittel) MaxScore[pos] = Math.Sqrt(MaximalPoints.Average((double x) => x * x));
                            else MaxScore[pos] = MaximalPoints[Array.IndexOf(Sums, result)];
                        }
                        else
                            MaxScore[pos] = AufgabenMax.Sum();
                    }
                    values[pos, 0] = result;
                }

            }
            // Quote divides each score by its MaxScore, and Summe keeps raw scores. ZStandard
            // divides by MaxScore first and then converts each ratio to (value-mean)/deviation.
            // Sources not listed keep raw scores.
            switch (source)
            {
                case BenchmarkWizzard.ConfigClass.ValidationSource.Quote:
                    for (int j = 0; j < TNIDs.Count(); j++)
                        values[j, 0] = (double)values[j, 0] / MaxScore[j];
                    break;
                case BenchmarkWizzard.ConfigClass.ValidationSource.Summe:
                    break;
                case BenchmarkWizzard.ConfigClass.ValidationSource.ZStandard:
                    double mean = 0.0;
                    double StAbw = 0.0;
                    for (int j = 0; j < TNIDs.Count(); j++)
                    {
                        values[j, 0] = (double)values[j, 0] / MaxScore[j];
                        mean += (double)values[j, 0];
                    }
                    mean /= TNIDs.Count();
                    for (int j = 0; j < TNIDs.Count(); j++)
                    {
                        StAbw += Math.Pow((double)values[j, 0] - mean, 2);
                    }
                    // Population standard deviation: the sum of squares is divided by n, not n-1.
                    StAbw = Math.Sqrt(StAbw / TNIDs.Count());
                    for (int j = 0; j < TNIDs.Count(); j++)
                    {
                        values[j, 0] = ((double)values[j, 0] - mean) / StAbw;
                    }
                    break;
            }
            return q;
        }
        /// <summary>
        /// Base and Cont exclude each other. Setting one to true while the other is already true
        /// leaves it false, so the other must be cleared first. Setting either to false always
        /// succeeds.
        /// </summary>
        public class BenchJobItem
        {
            bool _Base;
            public bool Base
            {
                get { return _Base; }
                set
                {
                    if (value == true && _Cont != true)
                        _Base = true;

                    else
                        _Base = false;
                }
            }

            bool _Cont;
            public bool Cont
            {
                get { return _Cont; }
                set
                {
                    if (value == true && _Base != true)
                        _Cont = true;

                    else
                        _Cont = false;
                }
            }

            public string Name { get; private set; }
            /// <summary>
            /// Gives getValiKomp access to the competence's test data.
            /// </summary>
            public EVRENO_Kompetenz komp;
            public BenchJobItem(EVRENO_Kompetenz k)
            {
                komp = k;
                // Name is set only here, from the competence at construction.
                Name = k.Name;
            }
        }
    }
}
