/*
 * Plugin exported through MEF as a TaskAnalyzer that turns test records into three chained score
 * tables per participant and task: best, minimum and average points. The host calls
 * AnalyzeTestTasks with task and participant IDs plus the records, and supplies name lookups
 * through a callback for the headers. Every label comes from a localization storage built in the
 * constructor, filled with default texts by BeforeLocalizaion, and swapped or published through
 * the catalog methods at the end. The remaining members report the plugin's name, description,
 * menu text, version and the analysis type it serves.
 */
using System;
using System.Linq;
using EVRENO.Contracts;
using System.ComponentModel.Composition;
using LocalizeMe;

namespace BasicFeatures
{
    [Export(typeof(TaskAnalyzer))]
    public class AnalyzeAufgabenWerte : TaskAnalyzer, BasicPlugin, LocalizeInterface
    {

        /// <summary>
        /// Localized text source; created from the class in the constructor and replaced by
        /// setLocCatalog, so every label lookup reads whichever storage was set last.
        /// </summary>
        LocalizationStorage _storage;

        /// <summary>
        /// No extended analyzer interface is offered; callers get null.
        /// </summary>
        public TaskAnalyzerEx getExtendendIntf()
        {
            return null;
        }

        /// <summary>
        /// Registers each key with its default text; the German defaults match the fallbacks passed
        /// to GetLocalMessage in AnalyzeTestTasks.
        /// </summary>
        [BeforLocalization]
        public void BeforeLocalizaion(LocalizationStorage stor)
        {
            stor.AddLocalMessage("Programmer", "Programmierer");
            stor.AddLocalMessage("Best", "Bester");
            stor.AddLocalMessage("Minimum", "Minimum");
            stor.AddLocalMessage("Average", "Durchschnitt");
            stor.AddLocalMessage("Trials", "Versuche");
            stor.AddLocalMessage("Tasks:", "Aufgabe:");
            stor.AddLocalMessage("MenuItemString", "Task Values");
            stor.AddLocalMessage("PluginDesc", "Untersucht in Aufgabenzusammenstellungen die Basiskennwerte.");
            stor.AddLocalMessage("PluginName", "Analyse: Aufgabenwerte");
        }

        public AnalyzeAufgabenWerte()
            :base()
        {
            _storage = Localizer.DeriveLocStorageFromClass(this);
        }

        public string[,] getAdditionalRows()
        {
            // One extra key/value row for the plugin info, labelled with the localized Programmer
            // key.
            return new string[,] { { _storage.GetLocalMessage("Programmer", "Programmer"), "Max Mustermann" } };
        }

        public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
        {
            AnalyzerResult res = new AnalyzerResult();
            // The callback returns untyped delegates that are cast to the task and participant
            // lookups; they are used only for column and row names.
            EVRENO_getTaskById taskInf = (EVRENO_getTaskById)callback(EVRENO_CallbackTypes.ptgetTaskById);
            EVRENO_getTeilnehmerById teilInf = (EVRENO_getTeilnehmerById)callback(EVRENO_CallbackTypes.ptgetTeilnehmerById);

            // Each table gets one extra column (index 0, trials) ahead of the tasks and one extra
            // row (the last, a per-task summary) after the participants; e.g. 3 tasks and 2
            // participants give 3 rows by 4 columns.
            res.ColumNames = new string[aufgabenID.Count() + 1];
            res.RowNames = new string[teilnehmerID.Count() + 1];
            res.Title = _storage.GetLocalMessage("Best", "Bester");
             

            // The tables are chained through NextResult as best, then minimum, then average, all
            // with the same shape and headers.
            res.NextResult = new AnalyzerResult();
            res.NextResult.ColumNames = new string[aufgabenID.Count() + 1];
            res.NextResult.RowNames = new string[teilnehmerID.Count() + 1];
            res.NextResult.Title = _storage.GetLocalMessage("Minimum", "Minimum");

            res.NextResult.NextResult = new AnalyzerResult();
            res.NextResult.NextResult.ColumNames = new string[aufgabenID.Count() + 1];
            res.NextResult.NextResult.RowNames = new string[teilnehmerID.Count() + 1];
            res.NextResult.NextResult.Title = _storage.GetLocalMessage("Average", "Durchschnitt");

            // Task names start at column 1 because column 0 holds the trials.
            for (int i = 0; i < aufgabenID.Count(); i++)
            {
                res.ColumNames[i + 1] = taskInf(aufgabenID[i]).Name;
                res.NextResult.ColumNames[i + 1] = taskInf(aufgabenID[i]).Name;
                res.NextResult.NextResult.ColumNames[i + 1] = taskInf(aufgabenID[i]).Name;
            }
            for (int i = 0; i < teilnehmerID.Count(); i++)
            {
                res.RowNames[i] = teilInf(teilnehmerID[i]).Name;
                res.NextResult.RowNames[i] = teilInf(teilnehmerID[i]).Name;
                res.NextResult.NextResult.RowNames[i] = teilInf(teilnehmerID[i]).Name;
            }
            

            res.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
            // The summary row label goes into the last row name; the index from res is reused for
            // all three tables since they share its row count.
            res.RowNames[res.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufgabe:");

            res.NextResult.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
            res.NextResult.RowNames[res.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufgabe:");

            res.NextResult.NextResult.ColumNames[0] = _storage.GetLocalMessage("Trials", "Versuche");
            res.NextResult.NextResult.RowNames[res.RowNames.Count() - 1] = _storage.GetLocalMessage("Tasks:", "Aufgabe:");

            res.Data = new object[res.RowNames.Count(), res.ColumNames.Count()];
            res.NextResult.Data = new object[res.RowNames.Count(), res.ColumNames.Count()];
            res.NextResult.NextResult.Data = new object[res.RowNames.Count(), res.ColumNames.Count()];

            for (int aid = 0; aid < res.ColumNames.Count(); aid++)
            {
                // The upper bound skips the summary row, so only participant rows are filled here.
                for (int tid = 0; tid < res.RowNames.Count() - 1; tid++)
                {
                    if (aid == 0)
                    { //Versuche
                        // Trials column: the highest Versuch among all of this participant's
                        // records across every task; e.g. trials 1, 2 and 3 give 3. The same value
                        // goes into all three tables, and 0.0 is written when the participant has
                        // no records.
                        TestDataSet[] selected = data.Where(a => a.Teilnehmer == teilnehmerID[tid]).ToArray();
                        if (selected.Count() == 0)
                        {
                            res.Data[tid, aid] = 0.0;
                            res.NextResult.Data[tid, aid] = 0.0;
                            res.NextResult.NextResult.Data[tid, aid] = 0.0;
                        }
                        else
                        {
                            double maxV = selected.Max(a => a.Versuch);
                            res.Data[tid, aid] = maxV;
                            res.NextResult.Data[tid, aid] = maxV;
                            res.NextResult.NextResult.Data[tid, aid] = maxV;
                        }
                    }
                    else
                    {
                        // Task cell: records for this task and participant; with none, 0.0 is
                        // written to all three tables instead of calling Max, Min or Average,
                        // which throw on an empty sequence.
                        TestDataSet[] selected = data.Where(a => a.Aufgaben == aufgabenID[aid - 1] && a.Teilnehmer == teilnehmerID[tid]).ToArray();
                        if (selected.Count() == 0)
                        {
                            res.Data[tid, aid] = 0.0;
                            res.NextResult.Data[tid, aid] = 0.0;
                            res.NextResult.NextResult.Data[tid, aid] = 0.0;
                        }
                        else
                        {
                            // The filter is applied again for each statistic; e.g. scores 4 and 8
                            // give 8 in best, 4 in minimum and 6.0 in average.
                            res.Data[tid, aid] = data.Where(a => a.Aufgaben == aufgabenID[aid - 1] && a.Teilnehmer == teilnehmerID[tid]).Max(a => a.Punkte);
                            res.NextResult.Data[tid, aid] = data.Where(a => a.Aufgaben == aufgabenID[aid - 1] && a.Teilnehmer == teilnehmerID[tid]).Min(a => a.Punkte);
                            res.NextResult.NextResult.Data[tid, aid] = data.Where(a => a.Aufgaben == aufgabenID[aid - 1] && a.Teilnehmer == teilnehmerID[tid]).Average(a => a.Punkte);
                        }
                    }
                }

            }
            // Summary row: for each task, the average points over every record of that task in
            // data, not only those of the listed participants, copied into all three tables.
            for (int aid = 0; aid < res.ColumNames.Count(); aid++)
            {
                // The trials column gets no summary value and stays null.
                if (aid == 0 || aid == res.ColumNames.Count())
                {
                    res.Data[res.RowNames.Count() - 1, aid] = null;
                    res.NextResult.Data[res.RowNames.Count() - 1, aid] = null;
                    res.NextResult.NextResult.Data[res.RowNames.Count() - 1, aid] = null;
                }
                else
                {
                    TestDataSet[] selected = data.Where(a => a.Aufgaben == aufgabenID[aid - 1]).ToArray();
                    // A task with no records leaves a null cell, keeping Average off an empty
                    // sequence.
                    if (selected.Count() == 0)
                    {
                        res.Data[res.RowNames.Count() - 1, aid] = null;
                        res.NextResult.Data[res.RowNames.Count() - 1, aid] = null;
                        res.NextResult.NextResult.Data[res.RowNames.Count() - 1, aid] = null;
                    }
                    else
                    {
                        double avg;
                        avg = data.Where(a => a.Aufgaben == aufgabenID[aid - 1]).Average(a => a.Punkte);
                        res.Data[res.RowNames.Count() - 1, aid] = avg;
                        res.NextResult.Data[res.RowNames.Count() - 1, aid] = avg;
                        res.NextResult.NextResult.Data[res.RowNames.Count() - 1, aid] = avg;
                    }
                }

            }


            // The summary row's index is passed in noSortRows for each of the three tables.
            res.noSortRows = new int[] { res.RowNames.Count()-1 };
            res.NextResult.noSortRows = new int[] { res.RowNames.Count() - 1 };
            res.NextResult.NextResult.noSortRows = new int[] { res.RowNames.Count() - 1 };

            return res;

        }

        public EVRENO_PluginAnalyzer_Type[] UseableFor()
        {
            // Offered only for the test evaluation analysis type.
            return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptTestAuswertung };
        }

        public string getMenuItemString()
        {
            // get localized menu message
            return _storage.GetLocalMessage("MenuItemString");
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            // get Localized Plugin-Description
            return _storage.GetLocalMessage("PluginDesc");
        }

        public string getPluginName()
        {
            // get Localized Plugin-Name
            return _storage.GetLocalMessage("PluginName");
        }

        /// <summary>
        /// Reports version 0.1 through the out parameters.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        #region MultiLanguage

        public string getCatalogFolder()
        {
            // Path.Combine with a single argument returns it unchanged, so the result is the
            // relative folder BasicFeatures\AnalyzeTaskValue.
            return String.Format("{0}\\{1}", System.IO.Path.Combine("BasicFeatures"), "AnalyzeTaskValue");
        }

        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
            // Replaces the storage from the constructor with the catalog's entry for this type, so
            // later lookups use the loaded texts.
            _storage = cat.getCataloge(this.GetType());
        }
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
            // Adds the current storage to the shared catalog and always reports success.
            cat.AddCataloge(_storage);
            return true;
        }
        #endregion

    }
}
