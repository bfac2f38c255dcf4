/*
 * Runs a WPF wizard that collects a benchmark setup and, on the last page, either computes a
 * correlation table at once or stores parameter ranges for a later run. Competencies come from a
 * host callback and are shown in two twinned lists, base and control, where selecting an entry on
 * one side locks its twin on the other. Settings live in a ConfigClass instance that many controls
 * bind to. Its command strings are sent back through the callback as "matchKomp" calls, and the
 * replies, or scores built from raw test rows, are paired by row name. Pearson, rank-based and
 * quadrant correlations are then computed from those pairs. Profiles are saved and loaded as a
 * binary stream of a signature, a two-character version and a fixed field order that the window
 * and ConfigClass read alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;

namespace Benchmarking.Dialogs
{
    /// <summary>
    /// Interaction logic for BenchmarkWizzard.xaml
    /// </summary>
    public partial class BenchmarkWizzard : Window
    {
        #region Members
        /// <summary>
        /// Host callback set once by the public constructor, which rejects null. Every data access
        /// passes an EVRENO_CallbackTypes value and casts the returned object to the matching
        /// delegate type with "as", so a mismatched reply becomes null and fails when it is
        /// invoked.
        /// </summary>
        EVRENO.Contracts.EVRENO_getDelegate _callback = null;
        /// <summary>
        /// While true, BCVal_Model_SelectionChanged returns at once and neither hides the parameter
        /// panel nor changes ValConfig.
        /// </summary>
        private bool deepSetting;
        #endregion


        #region LocalizationCode
        /// <summary>
        /// Shared by every instance. SetLocalization can fill it, and otherwise the first window
        /// built derives it from itself. After any public construction it is non-null, which every
        /// later GetLocalMessage call relies on.
        /// </summary>
        static LocalizeMe.LocalizationStorage _storage = null;
        /// <summary>
        /// Takes this type's entry from the catalog. Call it before the first window is built,
        /// because the constructor only applies stored translations when _storage is already set
        /// and otherwise derives its own.
        /// </summary>
        public static void SetLocalization(LocalizeMe.LocalizationStorageCataloge cat)
        {
            _storage = cat.getCataloge(typeof(BenchmarkWizzard));
        }

        /// <summary>
        /// Builds a throwaway window through the private constructor, which needs no callback and
        /// does not touch _storage. It derives the storage from that window, closes it and returns
        /// the storage without assigning it to _storage.
        /// </summary>
        public static LocalizeMe.LocalizationStorage GetLocalization()
        {
            BenchmarkWizzard bw = new BenchmarkWizzard();
            var ret = LocalizeMe.Localizer.DeriveLocStorage(bw);
            bw.Close();
            return ret;
        }

        /// <summary>
        /// Registers every message key that the class later looks up with GetLocalMessage, each
        /// with its default text. A key added elsewhere should also be added here so that it
        /// appears in the derived storage.
        /// </summary>
        [LocalizeMe.BeforLocalizationAttribute]
        public void BeforeLocalization(LocalizeMe.LocalizationStorage stor)
        {
            stor.AddLocalMessage("err1", "BenchmakWizzard::init> EVRENO_getDelegate cannot be null.");
            stor.AddLocalMessage("tasks", "Aufgaben");
            stor.AddLocalMessage("points", "Punkte");
           
            stor.AddLocalMessage("err2", "Es konnten nicht alle Parameter auf der Validierungsseite gelesen werde. Ungültiges Zahlenformat.");
            stor.AddLocalMessage("ConvertError", "Konvertierungsfehler");
        }
        #endregion


        /// <summary>
        /// Parallel lists with one entry per competency. Entry i of grund and entry i of cont come
        /// from the same criterion and are linked as twins. They are the ItemsSource of
        /// GrundlageList and KontrolleList.
        /// </summary>
        BindingList<KompSelectionClass> grund = new BindingList<KompSelectionClass>();
        BindingList<KompSelectionClass> cont = new BindingList<KompSelectionClass>();

        #region Config
        /// <summary>
        /// Settings object used as DataContext by many controls and read by every command builder.
        /// It is created in both constructors before InitializeComponent.
        /// </summary>
        public ConfigClass ValConfig { get; set; }

        #region VisualizationDevelopment
        /// <summary>
        /// Sets up only the settings and the XAML tree, with no callback, localization or list
        /// loading. GetLocalization uses it to obtain a window it can derive storage from.
        /// </summary>
        private BenchmarkWizzard()
        {
            ValConfig = new ConfigClass(); 
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Localization runs before the null check so that the error text can be localized.
        /// LadeKomp must follow the _callback assignment because it calls the callback at once. The
        /// DataContext assignments come last, after InitializeComponent has created the named
        /// controls.
        /// </summary>
        public BenchmarkWizzard(EVRENO.Contracts.EVRENO_getDelegate callback)
        {
            ValConfig = new ConfigClass();

            InitializeComponent();

            // With no storage yet, this window's texts become the shared storage. Otherwise the
            // stored translations are applied to this window.
            if (_storage == null)
            {
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
            }
            else
            {
                LocalizeMe.Localizer.Localize(_storage, this);
            }

            if (callback == null)
            {
                throw new NullReferenceException(_storage.GetLocalMessage("err1", "BenchmakWizzard::init> EVRENO_getDelegate cannot be null."));
            }
            _callback = callback;

            // Fills grund and cont from the host. Any exception thrown by the callback escapes the
            // constructor.
            LadeKomp();

            // The control-training stack stays hidden until ValSource_SelectionChanged sees index
            // 3. OptTrainBox stays hidden until training_Checked sees the primary training box
            // ticked.
            VTrainingStack.Visibility = Visibility.Collapsed;
            OptTrainBox.Visibility = Visibility.Collapsed;

            // Binding after LadeKomp is safe either way, because BindingList notifies the bound
            // lists of later changes.
            GrundlageList.ItemsSource = grund;
            KontrolleList.ItemsSource = cont;

            // Bindings declared on these controls resolve against ValConfig. Each of the primary
            // (k, tk, training) and control (vk, vtk, vtraining) groups gets the same object.
            k1Value.DataContext = ValConfig;
            k2Value.DataContext = ValConfig;
            tk1Value.DataContext = ValConfig;
            tk2Value.DataContext = ValConfig;
            training.DataContext = ValConfig;
            trainingType.DataContext = ValConfig;
            trainCount.DataContext = ValConfig;

            ValTyp.DataContext = ValConfig;
            ValSource.DataContext = ValConfig;
            
            vk1Value.DataContext = ValConfig;
            vk2Value.DataContext = ValConfig;
            vtk1Value.DataContext = ValConfig;
            vtk2Value.DataContext = ValConfig;
            vtraining.DataContext = ValConfig;
            vtrainingType.DataContext = ValConfig;
            vtrainCount.DataContext = ValConfig;
        }
        #endregion

        #region Result

        /// <summary>
        /// Null until Run succeeds. ValidateParams fills it with the correlation table, and the
        /// optimization path fills it with an EmptyResult placeholder.
        /// </summary>
        public EVRENO.Contracts.EVRENO_ResultData Result { get; private set; }
        #endregion

        #region Criteria and preparation

        /// <summary>
        /// Asks the host for the competency enumerator, calls it, and builds one twinned pair of
        /// entries per criterion. Both lists are cleared first, so calling it again replaces the
        /// entries instead of adding duplicates.
        /// </summary>
        private void LadeKomp()
        {
            var fenum = _callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptgetKomps) as EVRENO.Contracts.EVRENO_enumKompetenz;
            var krits = fenum();

            grund.Clear();
            cont.Clear();

            foreach (var krit in krits)
            {
                KompSelectionClass kk = new KompSelectionClass();
                KompSelectionClass kk2 = new KompSelectionClass();
                // The mutual references let the selected setter of one entry change its twin's
                // state, which keeps a competency from being chosen as both base and control.
                kk2.Twin = kk;
                kk.Twin = kk2;

                // Both entries report to the same handler, because a change to one can change its
                // twin in the other list and both views need refreshing.
                kk.ResetBindings += ResetBindingListen;
                kk2.ResetBindings += ResetBindingListen;

                kk.NameText = krit.Name;
                kk2.NameText = krit.Name;

                // With the default text, a criterion with 5 task IDs and ID 12 gives "  Aufgaben:5
                // @12". The twin reuses the same string.
                kk.DescText = "  " + _storage.GetLocalMessage("tasks","Aufgaben") + ":" +  krit.AufgabenIDs.Count().ToString() +
                    "     @" + krit.ID.ToString();
                kk2.DescText = kk.DescText;

                grund.Add(kk);
                cont.Add(kk2);
                
            }

            grund.ResetBindings();
            cont.ResetBindings();
        }

        /// <summary>
        /// Refreshes both lists, since a change to one entry's selected state may have moved its
        /// twin from false to null or back.
        /// </summary>
        private void ResetBindingListen(object sender, EventArgs e)
        {
            grund.ResetBindings();
            cont.ResetBindings();
        }
        #endregion


        #region TabControlHandlers

        /// <summary>
        /// Moves one tab back and stops at the first tab. TabControl_SelectionChanged then updates
        /// the buttons.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TabWizz.SelectedIndex > 0)
            {
                TabWizz.SelectedIndex--;
            }
        }

        /// <summary>
        /// TabControl_SelectionChanged disables and hides this button on the last tab, so clicks
        /// arrive only from earlier tabs.
        /// </summary>
        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TabWizz.SelectedIndex < TabWizz.Items.Count)
            {
                TabWizz.SelectedIndex++;
            }
        }

        /// <summary>
        /// Back is enabled from the second tab on, and Next up to the second-to-last tab. On the
        /// last tab Next is Hidden, keeping its layout slot, while Run shows. On other tabs Run is
        /// Collapsed.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BackBtn.IsEnabled = (TabWizz.SelectedIndex > 0);
            NextBtn.IsEnabled = (TabWizz.SelectedIndex < TabWizz.Items.Count - 1);

            if (TabWizz.SelectedIndex == TabWizz.Items.Count - 1)
            {
                NextBtn.Visibility = System.Windows.Visibility.Hidden;
                RunBtn.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                NextBtn.Visibility = System.Windows.Visibility.Visible;
                RunBtn.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Keeps the method combo in step with the ValOpt and Optimize checks. Index 1 ticks
        /// ValOpt, index 2 ticks Optimize, and index 0 or no selection leaves both unchanged. The
        /// Checked handlers below assign the index that already applies, so the two directions
        /// settle at once.
        /// </summary>
        private void Verfahren_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Verfahren.SelectedIndex <= 0)
            {
                return;
            }
            ValOpt.IsChecked = (Verfahren.SelectedIndex == 1);
            Optimize.IsChecked = (Verfahren.SelectedIndex == 2);
        }

        private void ValOpt_Checked(object sender, RoutedEventArgs e)
        {
            Verfahren.SelectedIndex = 1;
        }

        private void Optimize_Checked(object sender, RoutedEventArgs e)
        {
            Verfahren.SelectedIndex = 2;
        }

        #endregion

        #region ValidationData
        /// <summary>
        /// Turns raw test rows into an AnalyzerResult with one row per distinct participant, named
        /// by the Kennung the host returns for that ID, and one "points" column holding boxed
        /// doubles. Trials are combined per task when Aufgabenweise is true and per trial
        /// otherwise, using the chosen processing. Each participant also gets a maximum used as the
        /// divisor by Quote and ZStandard. Summe and MatchScore leave the raw sums.
        /// </summary>
        private EVRENO.Contracts.EVRENO_ResultData GenerateResultData(ConfigClass.ValidationSource source, ConfigClass.TrialProcessing processing, bool realMax, EVRENO.Contracts.TestDataSet[] Data, bool Aufgabenweise)
        {
            var getTeilnehmer = _callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptgetTeilnehmerById) as EVRENO.Contracts.EVRENO_getTeilnehmerById;

            // Participant IDs in order of first appearance. Row i of Data and totalMax[i] always
            // belong to dataTN[i]. The host lookup runs once per participant.
            int[] dataTN = Data.Select(x => x.Teilnehmer).Distinct().ToArray();
            string[] dataTNKennung = dataTN.Select(x => getTeilnehmer(x).Kennung).ToArray();

            // A task's maximum is the highest score anyone reached on it in any trial. For
            // example, rows on task 7 with 3, 5 and 4 points give 5.
            int[] aufgabenIDs = Data.Select(x => x.Aufgaben).Distinct().ToArray();
            double[] aufgabenMax = new double[aufgabenIDs.Count()];

            for(int i = 0; i < aufgabenMax.Count(); i++)
            {
                aufgabenMax[i] = Data.Where(x => x.Aufgaben == aufgabenIDs[i]).Select(x => x.Punkte).Max();
            }

            EVRENO.Contracts.AnalyzerResult ret = new EVRENO.Contracts.AnalyzerResult();
            ret.RowNames = dataTNKennung;
            ret.ColumNames = new string[] { _storage.GetLocalMessage("points", "Punkte") };
            ret.Data = new object[dataTN.Count(), 1];    // types double
            
            // Per-participant divisor, filled by either branch below and read only by the
            // normalization switch.
            double[] totalMax = new double[dataTN.Count()];

            foreach(int tid in dataTN)
            {
                double val = 0.0;
                // dataTN holds distinct values, so this index is unique for each participant.
                int mypos = Array.IndexOf(dataTN, tid);
                double myTotal = 0d;

                // Per-task mode aggregates the participant's trials on each task and sums over the
                // tasks. For example, trials on task A scoring 3 and 5 add 5 for mfBester, 3 for
                // mfSchlechter, 4 for mfMittel and sqrt((9+25)/2) ≈ 4.12 for mfQuadrMittel. A task
                // the participant never tried adds 0 and contributes nothing to myTotal.
                if (Aufgabenweise)
                {
                    foreach (int aid in aufgabenIDs)
                    {
                        double[] myDat = Data.Where(x => x.Teilnehmer == tid && x.Aufgaben == aid).Select(x => x.Punkte).ToArray();
                        if (myDat.Count() == 0)
                        {
                            // no data found
                            val += 0.0;
                        }
                        else
                        {
                            // take according to method!
                            int loc = Array.IndexOf(aufgabenIDs, aid);
                            myTotal += aufgabenMax[loc];

                            switch (processing)
                            {
                                case ConfigClass.TrialProcessing.mfBester:
                                    val += myDat.Max();
                                    break;
                                case ConfigClass.TrialProcessing.mfSchlechter:
                                    val += myDat.Min();
                                    break;
                                case ConfigClass.TrialProcessing.mfMittel:
                                    val += myDat.Average();
                                    break;
                                case ConfigClass.TrialProcessing.mfQuadrMittel:
                                    double fq = myDat.Average(d => d * d);
                                    val += Math.Sqrt(fq);
                                    break;
                            }
                        }
                    }

                    ret.Data[mypos, 0] = val;

                    // With realMax the divisor covers only the tasks the participant tried, and
                    // otherwise every task. For example, with maxima A=5 and B=10 and only A
                    // tried, the divisor is 5 with realMax and 15 without.
                    if (realMax)
                    {
                        totalMax[mypos] = myTotal;
                    }
                    else
                    {
                        totalMax[mypos] = aufgabenMax.Sum();
                    }
                }
                else
                {
                    // Trial-Weise
                    byte[] durchgaenge = Data.Where(x => x.Teilnehmer == tid).Select(x => x.Versuch).Distinct().ToArray();
                    // One slot per distinct trial number. punkte[i] sums the participant's points
                    // in that trial. maxima[i] sums the task maxima of the distinct tasks seen in
                    // that trial. For example, trial 1 with A=3 and B=8 gives punkte 11 and maxima
                    // 5+10=15.
                    double[] punkte = new double[durchgaenge.Count()];
                    double[] maxima = new double[durchgaenge.Count()];

                    for (int i = 0; i < punkte.Count(); i++)
                    {
                        //totals for punkte and maxima:
                        punkte[i] = Data.Where(x => x.Teilnehmer == tid && x.Versuch == durchgaenge[i]).Select(x => x.Punkte).Sum();
                        maxima[i] = Data.Where(x => x.Teilnehmer == tid && x.Versuch == durchgaenge[i]).Select(x => x.Aufgaben)
                                .Distinct().Select(x => aufgabenMax[Array.IndexOf(aufgabenIDs, x)]).Sum();
                    }

                    if(punkte.Count() == 0)
                    {
                        // no trial with person found
                        val = 0.0;
                        totalMax[mypos] = maxima.Min();
                    }
                    else
                    {
                        // Combines the trial totals the same way as the per-task branch combines
                        // one task's trials. The quadratic mean is the square root of the mean of
                        // the squared totals.
                        switch (processing)
                        {
                            case ConfigClass.TrialProcessing.mfBester:
                                val = punkte.Max();
                                break;
                            case ConfigClass.TrialProcessing.mfMittel:
                                val = punkte.Average();
                                break;
                            case ConfigClass.TrialProcessing.mfSchlechter:
                                val = punkte.Min();
                                break;
                            case ConfigClass.TrialProcessing.mfQuadrMittel:
                                val = punkte.Average(x => x * x);
                                val = Math.Sqrt(val);
                                break;
                        }

                        // For the mean and the quadratic mean the divisor is the same mean of the
                        // per-trial maxima. For best and worst it is the maximum of the first
                        // trial whose total equals the chosen value. For example, punkte {11, 7}
                        // with maxima {15, 10} under mfSchlechter gives val 7, index 1 and divisor
                        // 10.
                        if (realMax)
                        {
                            if (processing == ConfigClass.TrialProcessing.mfMittel) totalMax[mypos] = maxima.Average();
                            else if (processing == ConfigClass.TrialProcessing.mfQuadrMittel) totalMax[mypos] = Math.Sqrt(maxima.Average(x => x * x));
                            else totalMax[mypos] = maxima[Array.IndexOf(punkte, val)];
                        }
                        else
                        {
                            totalMax[mypos] = aufgabenMax.Sum();
                        }
                    }
                    ret.Data[mypos, 0] = val;
                }
            }

            // Quote replaces each value with value/totalMax. ZStandard turns those ratios into
            // z-scores. Summe, and MatchScore, which has no case here, keep the raw aggregate. A
            // divisor of 0 yields NaN or Infinity through double division rather than an
            // exception.
            switch (source)
            {
                case ConfigClass.ValidationSource.Quote:
                    for (int i = 0; i < dataTN.Count(); i++)
                    {
                        ret.Data[i, 0] = (double)ret.Data[i, 0] / totalMax[i];
                    }
                    break;
                case ConfigClass.ValidationSource.ZStandard:
                    double mean = 0.0;
                    double deviation = 0.0;
                    for(int i = 0; i < dataTN.Count();i++)
                    {
                        ret.Data[i, 0] = (double)ret.Data[i, 0] / totalMax[i];
                        mean += (double)ret.Data[i, 0];
                    }
                    mean /= dataTN.Count();

                    for(int i = 0; i < dataTN.Count(); i++)
                    {
                       deviation += Math.Pow((double)ret.Data[i, 0] - mean, 2.0);
                    }
                    // Population standard deviation, dividing by n. For example, ratios 0.5 and
                    // 1.0 give mean 0.75 and deviation 0.25, so the z-scores are -1 and 1. When
                    // all ratios are equal the deviation is 0 and every z-score becomes NaN (0/0).
                    deviation = Math.Sqrt(deviation / dataTN.Count());

                    for (int i = 0; i < dataTN.Count(); i++)
                    {
                        ret.Data[i, 0] = (((double)ret.Data[i, 0] - mean) / deviation);
                    }
                    break;
                case ConfigClass.ValidationSource.Summe:
                    break;
            }

            return ret;
        }
        #endregion
        /// <summary>
        /// Copies each optimizable range (K1, K2, TrainCount, TK1, TK2) from its From/To/Step boxes
        /// into ValConfig when its box is ticked, and sets it to null when unticked. double.Parse
        /// uses the current culture. A parse failure jumps to the catch, shows the message and
        /// returns false, leaving the ranges already assigned in place.
        /// </summary>
        private bool StoreParamTripple()
        {
            try
            {
                if (k1Opt.IsChecked.GetValueOrDefault())
                {
                    ValConfig.K1 = new ParameterTripple(k1Von.Text, k1Bis.Text, k1Step.Text);
                }
                else
                {
                    ValConfig.K1 = null;
                }

                if (k2Opt.IsChecked.GetValueOrDefault())
                {
                    ValConfig.K2 = new ParameterTripple(k2Von.Text, k2Bis.Text, k2Step.Text);
                }
                else
                {
                    ValConfig.K2 = null;
                }

                if (trainOpt.IsChecked.GetValueOrDefault())
                {
                    ValConfig.TrainCount = new ParameterTripple(trainVon.Text, trainBis.Text, trainStep.Text);
                }
                else
                {
                    ValConfig.TrainCount = null;
                }

                if (tk1Opt.IsChecked.GetValueOrDefault())
                {
                    ValConfig.TK1 = new ParameterTripple(tk1Von.Text, tk1Bis.Text, tk1Step.Text);
                }
                else
                {
                    ValConfig.TK1 = null;
                }

                if (tk2Opt.IsChecked.GetValueOrDefault())
                {
                    ValConfig.TK2 = new ParameterTripple(tk2Von.Text, tk2Bis.Text, tk2Step.Text);
                }
                else
                {
                    ValConfig.TK2 = null;
                }
                return true;
            }
            catch
            {
                MessageBox.Show(_storage.GetLocalMessage("err2"), _storage.GetLocalMessage("ConvertError"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Validation mode computes the result now and closes only when ValidateParams reports
        /// success. Optimization mode stores the ranges and closes with a placeholder result. If
        /// the ranges do not parse, the dialog stays open.
        /// </summary>
        private void RunBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ValOpt.IsChecked.GetValueOrDefault())
            {
                // validate parameters, if not successful do not close the dialog!
                if (ValidateParams())
                {
                    DialogResult = true;
                    Close();
                }
            }
            else
            {
                if (!StoreParamTripple())
                    return;
                // Placeholder for a result that the caller computes later from ValConfig.
                Result = new EVRENO.Contracts.EmptyResult(false, "Result will be invoked later.");

                DialogResult = true;
                Close();
            }
        }

        #region data interface
        /// <summary>
        /// Names of the base entries whose state is true, in list order. Entries that are false or
        /// locked to null by a selected twin are skipped.
        /// </summary>
        public string[] GrundKomp()
        {
            List<string> grundkomps = new List<string>();

            foreach (var krit in grund)
            {
                if (krit._selected.GetValueOrDefault())
                {
                    grundkomps.Add(krit.NameText);
                }
            }

            return grundkomps.ToArray();
        }

        /// <summary>
        /// Builds one titled result per selected control competency. MatchScore runs the control
        /// command string through "matchKomp" on the host. Every other source builds scores from
        /// the competency's raw test data. Per-task mode is read from the mfAugabenweise checkbox
        /// at call time. A reply that is not an EVRENO_ResultData becomes null, and setting its
        /// Title then throws.
        /// </summary>
        public EVRENO.Contracts.EVRENO_ResultData[] ValiData()
        {
            var fenum = _callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptgetKompByName) as EVRENO.Contracts.EVRENO_getKompetenzByName;
            var ret = _callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptExecuteCmd) as EVRENO.Contracts.EVRENO_ExecuteCommand;

            List<EVRENO.Contracts.EVRENO_ResultData> retList = new List<EVRENO.Contracts.EVRENO_ResultData>();

            // now take every single selected control competency and generate the needed data!

            foreach (var krit in cont)
            {
                if (krit._selected.GetValueOrDefault())
                {
                    // generate result data by control-type (matching or western-control[ELO-??, Glicko supported])
                    String cmd = ValConfig.generateMatchingControlString(krit.NameText);
                    
                    if(ValConfig.validationSource == ConfigClass.ValidationSource.MatchScore)
                    {
                        var comp = ret("matchKomp", cmd) as EVRENO.Contracts.EVRENO_ResultData;
                        comp.Title = krit.NameText;
                        retList.Add(comp);
                    }
                    else
                    {
                        EVRENO.Contracts.TestDataSet[] dataset = fenum(krit.NameText).gatherKompData();
                        EVRENO.Contracts.EVRENO_ResultData comp = GenerateResultData(ValConfig.validationSource, ValConfig.trialProcessing, ValConfig.RealMax, dataset, mfAugabenweise.IsChecked.GetValueOrDefault());
                        comp.Title = krit.NameText;
                        retList.Add(comp);
                    }
                   
                }
            }

            return retList.ToArray();
        }
        #endregion

        #region compute data

        /// <summary>
        /// Makes one DatenStore per selected base competency, always a host command built from the
        /// primary model settings. It makes one per selected control competency, either a command
        /// for MatchScore or a result computed directly. It then runs the pending commands,
        /// correlates every base/control pair and stores the table in Result.
        /// </summary>
        private bool ValidateParams()
        {
            var ret = (_callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptExecuteCmd) as EVRENO.Contracts.EVRENO_ExecuteCommand);

            List<DatenStore> dataGrund = new List<DatenStore>();

            // Get Data for all Grundfahigkeiten:
            foreach (var krit in grund)
            {
                if (krit._selected.GetValueOrDefault())
                {
                    // krit is grundlagetype!
                    // Generate match Command:
                    String cmd = ValConfig.generateMatchingString(krit.NameText);
                    DatenStore ntask = new DatenStore();
                    ntask.Name = krit.NameText;
                    ntask.typ = DatenStore.Typ.validation;
                    ntask.setTaskData(ret, cmd);
                    dataGrund.Add(ntask);
                }
            }

            var fenum = _callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptgetKompByName) as EVRENO.Contracts.EVRENO_getKompetenzByName;
            List<DatenStore> dataCont = new List<DatenStore>();
            // Get data for all Controlling competencies:
            foreach (var krit in cont)
            {
                if (krit._selected.GetValueOrDefault())
                {
                    String cmd = ValConfig.generateMatchingControlString(krit.NameText);
                    DatenStore ntask = new DatenStore();
                    ntask.Name = krit.NameText;
                    ntask.typ = DatenStore.Typ.control;

                    if (ValConfig.validationSource == ConfigClass.ValidationSource.MatchScore)
                    {
                        ntask.setTaskData(ret, cmd);
                    }
                    else
                    {
                        EVRENO.Contracts.TestDataSet[] dataset = fenum(krit.NameText).gatherKompData();
                        ntask.result = GenerateResultData(ValConfig.validationSource, ValConfig.trialProcessing, ValConfig.RealMax, dataset, mfAugabenweise.IsChecked.GetValueOrDefault());
                    }
                    dataCont.Add(ntask);
                }
            }

            // Get calculations:

            foreach (var ds in dataGrund)
            {
                // Base commands run only now, after both lists are built, so all host calls happen
                // together.
                ds.perform();
            }
            // we need the controlcompetencies twice for the correlation calculation: data has already been presearched this time!
            if (ValConfig.validationSource == ConfigClass.ValidationSource.MatchScore)
            {
                foreach (var ds in dataCont)
                {
                    ds.perform();
                }
            }

            Result = CalcCorrelation(dataGrund.ToArray(), dataCont.ToArray(), ValConfig.validationMode);

            return true;
        }

        /// <summary>
        /// Pearson's r: the sum of the products of deviations divided by the square root of the
        /// product of the summed squared deviations. For example, a={1,2,3} and b={2,4,6} give
        /// averages 2 and 4, sumA 2, sumB 8 and a product sum of 4, so r = 4/sqrt(16) = 1. A
        /// constant input makes the denominator 0 and the result NaN or Infinity. Callers here pass
        /// arrays of equal length.
        /// </summary>
        private double CalcPearsonR(double[] a, double[] b)
        {
            if (a.Count() == 0)
                return double.NaN;
            double avgA = a.Average();
            double avgB = b.Average();

            // A NaN in either array spreads into its average, so a single NaN value makes the
            // result NaN.
            if(double.IsNaN(avgA) || double.IsNaN(avgB))
            {
                return double.NaN;
            }

            // denominator:
            double sumA = a.Sum(x => (x - avgA) * (x - avgA));
            double sumB = b.Sum(x => (x - avgB) * (x - avgB));

            // counter:
            double counter = 0.0;
            // Uses only the first Math.Min(length) pairs. For arrays of equal length that is every
            // pair.
            for(int i = 0; i < Math.Min(a.Count(), b.Count()); i++)
            {
                counter += (a[i] - avgA) * (b[i] - avgB);
            }

            return counter / Math.Sqrt(sumA * sumB);
        }

        /// <summary>
        /// Replaces each value, in place, by its 0-based position among the distinct values after
        /// rounding to one decimal, in ascending order. Equal rounded values share a rank and ranks
        /// have no gaps. For example, {0.34, 0.31, 0.9} rounds to {0.3, 0.3, 0.9} and becomes {0,
        /// 0, 1}. The same Round call builds the keys and looks them up, so every lookup hits. b is
        /// indexed with a's length, so both arrays must be the same length.
        /// </summary>
        private void MakeRanks(ref double[] a, ref double[] b)
        {
            Dictionary<double, int> rankA = new Dictionary<double, int>();
            Dictionary<double, int> rankB = new Dictionary<double, int>();

            int cnt = 0;
            foreach(double d in a.Select(x => Math.Round(x, 1, MidpointRounding.AwayFromZero)).Distinct().OrderBy(x=>x))
            {
                rankA.Add(d, cnt++);
            }

            cnt = 0;
            foreach (double d in b.Select(x => Math.Round(x, 1, MidpointRounding.AwayFromZero)).Distinct().OrderBy(x => x))
            {
                rankB.Add(d, cnt++);
            }

            for (int i = 0; i < a.Count(); i++)
            {
                double val = a[i];
                a[i] = rankA[Math.Round(val, 1, MidpointRounding.AwayFromZero)];

                val = b[i];
                b[i] = rankB[Math.Round(val, 1, MidpointRounding.AwayFromZero)];
            }
        }


        /// <summary>
        /// Quadrant correlation: each pair adds +1 when both values lie on the same side of their
        /// medians, -1 on opposite sides and 0 when either equals its median. The sum is divided by
        /// the number of pairs without NaN. For example, a={1,2,3} and b={3,1,2} both have median
        /// 2, and the signs -1, 0 and 0 give -1/3. The result lies between -1 and 1.
        /// </summary>
        private double MakeQCR(double[] a, double[] b)
        {
            if (a.Count() == 0)
                return double.NaN;
            //calc medians:
            double[] t = a.OrderBy(x => x).ToArray();
            double ma = 0.0;

            // An even count averages the two middle values. For example, {1,2,3,4} gives (2+3)/2 =
            // 2.5. An odd count takes the middle value.
            if (t.Count() % 2 == 0)
            {
                ma = (t[t.Count() / 2 - 1] + t[t.Count() / 2]) / 2.0;
            }
            else
            {
                ma = t[t.Count() / 2];
            }

            t = b.OrderBy(x => x).ToArray();

            double mb = 0.0;

            if (t.Count() % 2 == 0)
            {
                mb = (t[t.Count() / 2 - 1] + t[t.Count() / 2]) / 2.0;
            }
            else
            {
                mb = t[t.Count() / 2];
            }

            if(double.IsNaN(ma) || double.IsNaN(mb))
            {
                return double.NaN;
            }

            double ret = 0.0;
            // make the summary
            int notcountable = 0;
            for (int i = 0; i < a.Count(); i++)
           {
               if(double.IsNaN(a[i]) || double.IsNaN(b[i]))
               {
                   notcountable++;
               }
               else
               {
                    ret += (Math.Sign(a[i] - ma) * Math.Sign(b[i] - mb));
               }
           }

           // If every pair contains a NaN the divisor is 0, and 0.0/0 yields NaN.
           ret /= (a.Count() - notcountable);

            return ret;
        }

        /// <summary>
        /// Builds a 3-row table with rows Pearson r, Spearman rho and QCR. It has one column per
        /// base/control pair, named "base-&gt;control", base outer and control inner. Each result
        /// must be an AnalyzerResult. Its NextResult data is used when present and its own Data
        /// otherwise, and values are read from column 0 only.
        /// </summary>
        private EVRENO.Contracts.AnalyzerResult CalcCorrelation(DatenStore[] grund, DatenStore[] val, ConfigClass.ValidationMode mode)
        {
            EVRENO.Contracts.AnalyzerResult ret = new EVRENO.Contracts.AnalyzerResult();

            List<double> pearson = new List<double>();
            List<double> spearman = new List<double>();
            List<double> qcr = new List<double>();

            List<string> Colnames = new List<string>();

            for (int i = 0; i < grund.Count(); i++)
            {
                EVRENO.Contracts.AnalyzerResult bet1 = grund[i].result as EVRENO.Contracts.AnalyzerResult;

                for (int j = 0; j < val.Count(); j++)
                {
                    EVRENO.Contracts.AnalyzerResult bet2 = val[j].result as EVRENO.Contracts.AnalyzerResult;

                    Colnames.Add(grund[i].Name + "->" + val[j].Name);
                    object[,] b1 = bet1.NextResult == null ? bet1.Data : bet1.NextResult.Data;
                    object[,] b2 = bet2.NextResult == null ? bet2.Data : bet2.NextResult.Data;
                    
                    // The pair buffers are sized to the smaller row count and trimmed afterwards
                    // to the pairs actually matched.
                    int df = Math.Min(b1.GetLength(0), b2.GetLength(0));
                    double[] cv = new double[df];
                    double[] cb1 = new double[df];


                    int cnt = 0;
                    for (int k = 0; k < bet1.RowNames.Count(); k++)
                    {
                        // Pairs are matched by row name, not by position, and only where both
                        // cells hold a double. For example, base rows {A,B,C} and control rows
                        // {C,A} pair A with A and C with C, using b1 rows 0 and 2 and b2 rows 1
                        // and 0.
                        int pos = Array.IndexOf(bet2.RowNames, bet1.RowNames[k]);
                        if (pos != -1 && b1[k, 0] is double && b2[pos, 0] is double)
                        {
                            double vg = (double)b1[k, 0];
                            double vc = (double)b2[pos, 0];

                            cv[cnt] = vg;
                            cb1[cnt] = vc;
                            cnt++;
                        }
                    }
                    // nur die zugeordneten Paare gehen in die Korrelation ein
                    Array.Resize(ref cv, cnt);
                    Array.Resize(ref cb1, cnt);

                    // Pearson and QCR must read the raw values before MakeRanks overwrites cv and
                    // cb1 in place. Spearman is then Pearson applied to those ranks.
                    pearson.Add(CalcPearsonR(cv, cb1));
                    qcr.Add(MakeQCR(cv, cb1));

                    MakeRanks(ref cv, ref cb1);

                    spearman.Add(CalcPearsonR(cv, cb1));
                }
             }

            ret.ColumNames = Colnames.ToArray();
            ret.RowNames = new string[] { "Pearson r", "Spearman rho", "QCR" };

            ret.DataType = "correlation";

            // One column per pair. Every cell is a boxed double and may be NaN when a pair had no
            // usable rows.
            ret.Data = new object[3, pearson.Count];
            for (int i = 0; i < pearson.Count(); i++)
            {
                ret.Data[0, i] = pearson[i];
                ret.Data[1, i] = spearman[i];
                ret.Data[2, i] = qcr[i];
            }

           
            return ret;
        }
        #endregion

        /// <summary>
        /// The button's Tag names its target TextBox, and that box's Tag may hold a decimal step.
        /// Without one the step is new Decimal(1,0,0,false,1), which is 0.1. Text that does not
        /// parse counts as 0, so the box then shows the step itself. Parsing and formatting use the
        /// current culture. For example, "0,8" with step 0.1 becomes "0,9" under a comma-decimal
        /// culture. BeginChange and EndChange make the edit one undo unit, and focus returns to the
        /// button.
        /// </summary>
        private void UpBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var tb = btn.Tag as TextBox;

            if (tb == null)
            {
                return;
            }

            tb.Focus();
            tb.BeginChange();

            var val = tb.Tag as Decimal?;
            decimal dec;
            Decimal.TryParse(tb.Text, out dec);
            dec += val.HasValue ? val.Value : (new Decimal(1, 0, 0, false, 1));

            tb.Text = (dec).ToString();

            tb.EndChange();

            btn.Focus();
        }

        /// <summary>
        /// Mirror of UpBtn_Click that subtracts the step. No lower bound is applied, so 0 minus 0.1
        /// gives -0.1.
        /// </summary>
        private void DownBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var tb = btn.Tag as TextBox;

            if (tb == null)
            {
                return;
            }

            tb.Focus();
            tb.BeginChange();

            var val = tb.Tag as Decimal?;
            decimal dec;
            Decimal.TryParse(tb.Text, out dec);
            dec -= val.HasValue ? val.Value : (new Decimal(1, 0, 0, false, 1));

            tb.Text = (dec).ToString();

            tb.EndChange();

            btn.Focus();
        }

        #region SelectTypes
        /// <summary>
        /// Maps the primary model combo to ValConfig. Index -1 only hides the parameter panel.
        /// Index 0, and any index without a case, selects Elo with the panel hidden. Indices 1 to 7
        /// select the Modell members in declaration order from EloK on, show the panel, write
        /// default texts and step tags to the k1/k2 boxes, and set the backing fields directly. The
        /// train-count step is reset to 1 every time.
        /// </summary>
        private void BCVal_Model_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (deepSetting) return;

            ValConfigParam.Visibility = Visibility.Hidden;
            if (BCVal_Model.SelectedIndex == -1)
            {
                return;
            }
            trainCount.Tag = Decimal.One;
            ValConfig.modell = ConfigClass.Modell.Elo;
            if (BCVal_Model.SelectedIndex == 1)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "0,8";
                k1Value.Tag = new Decimal(1, 0, 0, false, 1);
                k2Value.Text = "1,1";
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._k1 = 0.8;
                ValConfig._k2 = 1.1;
                ValConfig.modell = ConfigClass.Modell.EloK;
            }
            else if (BCVal_Model.SelectedIndex == 2)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "1";
                k1Value.Tag = new Decimal(1, 0, 0, false, 1);
                k2Value.Text = "0,05";
                // new Decimal(1,0,0,false,2) is 0.01, so this parameter moves in hundredths, while
                // the others step by 0.1 or 1.
                k2Value.Tag = new Decimal(1, 0, 0, false, 2);
                ValConfig._k1 = 1.0;
                ValConfig._k2 = 0.05;
                ValConfig.modell = ConfigClass.Modell.EloUN;
            }
            else if (BCVal_Model.SelectedIndex == 3)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "245";
                k1Value.Tag = Decimal.One;
                k2Value.Text = "1";
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._k1 = 245.0;
                ValConfig._k2 = 1.0;
                ValConfig.modell = ConfigClass.Modell.GlickoV1;
            }
            else if (BCVal_Model.SelectedIndex == 4)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "300";
                ValConfig._k1 = 300.0;
                k1Value.Tag = Decimal.One;
                k2Value.Text = "0,5";
                ValConfig._k1 = 300.0;
                ValConfig._k2 = 0.5;
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig.modell = ConfigClass.Modell.WholeHistory;
            }
            else if (BCVal_Model.SelectedIndex == 5)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "25";
                ValConfig._k1 = 25.0;
                k1Value.Tag = Decimal.One;
                k2Value.Text = "4,2";
                ValConfig._k2 = 4.2;
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig.modell = ConfigClass.Modell.TrueSkill;
            }
            else if (BCVal_Model.SelectedIndex == 6)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "25";
                ValConfig._k1 = 25.0;
                k1Value.Tag = Decimal.One;
                k2Value.Text = "4,2";
                ValConfig._k2 = 4.2;
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig.modell = ConfigClass.Modell.TrueSkillTeam;
            }
            else if (BCVal_Model.SelectedIndex == 7)
            {
                ValConfigParam.Visibility = Visibility.Visible;
                k1Value.Text = "25";
                ValConfig._k1 = 25.0;
                k1Value.Tag = Decimal.One;
                k2Value.Text = "4,2";
                ValConfig._k2 = 4.2;
                k2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig.modell = ConfigClass.Modell.TrueSkill3Teams;
            }
        }

        /// <summary>
        /// Same mapping as BCVal_Model_SelectionChanged, applied to the control model fields
        /// (vmodell, _vk1, _vk2) and the v-prefixed boxes. It has no deepSetting guard.
        /// </summary>
        private void vBCVal_Model_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vValConfigParam.Visibility = Visibility.Hidden;

            if (vBCVal_Model.SelectedIndex == -1)
            {
                return;
            }
            vtrainCount.Tag = Decimal.One;
            ValConfig.vmodell = ConfigClass.Modell.Elo;
            if (vBCVal_Model.SelectedIndex == 1)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "0,8";
                vk1Value.Tag = new Decimal(1, 0, 0, false, 1);
                vk2Value.Text = "1,1";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 0.8;
                ValConfig._vk2 = 1.1;
                ValConfig.vmodell = ConfigClass.Modell.EloK;
            }
            else if (vBCVal_Model.SelectedIndex == 2)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "1";
                vk1Value.Tag = new Decimal(1, 0, 0, false, 1);
                vk2Value.Text = "0,05";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 2);
                ValConfig._vk1 = 1.0;
                ValConfig._vk2 = 0.05;
                ValConfig.vmodell = ConfigClass.Modell.EloUN;
            }
            else if (vBCVal_Model.SelectedIndex == 3)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "245";
                vk1Value.Tag = Decimal.One;
                vk2Value.Text = "1";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 245.0;
                ValConfig._vk2 = 1.0;
                ValConfig.vmodell = ConfigClass.Modell.GlickoV1;
            }
            else if (vBCVal_Model.SelectedIndex == 4)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "300";
                vk1Value.Tag = Decimal.One;
                vk2Value.Text = "0,5";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 300.0;
                ValConfig._vk2 = 0.5;
                ValConfig.vmodell = ConfigClass.Modell.WholeHistory;
            }
            else if (vBCVal_Model.SelectedIndex == 5)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "25";
                vk1Value.Tag = Decimal.One;
                vk2Value.Text = "4,2";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 25.0;
                ValConfig._vk2 = 4.2;
                ValConfig.vmodell = ConfigClass.Modell.TrueSkill;
            }
            else if (vBCVal_Model.SelectedIndex == 6)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "25";
                vk1Value.Tag = Decimal.One;
                vk2Value.Text = "4,2";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 25.0;
                ValConfig._vk2 = 4.2;
                ValConfig.vmodell = ConfigClass.Modell.TrueSkillTeam;
            }
            else if(vBCVal_Model.SelectedIndex == 7)
            {
                vValConfigParam.Visibility = Visibility.Visible;
                vk1Value.Text = "25";
                vk1Value.Tag = Decimal.One;
                vk2Value.Text = "4,2";
                vk2Value.Tag = new Decimal(1, 0, 0, false, 1);
                ValConfig._vk1 = 25.0;
                ValConfig._vk2 = 4.2;
                ValConfig.vmodell = ConfigClass.Modell.TrueSkill3Teams;
            }
        }

        /// <summary>
        /// Shared by the primary and control training boxes, and it reads the box state rather than
        /// the event, so the same handler serves ticking and unticking. Only the primary box also
        /// toggles OptTrainBox.
        /// </summary>
        private void training_Checked(object sender, RoutedEventArgs e)
        {
            var box = sender as CheckBox;

            if (box == training)
            {
                trainingType.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                ValConfigTrainParam.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                TrainCountPanel.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                OptTrainBox.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (box == vtraining)
            {
                vtrainingType.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                vValConfigTrainParam.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                vTrainCountPanel.Visibility = box.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Index 3 swaps the trial-processing options (mfBox) for the control-training stack. Every
        /// other index shows the options and hides the stack.
        /// </summary>
        private void ValSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VTrainingStack.Visibility = (ValSource.SelectedIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
            mfBox.Visibility = (ValSource.SelectedIndex != 3) ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// One handler for the four processing radio buttons. The sender decides which
        /// TrialProcessing value ValConfig gets, and any other sender leaves it unchanged.
        /// </summary>
        private void mfBester_Checked(object sender, RoutedEventArgs e)
        {
            if(sender == mfBester)
            {
                ValConfig.trialProcessing = ConfigClass.TrialProcessing.mfBester;
            }
            else if(sender == mfMittel)
            {
                ValConfig.trialProcessing = ConfigClass.TrialProcessing.mfMittel;
            }
            else if(sender == mfSchlechter)
            {
                ValConfig.trialProcessing = ConfigClass.TrialProcessing.mfSchlechter;
            }
            else if(sender ==  mfQuadratMittel)
            {
                ValConfig.trialProcessing = ConfigClass.TrialProcessing.mfQuadrMittel;
            }
        }

        /// <summary>
        /// Reads mfRealMax whatever the sender is, so the handler gives the right value when
        /// attached to either of the two max options.
        /// </summary>
        private void mfTheoMax_Checked(object sender, RoutedEventArgs e)
        {
            ValConfig.RealMax = mfRealMax.IsChecked.GetValueOrDefault();
        }
        #endregion

        #region profile-load/save
        /// <summary>
        /// Shows a file dialog and loads the chosen profile into the controls. Any exception from
        /// LoadProfile, including a bad signature or version, is shown in a message box and leaves
        /// the controls as far as loading got.
        /// </summary>
        private void LadeConf_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog open = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "LMSA Kit - Benchmark Profile (*.lmbp)|*.lmbp|Alle Dateien (*.*)|*.*",
                Title = "LMSA Kit - Benachmark Profile laden..."
            })
            {
                if (open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        LoadProfile(open.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, _storage.GetLocalMessage("ConvertError"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current control values to the chosen file. Exceptions from SaveProfile
        /// propagate to the caller.
        /// </summary>
        private void SaveConf_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog open = new System.Windows.Forms.SaveFileDialog()
            {
                Filter = "LMSA Kit - Benchmark Profile (*.lmbp)|*.lmbp|Alle Dateien (*.*)|*.*",
                Title = "LMSA Kit - Benachmark Profile speichern..."
            })
            {
                if (open.ShowDialog( ) == System.Windows.Forms.DialogResult.OK)
                {
                    SaveProfile(open.FileName);
                }
            }
        }

        /// <summary>
        /// Opens the file read-only. The nested using blocks close the reader and the stream even
        /// when LoadProfile throws.
        /// </summary>
        public void LoadProfile(string fileName)
        {
            using (var f = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (var b = new System.IO.BinaryReader(f))
                {
                    LoadProfile(b);
                }
            }
        }

        /// <summary>
        /// Both constants are written as raw characters without a length prefix and read back with
        /// ReadChars of the same length. They must stay equal to the copies in ConfigClass, which
        /// reads the same files.
        /// </summary>
        private const string lmbp_Sig = "LMSA\\bp";
        private const string lmbp_Ver = "02";
        /// <summary>
        /// Reads the signature, then the two version characters. Version 1 and version 2 go to
        /// their readers, and any other number throws. If the version characters are not an
        /// integer, the method returns without reading further and the controls keep their values.
        /// </summary>
        public void LoadProfile(System.IO.BinaryReader br)
        {
            string sig = new string(br.ReadChars(lmbp_Sig.Count()));

            if (sig != lmbp_Sig)
            {
                throw new System.IO.InvalidDataException("Es handelt sich um keine gültige Profile-Datei. Wurde die Datei vielleicht beschädigt?");
            }


            char[] buffer = br.ReadChars(lmbp_Ver.Count());
            int ver = -1;
            if (int.TryParse(new string(buffer), out ver))
            {
                if (ver == 1)
                {
                    LoadProfile01(br);
                }
                else if(ver == 2)
                {
                    LoadProfile02(br);
                }
                else
                {
                    throw new InvalidProgramException("Die Dateiversion V:" + ver.ToString() + " wird nicht unterstützt.");
                }
            }
        }

        /// <summary>
        /// Version 1 layout: the same field order as version 2 but without the trainingType and
        /// vtrainingType strings. Each Read call must match the writer's order exactly, because the
        /// stream carries no field names.
        /// </summary>
        private void LoadProfile01(System.IO.BinaryReader br)
        {
            this.BCVal_Model.Text = br.ReadString();
            training.IsChecked = br.ReadBoolean();
            k1Value.Text = br.ReadString();
            k2Value.Text = br.ReadString();
            trainCount.Text = br.ReadString();
            tk1Value.Text = br.ReadString();
            tk2Value.Text = br.ReadString();
            ValSource.Text = br.ReadString();
            ValTyp.Text = br.ReadString();
            mfBester.IsChecked = br.ReadBoolean();
            mfMittel.IsChecked = br.ReadBoolean();
            mfQuadratMittel.IsChecked = br.ReadBoolean();
            mfSchlechter.IsChecked = br.ReadBoolean();
            mfAugabenweise.IsChecked = br.ReadBoolean();
            mfDurchgangsweise.IsChecked = br.ReadBoolean();
            mfRealMax.IsChecked = br.ReadBoolean();
            mfTheoMax.IsChecked = br.ReadBoolean();

            this.vBCVal_Model.Text = br.ReadString();
            vtraining.IsChecked = br.ReadBoolean();
            vk1Value.Text = br.ReadString();
            vk2Value.Text = br.ReadString();
            vtrainCount.Text = br.ReadString();
            vtk1Value.Text = br.ReadString();
            vtk2Value.Text = br.ReadString();

            k1Opt.IsChecked = br.ReadBoolean();
            k1Von.Text = br.ReadString();
            k1Bis.Text = br.ReadString();
            k1Step.Text = br.ReadString();
            k2Opt.IsChecked = br.ReadBoolean();
            k2Von.Text = br.ReadString();
            k2Bis.Text = br.ReadString();
            k2Step.Text = br.ReadString();
            trainOpt.IsChecked = br.ReadBoolean();
            trainVon.Text = br.ReadString();
            trainBis.Text = br.ReadString();
            trainStep.Text = br.ReadString();
            tk1Opt.IsChecked = br.ReadBoolean();
            tk1Von.Text = br.ReadString();
            tk1Bis.Text = br.ReadString();
            tk1Step.Text = br.ReadString();
            tk2Opt.IsChecked = br.ReadBoolean();
            tk2Von.Text = br.ReadString();
            tk2Bis.Text = br.ReadString();
            tk2Step.Text = br.ReadString();
        }

        /// <summary>
        /// Reads the exact sequence SaveProfile writes. Adding, removing or reordering a field must
        /// be done in SaveProfile, here and in ConfigClass.LoadProfile02 alike.
        /// </summary>
        private void LoadProfile02(System.IO.BinaryReader br)
        {
            this.BCVal_Model.Text = br.ReadString();
            training.IsChecked = br.ReadBoolean();
            trainingType.Text = br.ReadString();
            k1Value.Text = br.ReadString();
            k2Value.Text = br.ReadString();
            trainCount.Text = br.ReadString();
            tk1Value.Text = br.ReadString();
            tk2Value.Text = br.ReadString();
            ValSource.Text = br.ReadString();
            ValTyp.Text = br.ReadString();
            mfBester.IsChecked = br.ReadBoolean();
            mfMittel.IsChecked = br.ReadBoolean();
            mfQuadratMittel.IsChecked = br.ReadBoolean();
            mfSchlechter.IsChecked = br.ReadBoolean();
            mfAugabenweise.IsChecked = br.ReadBoolean();
            mfDurchgangsweise.IsChecked = br.ReadBoolean();
            mfRealMax.IsChecked = br.ReadBoolean();
            mfTheoMax.IsChecked = br.ReadBoolean();

            this.vBCVal_Model.Text = br.ReadString();
            vtraining.IsChecked = br.ReadBoolean();
            vtrainingType.Text = br.ReadString();
            vk1Value.Text = br.ReadString();
            vk2Value.Text = br.ReadString();
            vtrainCount.Text = br.ReadString();
            vtk1Value.Text = br.ReadString();
            vtk2Value.Text = br.ReadString();

            k1Opt.IsChecked = br.ReadBoolean();
            k1Von.Text = br.ReadString();
            k1Bis.Text = br.ReadString();
            k1Step.Text = br.ReadString();
            k2Opt.IsChecked = br.ReadBoolean();
            k2Von.Text = br.ReadString();
            k2Bis.Text = br.ReadString();
            k2Step.Text = br.ReadString();
            trainOpt.IsChecked = br.ReadBoolean();
            trainVon.Text = br.ReadString();
            trainBis.Text = br.ReadString();
            trainStep.Text = br.ReadString();
            tk1Opt.IsChecked = br.ReadBoolean();
            tk1Von.Text = br.ReadString();
            tk1Bis.Text = br.ReadString();
            tk1Step.Text = br.ReadString();
            tk2Opt.IsChecked = br.ReadBoolean();
            tk2Von.Text = br.ReadString();
            tk2Bis.Text = br.ReadString();
            tk2Step.Text = br.ReadString();
        }

        public void SaveProfile(string fileName)
        {
            // FileMode.Create truncates an existing file, so a failed write leaves a partial
            // profile.
            using (var f = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (var b = new System.IO.BinaryWriter(f))
                {
                    SaveProfile(b);
                }
            }
        }

        /// <summary>
        /// Writes the signature and version "02", then each field in order. Strings are
        /// length-prefixed and booleans take one byte each. Only the two model combo texts are
        /// replaced by "" when null. BinaryWriter.Write throws ArgumentNullException for any other
        /// null string.
        /// </summary>
        private void SaveProfile(System.IO.BinaryWriter bw)
        {
            bw.Write(lmbp_Sig.ToCharArray());    // signature!
            bw.Write(lmbp_Ver.ToCharArray());     // version

            bw.Write(BCVal_Model.Text != null ? BCVal_Model.Text : "");    // Training Model
            bw.Write(training.IsChecked.GetValueOrDefault());
            bw.Write(trainingType.Text);
            bw.Write(k1Value.Text);
            bw.Write(k2Value.Text);
            bw.Write(trainCount.Text);
            bw.Write(tk1Value.Text);
            bw.Write(tk2Value.Text);
            bw.Write(ValSource.Text);
            bw.Write(ValTyp.Text);
            bw.Write(mfBester.IsChecked.GetValueOrDefault());
            bw.Write(mfMittel.IsChecked.GetValueOrDefault());
            bw.Write(mfQuadratMittel.IsChecked.GetValueOrDefault());
            bw.Write(mfSchlechter.IsChecked.GetValueOrDefault());
            bw.Write(mfAugabenweise.IsChecked.GetValueOrDefault());
            bw.Write(mfDurchgangsweise.IsChecked.GetValueOrDefault());
            bw.Write(mfRealMax.IsChecked.GetValueOrDefault());
            bw.Write(mfTheoMax.IsChecked.GetValueOrDefault());
            bw.Write(vBCVal_Model.Text != null ? vBCVal_Model.Text : "");
            bw.Write(vtraining.IsChecked.GetValueOrDefault());
            bw.Write(vtrainingType.Text);
            bw.Write(vk1Value.Text);
            bw.Write(vk2Value.Text);
            bw.Write(vtrainCount.Text);
            bw.Write(vtk1Value.Text);
            bw.Write(vtk2Value.Text);

            bw.Write(k1Opt.IsChecked.GetValueOrDefault());
            bw.Write(k1Von.Text);
            bw.Write(k1Bis.Text);
            bw.Write(k1Step.Text);
            bw.Write(k2Opt.IsChecked.GetValueOrDefault());
            bw.Write(k2Von.Text);
            bw.Write(k2Bis.Text);
            bw.Write(k2Step.Text);
            bw.Write(trainOpt.IsChecked.GetValueOrDefault());
            bw.Write(trainVon.Text);
            bw.Write(trainBis.Text);
            bw.Write(trainStep.Text);
            bw.Write(tk1Opt.IsChecked.GetValueOrDefault());
            bw.Write(tk1Von.Text);
            bw.Write(tk1Bis.Text);
            bw.Write(tk1Step.Text);
            bw.Write(tk2Opt.IsChecked.GetValueOrDefault());
            bw.Write(tk2Von.Text);
            bw.Write(tk2Bis.Text);
            bw.Write(tk2Step.Text);
        }
        #endregion

        #region embedded classes

       /// <summary>
       /// Tri-state selection for one list entry: false is free, true is selected, and null is
       /// locked because the twin is selected. Writes to a locked entry are ignored. Ticking an
       /// entry locks its twin to null, and unticking it frees the twin back to false. For example,
       /// ticking A in the base list gives base A true and control A null, and unticking gives both
       /// false.
       /// </summary>
       class KompSelectionClass
        {
            public bool? _selected;
            /// <summary>
            /// Raised after each boolean write so that the window can refresh both lists and show
            /// the twin's new state.
            /// </summary>
            public EventHandler ResetBindings;
            public KompSelectionClass Twin;

            public KompSelectionClass()
            {
                _selected = false;
            }

            public String NameText { get; set; }
            public String DescText { get; set; }

            /// <summary>
            /// The getter returns a boxed bool or null. A non-boolean value, such as null, sets
            /// this entry to null without touching the twin or raising ResetBindings.
            /// </summary>
            public object selected
            {
                get { return _selected.HasValue ? (object)(_selected.Value) : null; }
                set
                {
                    if (!_selected.HasValue)
                        return;
                    if (value is Boolean)
                    {
                        _selected = (Boolean)value;
                        if (_selected == (Boolean)false && !Twin._selected.HasValue)
                        {
                            Twin._selected = false;
                        }
                        else if (_selected == (Boolean)true && Twin._selected.HasValue)
                        {
                            Twin._selected = null;
                        }

                        if (ResetBindings != null)
                        {
                            ResetBindings(this, new EventArgs());
                        }
                    }
                    else
                    {
                        _selected = null;
                    }

                }
            }


        }

        /// <summary>
        /// A numeric range (start, end, step) for one optimizable parameter. The string constructor
        /// uses double.Parse with the current culture. It throws FormatException on bad text and
        /// ArgumentNullException on null, which is what StoreParamTripple catches.
        /// </summary>
        public struct ParameterTripple
        {
            public double Start;
            public double End;
            public double Step;

            /// <summary>
            /// Writes a 4-byte tag followed by three doubles, 28 bytes in all.
            /// </summary>
            public void Write(System.IO.BinaryWriter bw)
            {
                bw.Write(VER_MAJ);
                bw.Write(Start);
                bw.Write(End);
                bw.Write(Step);
            }

            /// <summary>
            /// 1*65536 + 1*256 + 1 = 65793. Read accepts only this tag.
            /// </summary>
            const Int32 VER_MAJ = 1 * 256 * 256 + 1 * 256 + 1;
            /// <summary>
            /// Returns null when the tag differs. In that case only the 4 tag bytes have been
            /// consumed, and the three doubles stay unread.
            /// </summary>
            public static ParameterTripple? Read(System.IO.BinaryReader br)
            {
                Int32 type = br.ReadInt32();
                if (type == VER_MAJ)
                {
                    double s = br.ReadDouble();
                    double e = br.ReadDouble();
                    double step = br.ReadDouble();

                    return new ParameterTripple(s, e, step);
                }
                else
                {
                    return null;
                }
            }

            public ParameterTripple(double start, double end, double step)
            {
                Start = start;
                End = end;
                Step = step;
            }

            public ParameterTripple(string start, string end, string step)
            {
                Start = double.Parse(start);
                End = double.Parse(end);
                Step = double.Parse(step);
            }
        }

        #region ValConfig
        /// <summary>
        /// Holds the primary model settings (modell, k1, k2, training), the control model settings
        /// (v-prefixed) and the trial and normalization options. Numeric fields are exposed as
        /// de-DE strings for binding to text boxes. It can load the window's profile files and
        /// builds the command strings sent to the host.
        /// </summary>
        public class ConfigClass
        {
            /// <summary>
            /// Declaration order matches the model combo indices 0 to 7 and the name table in
            /// ParseModellString.
            /// </summary>
            public enum Modell
            {
                Elo, EloK, EloUN, GlickoV1, WholeHistory, TrueSkill, TrueSkillTeam, TrueSkill3Teams
            }

            public enum TrainingModes
            {
                Tasks_Only, People_Only, All
            }

            public TrainingModes vtrainingMode;

            /// <summary>
            /// Selects how repeated trials are combined in GenerateResultData. The constructor
            /// defaults it to mfMittel.
            /// </summary>
            public enum TrialProcessing
            {
                mfMittel, mfSchlechter, mfBester, mfQuadrMittel
            }

            /// <summary>
            /// Summe keeps raw sums, Quote divides by the maximum, ZStandard z-scores those ratios,
            /// and MatchScore takes scores from a host "matchKomp" command instead of raw data.
            /// </summary>
            public enum ValidationSource
            {
                Summe, ZStandard, Quote, MatchScore
            }

            /// <summary>
            /// Flag values. A combination such as 3 has no single name, so _validationMode returns
            /// null for it.
            /// </summary>
            [Flags]
            public enum ValidationMode
            {
                PearsonCorrelation = 1, SpearmanRho = 2, quadrantcorrelation = 4
            }

            #region constrution

            
            /// <summary>
            /// Backing fields for the string properties below. The model combo handlers also write
            /// them directly, bypassing the parsing setters.
            /// </summary>
            public double _k1;
            public double _k2;
            public double _tk1;
            public double _tk2;
            public int _train;
            public double _vk1;
            public double _vk2;
            public double _vtk1;
            public double _vtk2;
            public int _vtrain;

            /// <summary>
            /// Optimization ranges. null means the parameter is not varied. They are set by
            /// StoreParamTripple or by loading a profile.
            /// </summary>
            public ParameterTripple? K1;
            public ParameterTripple? K2;
            public ParameterTripple? TrainCount;
            public ParameterTripple? TK1;
            public ParameterTripple? TK2;

            public ConfigClass()
            {
                _k1 = 1.0;
                _k2 = 0.0;
                _tk1 = 1.0;
                _tk2 = 0.0;
                _train = 1;

                trialProcessing = TrialProcessing.mfMittel;

                _vk1 =1.0;
                _vk2 = 0.0;
                _vtk1 = 1.0;
                _vtk2 = 0.0;
                _vtrain = 1;
            }
            #endregion
            #region load/store profile

            /// <summary>
            /// Must match the window's constants, since both read the same files.
            /// </summary>
            const string lmbp_Sig = "LMSA\\bp";
            const string lmbp_Ver = "02";
            
            /// <summary>
            /// Disposing the BinaryReader also closes the stream passed in, so the caller cannot
            /// use it afterwards.
            /// </summary>
            public void LoadProfile(System.IO.Stream f)
            {
                using (var b = new System.IO.BinaryReader(f))
                {
                    LoadProfile(b);
                }
            }

            /// <summary>
            /// Same signature and version dispatch as the window's reader, but it fills this
            /// object's fields instead of controls. Non-numeric version text again returns
            /// silently.
            /// </summary>
            public void LoadProfile(System.IO.BinaryReader br)
            {
                string sig = new string(br.ReadChars(lmbp_Sig.Count()));

                if (sig != lmbp_Sig)
                {
                    throw new System.IO.InvalidDataException("Es handelt sich um keine gültige Profile-Datei. Wurde die Datei vielleicht beschädigt?");
                }


                char[] buffer = br.ReadChars(lmbp_Ver.Count());
                int ver = -1;
                if (int.TryParse(new string(buffer), out ver))
                {
                    if(ver == 1)
                    {
                        LoadProfile01(br);
                    }
                    else if (ver == 2)
                    {
                        LoadProfile02(br);
                    }
                    else
                    {
                        throw new InvalidProgramException("Die Dateiversion V:" + ver.ToString() + " wird nicht unterstützt.");
                    }
                }
            }

            /// <summary>
            /// Maps a combo display text to a Modell by exact, case-sensitive match. For example,
            /// "ELO-K" gives EloK, while "elo-k" or any unknown text falls back to Elo.
            /// </summary>
            Modell ParseModellString(string s)
            {
                switch(Array.IndexOf( new string[] { "ELO", "ELO-K", "ELO-UN", "GlickoV1", "WholeHistory", "TrueSkill", "TrueSkillTeam", "TrueSkill3Teams" }, s))
                {
                    case 0: 
                        return Modell.Elo;
                    case 1:
                        return Modell.EloK;
                    case 2:
                        return Modell.EloUN;
                    case 3:
                        return Modell.GlickoV1;
                    case 4:
                        return Modell.WholeHistory;
                    case 5:
                        return Modell.TrueSkill;
                    case 6:
                        return Modell.TrueSkillTeam;
                    case 7:
                        return Modell.TrueSkill3Teams;
                    default:
                        return Modell.Elo;
                }
            }

            /// <summary>
            /// Reads the version 1 layout field for field in the window's order, converting texts
            /// through the parsing setters, which keep the old value when parsing fails.
            /// </summary>
            private void LoadProfile01(System.IO.BinaryReader br)
            {
                modell = ParseModellString(br.ReadString());

                training = br.ReadBoolean();

                k1 = br.ReadString();
                k2 = br.ReadString();
                train = br.ReadString();
                tk1 = br.ReadString();
                tk2 = br.ReadString();

                _validationSource = br.ReadString();
                _validationMode = br.ReadString();

                // The four processing flags are read in the order best, mean, quadratic, worst. A
                // later true overrides an earlier one, and if none is true the current value
                // stays.
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfBester;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfMittel;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfQuadrMittel;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfSchlechter;
                }
                Aufgabenweise = br.ReadBoolean();
                // The per-trial flag is consumed only to keep the stream position. Per-trial mode
                // is simply Aufgabenweise being false.
                br.ReadBoolean();

                RealMax = br.ReadBoolean();
                var RealMax_min = br.ReadBoolean();

                vmodell = ParseModellString(br.ReadString());

                vtraining = br.ReadBoolean();
                
                vk1 = br.ReadString();
                vk2 = br.ReadString();
                vtrain = br.ReadString();
                vtk1 = br.ReadString();
                vtk2 = br.ReadString();

                // An unticked range still has three strings in the file, so they are read and
                // dropped to stay aligned with the next field.
                if (br.ReadBoolean())
                {
                    K1 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    K1 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }

                if (br.ReadBoolean())
                {
                    K2 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    K2 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }
                
                if (br.ReadBoolean())
                {
                    TrainCount = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TrainCount = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }
                
                if (br.ReadBoolean())
                {
                    TK1 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TK1 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();

                }
                
                if (br.ReadBoolean())
                {
                    TK2 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TK2 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }
            }

            /// <summary>
            /// Version 2 adds _trainingMode after training and _vtrainingMode after vtraining.
            /// Everything else follows the version 1 order.
            /// </summary>
            private void LoadProfile02(System.IO.BinaryReader br)
            {
                modell = ParseModellString(br.ReadString());

                training = br.ReadBoolean();

                // Enum.TryParse accepts names and numeric strings. Unknown text leaves
                // trainingMode unchanged.
                _trainingMode = br.ReadString();
                k1 = br.ReadString();
                k2 = br.ReadString();
                train = br.ReadString();
                tk1 = br.ReadString();
                tk2 = br.ReadString();

                _validationSource = br.ReadString();
                _validationMode = br.ReadString();

                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfBester;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfMittel;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfQuadrMittel;
                }
                if (br.ReadBoolean())
                {
                    trialProcessing = TrialProcessing.mfSchlechter;
                }
                Aufgabenweise = br.ReadBoolean();
                br.ReadBoolean();

                RealMax = br.ReadBoolean();
                var RealMax_min = br.ReadBoolean();

                vmodell = ParseModellString(br.ReadString());

                vtraining = br.ReadBoolean();

                _vtrainingMode = br.ReadString();
                vk1 = br.ReadString();
                vk2 = br.ReadString();
                vtrain = br.ReadString();
                vtk1 = br.ReadString();
                vtk2 = br.ReadString();

                if (br.ReadBoolean())
                {
                    K1 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    K1 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }

                if (br.ReadBoolean())
                {
                    K2 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    K2 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }

                if (br.ReadBoolean())
                {
                    TrainCount = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TrainCount = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }

                if (br.ReadBoolean())
                {
                    TK1 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TK1 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();

                }

                if (br.ReadBoolean())
                {
                    TK2 = new ParameterTripple(br.ReadString(), br.ReadString(), br.ReadString());
                }
                else
                {
                    TK2 = null;
                    br.ReadString();
                    br.ReadString();
                    br.ReadString();
                }
            }
            #endregion

            #region Properties
            #region K1
            /// <summary>
            /// K1
            /// </summary>
            public String k1
            {
                // Formats and parses with de-DE, which uses a comma as decimal separator. The
                // setter allows only a decimal point, with no sign, whitespace or group
                // separators. "0,8" gives 0.8, while "0.8" and "-1" fail and keep the old value
                // without any error.
                get { return _k1.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {
                    double v;
                    if(double.TryParse(value, 
                        System.Globalization.NumberStyles.AllowDecimalPoint, 
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._k1 = v;
                    }
                }
            }
            #endregion

            #region K2
            /// <summary>
            /// KF 2
            /// </summary>
            public String k2
            {
                get { return _k2.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {

                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._k2 = v;
                    }
                }
            }
            #endregion

            #region TK1
            /// <summary>
            /// TraingsKF 1
            /// </summary>
            public String tk1
            {
                get { return _tk1.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {

                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._tk1 = v;
                    }
                }
            }
            #endregion

            #region TK2
            /// <summary>
            /// TrainingsKF 2
            /// </summary>
            public String tk2
            {
                get { return _tk2.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {

                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._tk2 = v;
                    }
                }
            }
            #endregion

            #region train
            /// <summary>
            /// Trainingsanzahl
            /// </summary>
            public String train
            {
                get { return _train.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {

                    int v;
                    // Unlike the other setters, this parses with the current culture and the
                    // default integer style, which allows a sign and surrounding whitespace.
                    if (int.TryParse(value, out v))
                    {
                        this._train = v;
                    }
                }
            }
            #endregion
            #region training
            /// <summary>
            /// Auschalten des Trainings
            /// </summary>
            public bool training { get; set; }
            #endregion

            #region modell
            /// <summary>
            /// Modellart
            /// </summary>
            public Modell modell { get; set; }
            #endregion

            #region trainingMode
            /// <summary>
            /// trainingModes
            /// </summary>
            public TrainingModes trainingMode { get; set; }

            public String _trainingMode {
                get
                {
                    return Enum.GetName(typeof(TrainingModes), trainingMode);
                }
                set
                {
                    TrainingModes tmp;
                    if(Enum.TryParse(value, out tmp))
                    {
                        this.trainingMode = tmp;
                    }
                }
            }

            public String[] AllTrainingModes { get { return Enum.GetNames(typeof(TrainingModes)); } }
            #endregion

            public ValidationMode validationMode { get; set; }

            /// <summary>
            /// Enum.TryParse also accepts comma lists for this flags enum. For example,
            /// "PearsonCorrelation, SpearmanRho" gives 3.
            /// </summary>
            public string _validationMode
            {
                get
                {
                    return Enum.GetName(typeof(ValidationMode), validationMode);
                }
                set
                {
                    ValidationMode tmp;
                    if (Enum.TryParse(value, out tmp))
                    {
                        this.validationMode = tmp;
                    }
                }
            }

            public String[] AllValidationModes { get { return Enum.GetNames(typeof(ValidationMode)); } }

            public ValidationSource validationSource { get; set; }

            public string _validationSource
            {
                get
                {
                    return Enum.GetName(typeof(ValidationSource), validationSource);
                }
                set
                {
                    ValidationSource tmp;
                    if(Enum.TryParse(value, out tmp))
                    {
                        this.validationSource = tmp;
                    }
                }
            }

            public string[] AllValidationSources { get { return Enum.GetNames(typeof(ValidationSource)); } }

            public TrialProcessing trialProcessing { get; set; }

            public bool RealMax { get; set; }

            public bool Aufgabenweise { get; set; }

            public Modell vmodell { get; set; }

            public bool vtraining { get; set; }

            public string vk1
            {
                get { return _vk1.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {
                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._vk1 = v;
                    }
                }
            }

            public string vk2
            {
                get { return _vk2.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {
                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._vk2 = v;
                    }
                }
            }

            public string vtk1
            {
                get { return _vtk1.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {
                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._vtk1 = v;
                    }
                }
            }


            public string vtk2
            {
                get { return _vtk2.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {
                    double v;
                    if (double.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._vtk2 = v;
                    }
                }
            }

            public String vtrain
            {
                get { return _vtrain.ToString(new System.Globalization.CultureInfo("de-DE")); }
                set
                {

                    int v;
                    // Integer parse with AllowDecimalPoint under de-DE. "3" and "3,0" give 3,
                    // while "3,5" has a nonzero fraction and fails, keeping the old value.
                    if (int.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, new System.Globalization.CultureInfo("de-DE"), out v))
                    {
                        this._vtrain = v;
                    }
                }
            }

            public string _vtrainingMode
            {
                get
                {
                    return Enum.GetName(typeof(TrainingModes), vtrainingMode);
                }
                set
                {
                    TrainingModes tmp;
                    if (Enum.TryParse(value, out tmp))
                    {
                        this.vtrainingMode = tmp;
                    }
                }
            }

            #endregion

            #region method
            /// <summary>
            /// Builds a command from the primary model and training mode, with the numeric values
            /// passed in and formatted in the current culture. With Elo, 0.8 and 1.1 and training
            /// off under a period-decimal culture it gives "name:A;typ:elo; k1:0.8; k2:1.1;". With
            /// training on, the key "train" appears twice, first with the mode and then with the
            /// count.
            /// </summary>
            public String generateMatchingString(String name, double vk1, double vk2, int vtc,  double  vtk1, double vtk2)
            {
                String ret = "";

                ret = "name:" + name + ";typ:";
                switch (this.modell)
                {
                    case Modell.Elo:
                        ret += "elo";
                        break;
                    case Modell.EloK:
                        ret += "eloK";
                        break;
                    case Modell.EloUN:
                        ret += "eloUN";
                        break;
                    case Modell.GlickoV1:
                        ret += "glickov1";
                        break;
                    case Modell.WholeHistory:
                        ret += "whole";
                        break;
                    case Modell.TrueSkill:
                        ret += "trueskill";
                        break;
                    case Modell.TrueSkillTeam:
                        ret += "trueskillteam";
                        break;
                    case Modell.TrueSkill3Teams:
                        ret += "trueskill3";
                        break;
                        
                }

                ret += "; k1:" + vk1.ToString() + "; k2:" + vk2.ToString();

                if (training)
                {
                    ret += ";train: ";
                    switch (trainingMode)
                    {
                        case TrainingModes.All:
                            ret += "all";
                            break;
                        case TrainingModes.People_Only:
                            ret += "people";
                            break;
                        case TrainingModes.Tasks_Only:
                            ret += "tasks";
                            break;
                    }

                    ret += ";train:" + vtc.ToString();
                    ret += ";traink1: " + vtk1.ToString() + "; traink2: " + vtk2.ToString() + ";";
                }
                else
                {
                    ret += ";";
                }


                return ret;
            }

            /// <summary>
            /// vali switches only the model name to vmodell. k1, k2 and the whole training part
            /// still come from the primary settings, formatted in de-DE through the string
            /// properties.
            /// </summary>
            public String generateMatchingString(String name, Boolean vali = false)
            {
                String ret = "";

                ret = "name:" + name + ";typ:";
                var fModell = modell;
                if (vali)
                {
                    fModell = vmodell;
                }
                switch (fModell)
                {
                    case Modell.Elo:
                        ret += "elo";
                        break;
                    case Modell.EloK:
                        ret += "eloK";
                        break;
                    case Modell.EloUN:
                        ret += "eloUN";
                        break;
                    case Modell.GlickoV1:
                        ret += "glickov1";
                        break;
                    case Modell.WholeHistory:
                        ret += "whole";
                        break;
                    case Modell.TrueSkill:
                        ret += "trueskill";
                        break;
                    case Modell.TrueSkillTeam:
                        ret += "trueskillteam";
                        break;
                    case Modell.TrueSkill3Teams:
                        ret += "trueskill3";
                        break;
                }

                ret += "; k1:" + this.k1 + "; k2:" + this.k2;

                if (training)
                {
                    ret += ";train: ";
                    switch (trainingMode)
                    {
                        case TrainingModes.All:
                            ret += "all";
                            break;
                        case TrainingModes.People_Only:
                            ret += "people";
                            break;
                        case TrainingModes.Tasks_Only:
                            ret += "tasks";
                            break;
                    }

                    ret += ";train:" + train;
                    ret += ";traink1: " + tk1 + "; traink2: " + tk2 + ";";
                }
                else
                {
                    ret += ";";
                }


                return ret;
            }


            /// <summary>
            /// Builds the control command entirely from the v-prefixed settings. For example, EloK
            /// with vk1 0.8, vk2 1.1 and control training off gives "name:B;typ:eloK; k1:0,8;
            /// k2:1,1;".
            /// </summary>
            public String generateMatchingControlString(string name)
            {
                String ret = "";

                ret = "name:" + name + ";typ:";
                switch (vmodell)
                {
                    case Modell.Elo:
                        ret += "elo";
                        break;
                    case Modell.EloK:
                        ret += "eloK";
                        break;
                    case Modell.EloUN:
                        ret += "eloUN";
                        break;
                    case Modell.GlickoV1:
                        ret += "glickov1";
                        break;
                    case Modell.WholeHistory:
                        ret += "whole";
                        break;
                    case Modell.TrueSkill:
                        ret += "trueskill";
                        break;
                    case Modell.TrueSkillTeam:
                        ret += "trueskillteam";
                        break;
                    case Modell.TrueSkill3Teams:
                        ret += "trueskill3";
                        break;
                }

                ret += "; k1:" + vk1 + "; k2:" + vk2;

                if (vtraining)
                {
                    ret += ";train: ";
                    switch (vtrainingMode)
                    {
                        case TrainingModes.All:
                            ret += "all";
                            break;
                        case TrainingModes.People_Only:
                            ret += "people";
                            break;
                        case TrainingModes.Tasks_Only:
                            ret += "tasks";
                            break;
                    }

                    ret += ";train:" + vtrain;
                    ret += ";traink1: " + vtk1 + "; traink2: " + vtk2 + ";";
                }
                else
                {
                    ret += ";";
                }


                return ret;
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// One pending or finished data task: a name, a kind, an optional host command and its
        /// result. For MatchScore control items and all base items, result stays null until perform
        /// runs. Other control items get result assigned directly and need no command.
        /// </summary>
        class DatenStore
        {
            public String Name;
            public enum Typ { validation = 0, optimation = 1, control = 2 }

            EVRENO.Contracts.EVRENO_ExecuteCommand _exec;
            string _cmd;
            public Typ typ;
            public EVRENO.Contracts.EVRENO_ResultData result;

            public void setTaskData(EVRENO.Contracts.EVRENO_ExecuteCommand exec, String cmd)
            {
                _cmd = cmd;
                _exec = exec;
            }

            /// <summary>
            /// Validation and control kinds run the stored command, and optimation does nothing.
            /// Calling perform before setTaskData invokes a null delegate and throws
            /// NullReferenceException.
            /// </summary>
            public void perform()
            {
                switch(typ)
                {
                    case Typ.validation:
                    case Typ.control:
                        val_perform();
                        break;
                    case Typ.optimation:
                        break;
                }
            }

            private void val_perform()
            {
                // A reply that is not an EVRENO_ResultData becomes null, and CalcCorrelation later
                // fails on it.
                result = _exec("matchKomp", _cmd) as EVRENO.Contracts.EVRENO_ResultData;
            }

        }
        #endregion
    }
}
