/*
 * Exports every result in a chain of AnalyzerResult objects to one .xlsx workbook, one sheet per
 * result, as a plugin exported through MEF. Execute starts the work on a background task and
 * returns at once. The task asks the host, through the callback, for a variable getter, a status
 * communicator and a file dialog, counts the chain to size the progress bar and writes each result
 * with WriteDataToFile. Errors are shown in a message box, and the status communicator is disposed
 * whether or not the export succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DirtyXlsx;
using EVRENO;
using EVRENO.Contracts;
using StatCommPartID = EVRENO.Contracts.StatusCommunicator_PartIdentifier;
using StatCommValueID = EVRENO.Contracts.StatusCommunicator_ValueIdentifier;

namespace ExtendedInteropFeatures
{

    [Export(typeof(AnalyzeFilter))]
    public class ExportAllToExcell : AnalyzeFilter, BasicPlugin
    {
        /// <summary>
        /// Returns null at once while the export runs on a thread-pool task; doTheDirtyJob catches
        /// its own exceptions, so failures reach the user only through its message box.
        /// </summary>
        public EVRENO_ResultData Execute(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback)
        {
            Task.Run(() => doTheDirtyJob(data, subIndex, Instance, callback));
            return null;
        }

        public EVRENO_ResultData doTheDirtyJob(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback)
        {
            EVRENO_getVar MyGetVar = callback(EVRENO_CallbackTypes.ptgetVar) as EVRENO_getVar;
            EVRENO_CreateStatusCommunicator getStatCom = callback(EVRENO_CallbackTypes.ptStatusCommunicator) as EVRENO_CreateStatusCommunicator;
            EVRENO_FileDialog MyDialog = callback(EVRENO_CallbackTypes.ptFileDialog) as EVRENO_FileDialog;

            StatusCommunicator statCom = null;
            try
            {
                statCom = getStatCom();
                // visIndex is only checked for presence here; if the host holds no int under that
                // name for this instance, nothing is exported.
                int? visIndex = MyGetVar("visIndex", Instance) as int?;
                if (visIndex.HasValue)
                {
                    AnalyzerResult TheData = data as AnalyzerResult;
                    string location = MyDialog(EVRENO_DialogTyp.FileSave, @"Berichte als xlsx speichern...", @"Excel-Arbeitsmappe (*.xlsx)|*.xlsx|Alle Dateien (*.*)|*.*");
                    // With no location returned, nothing is written.
                    if (location != null)
                    {
                        // Counts the results by following NextResult, so the progress bar maximum
                        // equals the number of sheets, e.g. three linked results give 3.
                        AnalyzerResult last = TheData;
                        int amount = 1;
                        while (last.NextResult != null)
                        {
                            last = last.NextResult;
                            amount++;
                        }

                        // The writer's Dispose at the end of this using block writes the workbook
                        // parts, so the success message appears only once the file is complete.
                        using (DirtyXlsxWriter MyWriter = DirtyXlsxWriter.Create(location))
                        {
                            statCom.setValue(StatCommPartID.StatusLabel, StatCommValueID.Value, "Speichere Arbeitsblätter");
                            statCom.setValue(StatCommPartID.StatusLabel, StatCommValueID.Visibility, true);
                            statCom.setValue(StatCommPartID.ProgressBar, StatCommValueID.Visibility, true);
                            statCom.setValue(StatCommPartID.ProgressBar, StatCommValueID.MaxValue, amount);
                            while (TheData != null)
                            {
                                // Each call adds and disposes its own sheet, which has to happen
                                // before the next sheet is added.
                                WriteDataToFile(TheData, MyWriter, statCom);
                                statCom.incProgValue(1);
                                TheData = TheData.NextResult;
                            }
                        }
                        MessageBox.Show("Die Berichte wurden erfolgreich gespeichert.", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Es trat ein Fehler in der Verarbeitung auf!\n" + ex.GetType().Name + "\n" + ex.Message, "Fehler!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (statCom != null)
                {
                    statCom.Dispose();
                }
            }
            return data;
        }

        /// <summary>
        /// Writes one result as a sheet titled after it: a header row with an empty first cell
        /// followed by the column names, then one row per first dimension of Data holding the row
        /// name and that row's values. A 2×3 Data array gives three rows of four columns, with
        /// names in column A and row 1. The sheet is disposed at the end so its entry is closed
        /// before the caller adds another.
        /// </summary>
        public void WriteDataToFile(AnalyzerResult data, DirtyXlsxWriter writer, EVRENO.Contracts.StatusCommunicator statusCom)
        {

            DirtyXlsxSheet Sheet = writer.AddSheet(data.Title);

            Sheet.Title = data.Title;

            List<object> row = new List<object>();
            row.Add(null);
            for (int I = 0; I < data.ColumNames.Count(); I++)
            {
                row.Add(data.ColumNames[I]);
            }

            Sheet.WriteRow(row.ToArray());

            for (int Row = 0; Row < data.Data.GetLength(0); Row++)
            {
                row.Clear();
                // Column -1 stands for the row-name cell, shifting every data column one to the
                // right.
                for (int Column = -1; Column < data.Data.GetLength(1); Column++)
                {
                    if (Column == -1)
                    {
                        row.Add(data.RowNames[Row]);
                    }
                    else
                    {
                        row.Add(data.Data[Row, Column]);
                    }
                }
                Sheet.WriteRow(row.ToArray());
            }

            Sheet.Dispose();
        }

        public EVRENO_AnalyzeFilter_RequireFlags Flags()
        {
            return EVRENO_AnalyzeFilter_RequireFlags.none;
        }

        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Jonas Beispiel" } };
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Exportiert vollständige Berichte als Excel-Arbeitsmappe";
        }

        public string getPluginName()
        {
            return "Export all to Excel";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        /// <summary>
        /// Offered only for AnalyzerResult data, which the export casts to.
        /// </summary>
        public bool isApplicable(object data)
        {
            return (data is AnalyzerResult);
        }

        public string[] MenuPaths()
        {
            return new String[] { @"!Report\Export\Mappe nach Excel" };
        }

        public EVRENO_AnalyzeFilter_Source Sources()
        {
            return EVRENO_AnalyzeFilter_Source.EVRENO_ResultData;
        }

        public void Execute(EVRENO_TestTask task, int ID, EVRENO_getDelegate callback)
        {
            throw new NotSupportedException();
        }
    }
}
