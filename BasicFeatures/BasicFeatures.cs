/*
 * Provides two plugins exported through MEF: a task analyzer that rates each participant's points
 * per task as z-scores against all recorded results for that task, and a filter that merges the
 * data of several tasks into one target task. Both reach host functions by passing an
 * EVRENO_CallbackTypes value to the callback delegate and casting the delegate it returns, so each
 * cast must match the requested kind. The analyzer reads its labels from a localization storage
 * that its constructor creates and that setLocCatalog can later replace. The filter shows a
 * dialog, then rewrites the host's whole data set: it drops the target task's rows, appends the
 * merged rows, writes everything back and asks the host to refresh the task view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using EVRENO;
using EVRENO.Contracts;
using System.Windows.Forms;
using LocalizeMe;
using BasicFeatures.Dialogs;


namespace BasicFeatures
{

//                                                              AnalyzeAufgabenWerteZ
                                                                    //////////////////////////////////////////////////////////////////////


[Export(typeof(TaskAnalyzer))]
    public class AnalyzeAufgabenWerteZ : TaskAnalyzer, BasicPlugin, LocalizeInterface
    {
    /// <summary>
    /// Holds the localized labels. The constructor creates it from the class, and setLocCatalog
    /// replaces it when the host hands over a catalog, so every GetLocalMessage call reads
    /// whichever storage was set last.
    /// </summary>
    private LocalizationStorage _storage;
    public TaskAnalyzerEx getExtendendIntf() {
        return null;
    }

    public AnalyzeAufgabenWerteZ()
        {
            _storage = Localizer.DeriveLocStorageFromClass(this);
        }
    /// <summary>
    /// Registers every key this class later looks up, each paired with a German text. The "Tasks:"
    /// key labels the last row of each table, which holds each task's standard deviation rather
    /// than a participant.
    /// </summary>
    [LocalizeMe.BeforLocalizationAttribute()]
    public void BeforeLocalizaion(LocalizationStorage stor) { 
        stor.AddLocalMessage("Programmer", "Programmierer");
        stor.AddLocalMessage("Best", "Bester");
        stor.AddLocalMessage("Minimum", "Minimum");
        stor.AddLocalMessage("Average", "Durchschnitt");
        stor.AddLocalMessage("Trials", "Versuche");
        stor.AddLocalMessage("Tasks:", "Aufgabe: (S-Dev)");
        stor.AddLocalMessage("MenuItemString", "Task Values (z-distributed)");
        stor.AddLocalMessage("PluginDesc", "Untersucht in Aufgabenzusammenstellungen die Basiskennwerte.");
        stor.AddLocalMessage("PluginName", "Analyse: Aufgabenwerte (studentisch)");
        
    }

        public string[,] getAdditionalRows()
        {

        return new string[,] { { _storage.GetLocalMessage("Programmer", "Programmer"), "Alex Beispiel" } };
        }

        /// <summary>
        /// Builds three result tables, Best, Minimum and Average, chained through NextResult and
        /// sharing one layout: one row per participant plus a final statistics row, and one
        /// attempts column plus one column per task. Each task cell holds a z-score of the
        /// participant's points on that task.
        /// </summary>
        public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
        {
                    AnalyzerResult erg = new AnalyzerResult();
                    EVRENO_getTaskById getAufgabe = (EVRENO_getTaskById)callback(EVRENO_CallbackTypes.ptgetTaskById);
                    EVRENO_getTeilnehmerById getTeilnehmer = (EVRENO_getTeilnehmerById)callback(EVRENO_CallbackTypes.ptgetTeilnehmerById);
                    // The +1 on both sizes reserves column 0 for attempts and the last row for the
                    // standard deviations.
                    erg.ColumNames = new string[aufgabenID.Count() + 1];
                    erg.RowNames = new string[teilnehmerID.Count() + 1];
                        // Per-task statistics use every data set of that task in data, across all
                        // participants and attempts. mw is the highest score, ew the mean of score
                        // divided by mw, and sig the standard deviation of those ratios. Example:
                        // scores 2, 4 and 8 give mw 8, ratios 0.25, 0.5 and 1, ew about 0.583 and
                        // sig about 0.312.
                        double[] mw = new double[aufgabenID.Count()];
                        double[] ew = new double[mw.Count()];
                        double[] sig = new double[mw.Count()];
                        for (int i = 0; i < mw.Count(); i++)
                        {
                             var daten = data.Where(a => a.Aufgaben == aufgabenID[i]).ToArray();
                            // A task with no data, or whose highest score is 0, keeps all three
                            // values at 0. This also keeps the division by mw below from ever
                            // using 0.
                            if (daten. Count() > 0 && daten.Max(a => a.Punkte) != 0)
                            {
                                mw[i] = daten.Max(a => a.Punkte);
                                ew[i] = daten.Sum(a => a.Punkte / mw[i]) / daten.Count();
                                sig[i] = daten.Sum(a => (a.Punkte / mw[i] - ew[i]) * (a.Punkte / mw[i] - ew[i]));
                                // Dividing by the count rather than count minus one gives the
                                // population deviation, not the sample deviation.
                                sig[i] = Math.Sqrt(sig[i] / daten.Count());
                            }
                            else
                            {
                                mw[i] = 0;
                            ew[i] = 0;
                            sig[i] = 0;
                                
                            }
                    
                        }
                    //Bester
                    erg.Title = _storage.GetLocalMessage("Best", "Bester");
                    erg.NextResult = new AnalyzerResult();
                    erg.NextResult.ColumNames = new string[aufgabenID.Count() + 1];
                    erg.NextResult.RowNames = new string[teilnehmerID.Count() + 1];
                    erg.NextResult.Title = _storage.GetLocalMessage("Minimum", "Minimum");
                    erg.NextResult.NextResult = new AnalyzerResult();
                    erg.NextResult.NextResult.ColumNames = new string[aufgabenID.Count() + 1];
                    erg.NextResult.NextResult.RowNames = new string[teilnehmerID.Count() + 1];
                    erg.NextResult.NextResult.Title = _storage.GetLocalMessage("Average", "Durschnitt");
                    //erg.RowNames, erg.ColumNames belegen
                    for (int i = 0; i < aufgabenID.Count(); i++)
                    {
                        // Task names start at column 1 because column 0 holds the attempt count.
                        // The same name goes into all three tables.
                        erg.ColumNames[i + 1] = getAufgabe(aufgabenID[i]).Name;
                        erg.NextResult.ColumNames[i + 1] = getAufgabe(aufgabenID[i]).Name;
                        erg.NextResult.NextResult.ColumNames[i + 1] = getAufgabe(aufgabenID[i]).Name;
                    }
                    for (int i = 0; i < teilnehmerID.Count(); i++)
                    {
                        // Participant names fill rows 0 to count-1 in the order of teilnehmerID,
                        // leaving the last row for the label set below.
                        erg.RowNames[i] = getTeilnehmer(teilnehmerID[i]).Name;
                        erg.NextResult.RowNames[i] = getTeilnehmer(teilnehmerID[i]).Name;
                        erg.NextResult.NextResult.RowNames[i] = getTeilnehmer(teilnehmerID[i]).Name;
                    }
                    erg.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
                    erg.RowNames[erg.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufgabe: (S-Dev)");
                    erg.NextResult.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
                    erg.NextResult.RowNames[erg.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufabe: (S-Dev)");
                    erg.NextResult.NextResult.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
                    erg.NextResult.NextResult.RowNames[erg.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufgabe: (S-Dev)");


                    // All three tables take their dimensions from erg, which match because their
                    // name arrays were sized identically.
                    erg.Data = new object[erg.RowNames.Count(), erg.ColumNames.Count()];
                    erg.NextResult.Data = new object[erg.RowNames.Count(), erg.ColumNames.Count()];
                    erg.NextResult.NextResult.Data = new object[erg.RowNames.Count(), erg.ColumNames.Count()];

                    //Werte Berechnen und in erg schreiben
                    for (int aid = 0; aid < erg.ColumNames.Count(); aid++)
                        for (int tid = 0; tid < erg.RowNames.Count() - 1; tid++)
                        {

                            // Column 0 takes the participant's highest attempt number across all
                            // tasks in data, written as a double into all three tables, or 0 if
                            // they have no data.
                            if (aid == 0)
                            {
                                var daten = data.Where(a => a.Teilnehmer == teilnehmerID[tid]).ToArray();

                                if (daten.Count() == 0)
                                {
                                    erg.Data[tid, aid] = 0d;
                                    erg.NextResult.Data[tid, aid] = 0d;
                                    erg.NextResult.NextResult.Data[tid, aid] = 0d;
                                }
                                else
                                {
                                    double d = daten.Max (a => a.Versuch);
                                    erg.Data[tid, aid] = d;
                                    erg.NextResult.Data[tid, aid] = d;
                                    erg.NextResult.NextResult.Data[tid, aid] = d;
                                }
                            }
                            else
                            {
                                var daten = data.Where(a => a.Aufgaben == aufgabenID[aid - 1] && a.Teilnehmer == teilnehmerID[tid]).ToArray();
                                if (daten.Count() == 0)
                                {
                                    erg.Data[tid, aid] = 0d;
                                    erg.NextResult.Data[tid, aid] = 0d;
                                    erg.NextResult.NextResult.Data[tid, aid] = 0d;
                                }
                                else
                                {
                                    // z = (score / mw - ew) / sig, using the participant's
                                    // highest, lowest or average score on that task for the three
                                    // tables. With the example above, a best score of 8 gives (1 -
                                    // 0.583) / 0.312, about 1.34, and a score of 2 gives about
                                    // -1.07. A sig of 0, which occurs whenever all ratios for the
                                    // task are equal, yields 0 instead of a division.
                                    erg.Data[tid, aid] = (sig[aid-1] != 0) ? ((daten.Max(a => a.Punkte) / mw[aid - 1] - ew[aid - 1]) / sig[aid - 1]) : 0; 
                                    erg.NextResult.Data[tid, aid] = (sig[aid - 1] != 0) ? ((daten.Min(a => a.Punkte) / mw[aid - 1] - ew[aid - 1]) / sig[aid - 1]) : 0; ;
                                    erg.NextResult.NextResult.Data[tid, aid] = (sig[aid - 1] != 0) ? ((daten.Average(a => a.Punkte) / mw[aid - 1] - ew[aid - 1]) / sig[aid - 1]) : 0; ;
                                }


                            }


                        }
                    //Letzte Zeile belegen
                    for (int aid = 0; aid < erg.ColumNames.Count(); aid++)
                    {
                        // The last row stays null in column 0 and for tasks without any data. The
                        // other task columns get sig, the spread of the score ratios, identically
                        // in all three tables.
                        if (aid == 0 || aid == erg.ColumNames.Count())
                        {
                            erg.Data[erg.RowNames.Count() - 1, aid] = null;
                            erg.NextResult.Data[erg.RowNames.Count() - 1, aid] = null;
                            erg.NextResult.NextResult.Data[erg.RowNames.Count() - 1, aid] = null;
                        }

                        else if (data.Where(a => a.Aufgaben == aufgabenID[aid - 1]).ToArray().Count() == 0)
                        {
                            erg.Data[erg.RowNames.Count() - 1, aid] = null;
                            erg.NextResult.Data[erg.RowNames.Count() - 1, aid] = null;
                            erg.NextResult.NextResult.Data[erg.RowNames.Count() - 1, aid] = null;
                        }
                           

                        else
                        {
                            var d = sig[aid - 1];

                            erg.Data[erg.RowNames.Count() - 1, aid] = d;
                            erg.NextResult.Data[erg.RowNames.Count() - 1, aid] = d;
                            erg.NextResult.NextResult.Data[erg.RowNames.Count() - 1, aid] = d;
                        }
            }

            

        // Each of the three tables lists RowNames.Count() - 1, the standard deviation row, as its
        // only entry in noSortRows.
        erg.noSortRows = new int[] { erg.RowNames.Count() - 1 };
            erg.NextResult.noSortRows = new int[] { erg.RowNames.Count() - 1 };
            erg.NextResult.NextResult.noSortRows = new int[] { erg.RowNames.Count() - 1 };




            return erg;
        }

        public EVRENO_PluginAnalyzer_Type[] UseableFor()
        {
            return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptTestAuswertung };
        }

        public string getMenuItemString()
        {
        return _storage.GetLocalMessage("MenuItemString", "Task Values (z-distributed)");

        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return _storage.GetLocalMessage("PluginDesc");
        }

        public string getPluginName()
        {
            return _storage.GetLocalMessage("PluginName");
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        public string getCatalogFolder()
        {
            return @"BasicFeatures\AnalyzeTaskValueZ";
        }

        /// <summary>
        /// Replaces the storage built in the constructor with the catalog entry for this object's
        /// runtime type.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            _storage = cat.getCataloge(this.GetType());
        }

        /// <summary>
        /// Adds the current storage to the host's catalog and always returns true. The ref
        /// parameter itself is never reassigned.
        /// </summary>
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            return true;
        }
    }





//                                                          AnalyzeFilter
                                                            ////////////////////////////////


/*
 *                                                      ConcatTasks
 */
 
[Export(typeof(AnalyzeFilter))]
    public class ConcatTasks : AnalyzeFilter, BasicPlugin
    {
        

        /// <summary>
        /// Opens the combine dialog for the given task. On OK, it merges the selected tasks into
        /// the existing task picked in the dialog. If none was picked, it merges into a new task
        /// created through the host, named from the dialog or with a German default when that name
        /// is empty. The dialog is disposed after the OK or cancel path finishes.
        /// </summary>
        public void Execute(EVRENO_TestTask task, int ID, EVRENO_getDelegate callback)
        {
            ConcatDialog window = new ConcatDialog(callback, task);
            if (window.ShowDialog() == DialogResult.OK)
            {
                EVRENO_TestTask target = window.existingTask;

                if (target == null)
                {
                    target = ((EVRENO_NewTask)callback(EVRENO_CallbackTypes.ptnewTask))();
                    target.Name = window.Target;
                    if (target.Name.Length == 0)
                        target.Name = "Neue kombinierte Aufgabe";
                }
                ConcatenateTasks(target, window.SelectedTasks, window.Aufsummieren ,callback);
            }
            window.Dispose();
        }

        /// <summary>
        /// Returns the first host task type named "Combined Result". If none exists, it asks the
        /// host to add a new type, then names and describes it, so later merges find and share that
        /// same type.
        /// </summary>
        private EVRENO_Task getTheConcatenateTaskType(EVRENO_getDelegate callback)
        {
            EVRENO_Task[] currentTaskTypes = ((EVRENO_getTaskTypes)callback(EVRENO_CallbackTypes.ptgetTaskTypes))();
            if (currentTaskTypes.Any(x => x.Name == "Combined Result"))
                return currentTaskTypes.First(x => x.Name == "Combined Result");
            else
            {
                EVRENO_Task t = ((EVRENO_addNewTaskType)callback(EVRENO_CallbackTypes.ptaddNewTaskType))();
                t.Name = "Combined Result";
                t.Beschreibung = "Mehrere Datensätze wurden über einen Filter kombiniert.";

                return t;
            }
        }

        public void ConcatenateTasks(EVRENO_TestTask target, EVRENO_TestTask[] source, bool Aufsummieren, EVRENO_getDelegate callback)
        {
            target.Aufgabe = getTheConcatenateTaskType(callback);
            string srcIds = "";
            foreach (var element in source)
                srcIds += element.Name + " @" + element.ID + ", ";
            srcIds = srcIds.Substring(0, srcIds.Length - 2);
            target.Beschreibung = "Aufgaben: " + srcIds;

            EVRENO_GetDataCore getAll = (callback(EVRENO_CallbackTypes.ptgetDataCore) as EVRENO_GetDataCore);
            EVRENO_SetDataCore setAll = (callback(EVRENO_CallbackTypes.ptsetDataCore) as EVRENO_SetDataCore);

            // Takes the host's complete data set, across every task, since it is written back as a
            // whole below.
            TestDataSet[] all = getAll();
            List<TestDataSet> target_data = new List<TestDataSet>();
            // With Aufsummieren set, the code creates one row per participant and attempt number.
            // Its points are the sum over all source tasks, e.g. participant 7 scoring 3 in task A
            // and 5 in task B on attempt 1 gives one row with 8. A task the participant lacks for
            // that attempt adds nothing to the sum.
            if (Aufsummieren)
            { 
                int[] aufgabenIDs = source.Select(x => x.ID).ToArray();
                var aufgaben = all.Where(x => aufgabenIDs.Contains(x.Aufgaben)).ToArray();
                var teilnehmerids = aufgaben.Select(x => x.Teilnehmer).Distinct().ToArray();
                for(int ti = 0; ti < teilnehmerids.Length; ti++)
                {
                    int tId = teilnehmerids[ti];
                    var versuche = aufgaben.Where(x => x.Teilnehmer == tId).Select(x => x.Versuch).Distinct().ToArray();
                    for (int vi = 0; vi < versuche.Length; vi++)
                    {
                        byte versuch = versuche[vi];
                        TestDataSet newdataset = new TestDataSet();
                        newdataset.Aufgaben = target.ID;
                        newdataset.Teilnehmer = tId;
                        newdataset.Versuch = versuch;
                        newdataset.Punkte = aufgaben.Where(x => x.Teilnehmer == tId && x.Versuch == versuch).Select(x => x.Punkte).Sum();

                        target_data.Add(newdataset);
                    }
                }
            }
            else
            {
                
                // Without summing, every row of every source task is copied with only the task ID
                // changed. As a result, a participant can end up with several target rows that
                // share one attempt number.
                foreach (var t in source)
                    target_data.AddRange(all.Where(x => x.Aufgaben == t.ID).Select(x =>
                        new TestDataSet() { Aufgaben = target.ID, Punkte = x.Punkte, Teilnehmer = x.Teilnehmer, Versuch = x.Versuch }).ToArray());
            
            }

            // target_data was built from the unfiltered array, so a target that is also one of the
            // sources has its old rows read before they are dropped here. The new rows then
            // replace them, and the whole array is written back.
            all = all.Where(x => x.Aufgaben != target.ID).ToArray();
            all = all.Concat(target_data).ToArray();
            setAll(all);
            // After writing, target refreshes its statistics and the host is told to redraw the
            // task view.
            target.UpdateStatistics();
            (callback(EVRENO_CallbackTypes.ptUpdateUI) as EVRENO_UpdateUI)(EVRENO_UpdateUIVis.Aufgaben);
        }

    /// <summary>
    /// This overload for result data does nothing and returns null, so the filter only acts through
    /// the task-based Execute.
    /// </summary>
    public EVRENO_ResultData Execute(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback)
    {
        return null;
    }

        public EVRENO_AnalyzeFilter_RequireFlags Flags()
        {
            return EVRENO_AnalyzeFilter_RequireFlags.none;
        }

        public string[,] getAdditionalRows()
        {
             return new string[,]
            {
                    {"Programmierer", "Alex Beispiel"},
                    {"Release-Datum", "04.05.2017"}
            };   
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Erlaubt das Kombinieren von Aufgaben zu einer neuen Aufgabe.";
        }

        public string getPluginName()
        {
            return "Concatenate Tasks";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        /// <summary>
        /// The filter applies when nothing is selected or when the selection is a test task.
        /// </summary>
        public bool isApplicable(object data)
        {
            return data == null || data is EVRENO_TestTask;
        }

        public string[] MenuPaths()
        {
            return new string[] { "!Tasks\\Daten\\Zusammenlegen"};
        }

        public EVRENO_AnalyzeFilter_Source Sources()
        {
            return EVRENO_AnalyzeFilter_Source.EVRENO_Task;
        }
    }
}
