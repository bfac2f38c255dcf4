/*
 * Runs a parameter sweep inside a progress window. Every combination of the configured K1, K2,
 * train-count, TK1 and TK2 ranges is expanded, per component name, into a WorkClass item, and each
 * item sends a matchKomp command through the host callback and correlates the reply against every
 * validation dataset. Correlater keeps the validation data and the chosen method in static fields,
 * which the constructor sets before FillWorker starts. FillWorker builds the item list on a
 * background task and processes it with Parallel.ForEach, while a one-second timer refreshes
 * progress and copies the cancel request. It then ranks the items by average correlation and hands
 * the host a chain of per-component result tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EVRENO.Contracts;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Threading;

using System.Timers;

namespace Benchmarking.Dialogs
{
    public partial class OptiProgressDlg : Window
    {
        EVRENO_getDelegate _callback;
        BenchmarkWizzard.ConfigClass _cfg;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first timer tick always refreshes the count label.
        /// </summary>
        DateTime LastUIUpdate = new DateTime ();

        /// <summary>
        /// Holds one parameter combination for one component. cmd is the prebuilt command string,
        /// exec sends it, and correls receives one coefficient per validation dataset once DoWork
        /// succeeds.
        /// </summary>
        public class WorkClass
        {
            public string cmd;
            public double k1,k2;
            public int trainCount;
            public double tk1, tk2;

            public int LocalKompID;

            public EVRENO_ExecuteCommand exec;

            public volatile bool done = false;
            public double[] correls;
            public bool hasTrain;

            public Correlater cor;

            /// <summary>
            /// Set by DoWork. FillWorker drops items with errors before ranking.
            /// </summary>
            public bool hasError { get; private set; }

            /// <summary>
            /// Averages over all validation datasets, so a single NaN coefficient makes the average
            /// NaN. correls is null until a successful DoWork.
            /// </summary>
            public double AverageCorel 
            {
                get
                {
                    if (correls.Count() == 0)
                        return double.NaN;
                    return correls.Average();
                }
            }
            public double MaxCorel {
                get
                {
                    if (correls.Count() == 0)
                        return double.NaN;
                    return correls.Max();
                }
            }

            /// <summary>
            /// If the reply is null or is not EVRENO_ResultData, the item is marked failed and
            /// correls stays unset. Otherwise the reply is correlated against every validation
            /// dataset.
            /// </summary>
            public void DoWork()
            {
                var temp = exec("matchKomp", cmd) as EVRENO_ResultData;

                if (temp == null)
                {
                    hasError = true;
                    return;
                }

                correls = cor.CalcCorrelations(temp);
                hasError = false;
            }
        }

        /// <summary>
        /// Computes one coefficient per validation dataset. Valis and Mode are static, so every
        /// instance created by FillFiller shares the values set in the dialog constructor, and both
        /// setters ignore writes while locked is true.
        /// </summary>
        public class Correlater
        {
            private static volatile bool locked=false;
            private static EVRENO_ResultData[] _Valis;
            public static EVRENO_ResultData[] Valis
            {
                get
                {
                    return _Valis;
                }
                set
                {
                    if (locked)
                        return;
                    _Valis = value;
                }
            }

            private static BenchmarkWizzard.ConfigClass.ValidationMode _Mode;

            public static BenchmarkWizzard.ConfigClass.ValidationMode Mode
            {
                get
                {
                    return _Mode;
                }
                set { 
                    if(locked)
                        return;

                    _Mode = value;
                }
            }

           
            #region approaches

            /// <summary>
            /// Computes the sum of the products of deviations, divided by the square root of the
            /// product of the two sums of squared deviations. Example: a={1,2,3}, b={2,4,7} gives
            /// mid=5, A=2, B≈12.667, r≈5/5.033≈0.993. Constant input makes A or B zero and yields
            /// NaN. Empty input returns NaN.
            /// </summary>
            private double CalcPearsonR(double[] a, double[] b)
            {
                if (a.Count() == 0)
                    return double.NaN;
                var avgA = a.Average();
                var avgB = b.Average();

                var A = a.Sum(x => (x - avgA) * (x - avgA));
                var B = b.Sum(x => (x - avgB) * (x - avgB));

                double mid = 0;
                // Runs over the shorter array. CalcCorrelations always passes arrays of equal
                // length.
                for (int i = 0; i < Math.Min(a.Count(),b.Count()); i++)
                {
                    mid += (a[i] - avgA) * (b[i] - avgB);
                }

                return mid / Math.Sqrt(A * B);
            }

            /// <summary>
            /// Replaces values with dense ranks after rounding to one decimal, so equal rounded
            /// values share a rank. Example: {0.14, 0.26, 0.11} rounds to {0.1, 0.3, 0.1}, the
            /// distinct sorted values are {0.1, 0.3}, and the ranks become {0, 1, 0}.
            /// </summary>
            private void MakeRanks(ref double[] a, ref double[] b)
            {
                var bufferA = new Dictionary<double, int>();
                var bufferB = new Dictionary<double, int>();

                int i = 0;
                foreach (var item in a.Select(x => Math.Round(x,1,MidpointRounding.AwayFromZero)).Distinct().OrderBy(x => x))
                {
                    bufferA.Add(item, i++);
                }
                i = 0;
                foreach (var item in b.Select(x => Math.Round(x, 1, MidpointRounding.AwayFromZero)).Distinct().OrderBy(x => x))
                {
                    bufferB.Add(item, i++);
                }

                // Indexes b with the same j as a, so both arrays must have equal length. The
                // shared fill index in CalcCorrelations guarantees this.
                for (int j = 0; j < a.Count();j++ )
                {
                    var x = a[j];
                    a[j] = bufferA[Math.Round(x, 1, MidpointRounding.AwayFromZero)];
                    x = b[j];
                    b[j] = bufferB[Math.Round(x, 1, MidpointRounding.AwayFromZero)];
                }
            }

            /// <summary>
            /// Quadrant correlation: the mean of the products of the signs of each value's offset
            /// from its array's median, giving a result between -1 and 1. Example: a={1,2,3,4}
            /// (median 2.5) and b={10,20,40,30} (median 25) give signs that agree in all four
            /// pairs, so the result is 1.
            /// </summary>
            private double MakeQCR(double[] a, double[] b)
            {
                if (a.Count() == 0)
                    return double.NaN;
                var temp = a.OrderBy(x => x).ToArray();
                double A=0, B=0;

                // For an even count the median is the mean of the two middle values. For {1,2,3,4}
                // this is (2+3)/2 = 2.5.
                if (temp.Count() % 2 == 1)
                    A = temp[temp.Count() / 2];
                else
                    A = (temp[temp.Count() / 2 - 1] + temp[temp.Count() / 2]) / 2;

                temp = b.OrderBy(x => x).ToArray();
                if (temp.Count() % 2 == 1)
                    B = temp[temp.Count() / 2];
                else
                    B = (temp[temp.Count() / 2 - 1] + temp[temp.Count() / 2]) / 2;


                double mid=0;
                for (int i = 0; i < a.Count(); i++)
                {
                    // A value exactly equal to its median has sign 0, so that pair adds nothing to
                    // the sum but still counts in the divisor.
                    mid += Math.Sign(a[i] - A) * Math.Sign(b[i] - B);
                }

                mid /= a.Count();

                return mid;
            }
            #endregion

            /// <summary>
            /// Returns an array aligned with Valis. Each entry correlates column 0 of the reply
            /// with column 0 of one validation dataset, using only rows whose names appear in both.
            /// </summary>
            public double[] CalcCorrelations(EVRENO_ResultData ordinate)
            {
                var ret = new double[Valis.Count()];

                var ordi = ordinate as AnalyzerResult;
                // Reads the successor's data when the result has a NextResult, and the result's
                // own data otherwise. The same rule applies to each validation dataset.
                var temp1 = (ordi.NextResult == null) ? ordi.Data : ordi.NextResult.Data;

                // Each iteration writes only its own slot ret[x], so iterations share no output.
                Parallel.For(0, ret.Count(), (x) =>
                {
                    var other = Valis[x] as AnalyzerResult;
                    var temp2 = (other.NextResult == null) ? other.Data : other.NextResult.Data;

                    // Sized to the smaller row count, then trimmed below to the number of pairs
                    // actually collected.
                    var bufferWidth = Math.Min(temp1.GetLength(0), temp2.GetLength(0));

                    var buffer1 = new double[bufferWidth];
                    var buffer2 = new double[bufferWidth];
                    int index = 0;
                    for (int i = 0; i < ordi.RowNames.Count(); i++)
                    {
                        // Rows are paired by name, not by position. A row is skipped if its name
                        // is missing from the validation set, or if either cell is not a double or
                        // is NaN.
                        int a = Array.IndexOf(other.RowNames, ordi.RowNames[i]);
                        if (a == -1 || !(temp1[i, 0] is double) || !(temp2[a, 0] is double))
                            continue;

                        var aMax = (double)temp1[i, 0];
                        var bMax = (double)temp2[a, 0];

                        if (double.IsNaN(aMax) || double.IsNaN(bMax))
                        {
                            continue;
                        }

                        buffer1[index] = (double)temp1[i, 0];
                        buffer2[index] = (double)temp2[a, 0];
                        index++;
                    }

                    // nur die zugeordneten Paare gehen in die Korrelation ein
                    buffer1 = buffer1.Take(index).ToArray();
                    buffer2 = buffer2.Take(index).ToArray();

                    // The combined-flags case and any other mode leave ret[x] at its default of 0.
                    switch (Mode)
                    {
                        case BenchmarkWizzard.ConfigClass.ValidationMode.PearsonCorrelation:
                            ret[x] = CalcPearsonR(buffer1, buffer2);
                            break;
                        case BenchmarkWizzard.ConfigClass.ValidationMode.SpearmanRho:
                            // Spearman's rho is computed as Pearson's r on the dense ranks of both
                            // buffers.
                            MakeRanks(ref buffer1, ref buffer2);
                            ret[x] = CalcPearsonR(buffer1, buffer2);
                            break;
                        case BenchmarkWizzard.ConfigClass.ValidationMode.quadrantcorrelation:
                            ret[x] = MakeQCR(buffer1, buffer2);
                            break;
                        case BenchmarkWizzard.ConfigClass.ValidationMode.PearsonCorrelation | BenchmarkWizzard.ConfigClass.ValidationMode.SpearmanRho:
                            break;
                        default:
                            break;
                    }

                });

                return ret;
            }
        }

        /// <summary>
        /// Stores the configuration and callback, and publishes the validation data and mode to the
        /// static Correlater fields. It also creates the timer but does not start it; FillWorker
        /// starts it when processing begins.
        /// </summary>
        public OptiProgressDlg(EVRENO_getDelegate callback, BenchmarkWizzard.ConfigClass cfg,string[] KompNames, EVRENO_ResultData[] Valis)
        {
            _cfg = cfg;
            _callback = callback;
            kompNames = KompNames;
            InitializeComponent();

            // Hides the training labels when none of the training parameters vary. FillWorker
            // later checks these visibilities to decide whether to fill the labels.
            if (!_cfg.TK1.HasValue && !_cfg.TK2.HasValue && !_cfg.TrainCount.HasValue)
            {
                tk1Param.Visibility = System.Windows.Visibility.Hidden;
                tk2Param.Visibility = System.Windows.Visibility.Hidden;
                TrainCount.Visibility = System.Windows.Visibility.Hidden;
            }

            Correlater.Valis = Valis;
            Correlater.Mode = cfg.validationMode;

            _timing = new System.Timers.Timer(1000);
            // Elapsed fires on a thread-pool thread, which is why every control access in the
            // handler goes through Dispatcher.Invoke.
            _timing.Elapsed += UpdateUIInProgress;
            _timing.AutoReset = true;            
        }

        private void UpdateUIInProgress(object sender,ElapsedEventArgs e)
        {
            // Adding 0 atomically reads pCount. p is raised to at least 1 so that the
            // remaining-time estimate never divides by zero.
            var p = Interlocked.Add(ref pCount, 0);
            if (p == 0)
                p = 1;

            pBar.Dispatcher.Invoke(() =>
            {
                pBar.Value = p;
            });

            // TickCount is in milliseconds, and one millisecond equals 10,000 TimeSpan ticks. For
            // example, a=90000 becomes 00:01:30.
            long a = Environment.TickCount - StartTime;
            
            var vz = new TimeSpan(a * 1000 * 10);

            vZeit.Dispatcher.Invoke(() =>
            {
                vZeit.Content = vz.ToString(@"hh\:mm\:ss");
            });

            // Estimates remaining time as the average time per item multiplied by the items left.
            // Example: a=120000 ms, p=30, pMax=90 gives 4000×60 = 240000 ms, shown as 00:04:00.
            var b = Convert.ToInt64(((double)a) / (p) * (pMax-p));

            // The estimate is shown only after the first minute, when the average per item is more
            // stable.
            if (a > 60000)
            {
                var vvz = new TimeSpan(b * 1000 * 10);
                vvZeit.Dispatcher.Invoke(() =>
                {
                    vvZeit.Content = vvz.ToString(@"hh\:mm\:ss");
                });
            }

            // Limits the count label to roughly one update every two seconds.
            if ((DateTime.Now - LastUIUpdate) > new TimeSpan(0, 0, 2))
            {
                ProgLbl.Dispatcher.Invoke(() =>
                {
                    ProgLbl.Content = pCount.ToString() + "/" + pMax.ToString();
                });
                LastUIUpdate = e.SignalTime;
            }

            // Copies the button's cancel request into cancel, which the workers poll. A click
            // therefore takes effect at the next tick, plus up to 25 more completed items.
            cancel = _CancelThreads;
        }


        System.Timers.Timer _timing = null;
        int StartTime = 0;

        /// <summary>
        /// Filled by FillWorker. After processing, it is replaced by the items without errors.
        /// </summary>
        public List<WorkClass> work;
        string[] kompNames;

        /// <summary>
        /// _CancelThreads is set from the UI. cancel is the copy the parallel workers read. Both
        /// are volatile because several threads read them.
        /// </summary>
        private volatile bool _CancelThreads = false;

        private delegate void UpdateProgress(int p, ref bool canceld);

        /// <summary>
        /// pCount is incremented atomically by the workers. pMax is the total number of items, used
        /// for the estimate and the label.
        /// </summary>
        private int pCount = 0;
        private int pMax = 0;
        private volatile bool cancel = false;

        /// <summary>
        /// Enumerates parameter sets like an odometer: K1 changes fastest, then K2, train count,
        /// TK1 and TK2, and one item is created per component for each set. Example: K1 from 1 to 2
        /// in steps of 1, nothing else varied, and three components give 2×3 = 6 items. With no
        /// range set, a single pass produces one item per component.
        /// </summary>
        private static List<WorkClass> FillFiller(BenchmarkWizzard.ConfigClass cfg, string[] KompNames, EVRENO_ExecuteCommand exec)
        {
            List<WorkClass> ret = new List<WorkClass>();

            var varyK1 = cfg.K1.HasValue;
            var varyK2 = cfg.K2.HasValue;

            var varyTrain = cfg.TrainCount.HasValue;
            var varyTK1 = cfg.TK1.HasValue;
            var varyTK2 = cfg.TK2.HasValue;


            // A dimension without a range keeps its fixed value from cfg for every item.
            double index_k1 = (cfg.K1.HasValue ) ? cfg.K1.Value.Start : cfg._k1;
            double index_k2 = (cfg.K2.HasValue) ? cfg.K2.Value.Start : cfg._k2;
            int index_train = (cfg.TrainCount.HasValue) ? Convert.ToInt32(cfg.TrainCount.Value.Start) : cfg._train;

            double index_tk1 = (cfg.TK1.HasValue) ? cfg.TK1.Value.Start : cfg._tk1;
            double index_tk2 = (cfg.TK2.HasValue) ? cfg.TK2.Value.Start : cfg._tk2;

            bool loop = true;

            // Index of the dimension currently being advanced. Reaching 5 means every dimension
            // has wrapped past its end.
            byte status = 0;

            while (loop)
            {
                foreach (var kompName in KompNames)
                {
                    WorkClass buffer = new WorkClass();
                    
                    buffer.k1 = index_k1;
                    buffer.k2 = index_k2;

                    buffer.tk1 = index_tk1;
                    buffer.tk2 = index_tk2;

                    buffer.trainCount = index_train;

                    buffer.LocalKompID = Array.IndexOf(KompNames, kompName);
                    buffer.cor = new Correlater();
                    // Derived only from cfg, so every item gets the same value. GenSepResults
                    // relies on this when it picks the column layout.
                    buffer.hasTrain = varyTrain | varyTK1 | varyTK2;

                    buffer.cmd = cfg.generateMatchingString(kompName, index_k1, index_k2, index_train, index_tk1, index_tk2);
                    buffer.exec = exec;

                    ret.Add(buffer);
                }

                    // While K1 is still within range, status stays 0, so the next pass changes
                    // only K1. Past its end, K1 resets to Start and the carry moves on to K2.
                    if (status == 0)
                    {
                        if (varyK1)
                        {
                            index_k1 += cfg.K1.Value.Step;

                            if (index_k1 > cfg.K1.Value.End)
                            {
                                status++;
                                index_k1 = cfg.K1.Value.Start;
                            }
                        }
                        else
                            status++;
                    }

                    if (status==1)
                    {                        
                        // A successful K2 step sets status back to 0, so the next pass starts a
                        // fresh K1 run. K1 was already reset by the carry.
                        if (varyK2)
                        {
                            index_k2 += cfg.K2.Value.Step;
                            if (index_k2 > cfg.K2.Value.End)
                            {
                                status++;
                                index_k2 = cfg.K2.Value.Start;
                            }
                            else
                                status = 0;
                        }
                        else
                            status++;
                    }

                    if (status==2)
                    {
                        if(varyTrain)
                        {
                            index_train += Convert.ToInt32(cfg.TrainCount.Value.Step);
                            if (index_train > cfg.TrainCount.Value.End)
                            {
                                status++;
                                index_train = Convert.ToInt32(cfg.TrainCount.Value.Start);
                            }
                            else
                                status = 0;
                        }
                    else
                        status++;
                    }

                    if (status==3)
                    {
                        if(varyTK1)
                        {
                            index_tk1 += (cfg.TK1.Value.Step);
                            if (index_tk1 > cfg.TK1.Value.End)
                            {
                                status++;
                                index_tk1 = cfg.TK1.Value.Start;
                            }
                            else
                                status = 0;
                        }
                        else
                            status++;
                    }

                    if (status==4)
                    {
                        if(varyTK2)
                        {
                            index_tk2 += (cfg.TK2.Value.Step);
                            if (index_tk2 > cfg.TK2.Value.End)
                            {
                                status++;
                                index_tk2 = cfg.TK2.Value.Start;
                            }
                            else
                                status = 0;

                        }
                        else
                            status++;
                    }

                    // Ends the sweep only after the last dimension has wrapped. Every combination
                    // has been emitted by then, because items are created before the indices
                    // advance.
                    if (status == 5)
                        loop = false;
            }


            return ret;
        }
        /// <summary>
        /// Copies the cancel flag out and sets the bar directly, so it must run on the UI thread.
        /// </summary>
        private void updateProgress(int p, ref bool canceled)
        {
            canceled = _CancelThreads;

            pBar.Value = p;
        }

        public async void FillWorker()
        {
            pBar.IsIndeterminate = true;

            // One execute delegate is fetched from the host and shared by all items.
            var exec = _callback(EVRENO_CallbackTypes.ptExecuteCmd) as EVRENO.Contracts.EVRENO_ExecuteCommand;

            // Fill:

                work = await Task.Run(() =>
                {
                    return FillFiller(_cfg, kompNames, exec);
                }
                );

            // WORK:
            pBar.IsIndeterminate = false;

            StatLbl.Content = "Berechne Modelle...";

            StatLbl.UpdateLayout();

            pBar.Minimum = 0;
            pBar.Maximum = work.Count;

            pMax = work.Count;
            pBar.Value = 0;

            // Set immediately before the timer starts, so elapsed time covers only the processing
            // phase.
            StartTime = System.Environment.TickCount;
            _timing.Start();

            await Task.Run(() =>
            {
                Parallel.ForEach(work, (x,k) =>
                {
                    x.DoWork();
                    
                   int curr = Interlocked.Increment(ref pCount);
                   // Polls cancel every 25 completed items. Stop prevents further iterations from
                   // starting, but items already running finish.
                   if (curr % 25 == 0)
                       if (cancel)
                       {
                            if (!k.IsStopped)
                               k.Stop();
                       }

                });
            });
            _timing.Stop();

            pBar.IsIndeterminate = true;

            // If either flag is set, the method returns without producing results, and the bar is
            // left indeterminate.
            if (cancel || _CancelThreads)
                return;

            StatLbl.Content = "Erstelle Ergebnisansicht...";

            work = work.Where(x => x.hasError == false).ToList();

            // Sorts by average descending, so temp[0] is the best item across all components. NaN
            // averages sort last, because doubles compare NaN below every number.
            var temp = (from x in work
                        orderby x.AverageCorel descending
                        select new ResultStruct(x)).ToArray();

            if (temp.Count() == 0)
            {
                StatLbl.Content = "Kein Modell lieferte ein Ergebnis.";
                return;
            }

            avgCorrel.Content = "Durchschnitt: " + temp[0].avgCorrel.ToString();
            maxCorrel.Content = "Maximum: " + temp[0].maxCorrel.ToString();

            k1Params.Content = "K1: " + temp[0].k1.ToString();
            k2Params.Content = "K2: " + temp[0].k2.ToString();

            if (TrainCount.Visibility == Visibility.Visible)
                TrainCount.Content = "Train-Count: " + temp[0].trainCount.ToString();
            
            if(tk1Param.Visibility == Visibility.Visible)
                tk1Param.Content = "K1: " + temp[0].tk1.ToString();

            if(tk2Param.Visibility == Visibility.Visible)
                tk2Param.Content = "K2: " + temp[0].tk2.ToString();

            
            List<AnalyzerResult> results = new List<AnalyzerResult>();

            // Produces one table per component. The loop below links them through NextResult, and
            // the host receives only the head of that chain.
            results.AddRange(GenSepResults(temp));

            for (int i = 0; i < results.Count() - 1; i++)
            {
                results[i].NextResult = results[i + 1];
            }

            results[results.Count() - 1].NextResult = null;

            var invoke = _callback(EVRENO_CallbackTypes.ptInvokeResult) as EVRENO_InvokeResult;

            invoke("Benchmark", results[0]);

            CancelBtn.Visibility = Visibility.Collapsed;
            CloseBtn.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Snapshot of a finished WorkClass used for ranking and building the tables.
        /// </summary>
        struct ResultStruct
        {
            public int kompID;
            public double k1, k2;
            public int trainCount;
            public bool train;
            public double tk1, tk2;
            public double avgCorrel;
            public double maxCorrel;
            public double[] correls;

            public string MakeName()
            {
                return "k1: " + k1.ToString() + " k2:" + k2.ToString() + " maxCorrel:" + maxCorrel.ToString();
            }

            public ResultStruct(WorkClass work)
            {
                kompID = work.LocalKompID;
                k1 = work.k1;
                k2 = work.k2;
                tk1 = work.tk1;
                tk2 = work.tk2;
                trainCount = work.trainCount;
                avgCorrel = work.AverageCorel;
                maxCorrel = work.MaxCorel;
                correls = work.correls;

                train = work.hasTrain;
            }
        }

        /// <summary>
        /// Groups the ranked items by component ID into one AnalyzerResult each, with rows ordered
        /// by average correlation. Column 2 is left empty as the "-" spacer.
        /// </summary>
        private AnalyzerResult[] GenSepResults(ResultStruct[] data)
        {
            // Distinct keeps first-appearance order. Because data is already sorted, the component
            // holding the best item comes first.
            int[] kompIDs = data.Select(x => x.kompID).Distinct().ToArray();

            var ret = new AnalyzerResult[kompIDs.Count()];

            for (int i = 0; i < ret.Count();i++ )
            {
                ret[i] = new AnalyzerResult();
                ((EVRENO_ResultData)ret[i]).Title = "Parameter: " + kompNames[kompIDs[i]];

                var temp = data.Where(x => x.kompID == kompIDs[i]).ToArray();
                
                temp = temp.OrderByDescending(x => x.avgCorrel).ToArray();

                ret[i].RowNames = new string[temp.Count()];

                // The column layout follows the first row's train flag, and all rows share that
                // flag. Training adds the trainCount, tk1 and tk2 columns.
                if (temp[0].train == false)
                {
                    ret[i].ColumNames = new[] { "Maximal", "Durchschnitt", "-", "k1", "k2" };
                    ret[i].Data = new Object[temp.Count(), 5];

                    for (int j = 0; j < temp.Count();j++ )
                    {
                        ret[i].RowNames[j] = temp[j].MakeName();

                        ret[i].Data[j, 0] = temp[j].maxCorrel;
                        ret[i].Data[j, 1] = temp[j].avgCorrel;

                        ret[i].Data[j, 3] = temp[j].k1;
                        ret[i].Data[j, 4] = temp[j].k2;
                    }
                }
                else
                {
                    ret[i].ColumNames = new[] { "Maximal", "Durchschnitt", "-", "k1", "k2", "trainCount", "tk1", "tk2" };
                    ret[i].Data = new Object[temp.Count(), 8];

                    for (int j = 0; j < temp.Count(); j++)
                    {
                        ret[i].RowNames[j] = temp[j].MakeName();

                        ret[i].Data[j, 0] = temp[j].maxCorrel;
                        ret[i].Data[j, 1] = temp[j].avgCorrel;

                        ret[i].Data[j, 3] = temp[j].k1;
                        ret[i].Data[j, 4] = temp[j].k2;

                        ret[i].Data[j, 5] = temp[j].trainCount;
                        ret[i].Data[j, 6] = temp[j].tk1;
                        ret[i].Data[j, 7] = temp[j].tk2;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Only Yes cancels; No and Cancel leave the run going. The workers see the request after
        /// the next timer tick copies it into cancel.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if( MessageBox.Show("Wollen Sie wirklich die Berechnung abbrechen? Der Vorgang wird dann ohne Ergebnis abgebrochen. Bereits investierte Rechenzeit wird nicht gespeichert.",
                "Wirklich abbrechen?",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation
                )== MessageBoxResult.Yes)
            {
                _CancelThreads = true;
                CancelBtn.IsEnabled = false;
                StatLbl.Content = "Breche den Vorgang ab!";

                CloseBtn.Visibility = System.Windows.Visibility.Visible;
                CancelBtn.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Bricht die laufende Optimierung ohne Rückfrage ab.
        /// </summary>
        public void CancelWork()
        {
            // Sets both flags, so the workers stop at the next multiple of 25 without waiting for
            // the timer. No buttons are changed.
            _CancelThreads = true;
            cancel = true;
            StatLbl.Content = "Breche den Vorgang ab!";
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window without touching any running work.
            Close();
        }
    }

}
