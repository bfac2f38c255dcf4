/*
 * Exports one analyzer result table to a UTF-8, semicolon-separated CSV file chosen by the user,
 * and registers with the host as an analysis filter under the Report, Export, CSV menu path.
 * Execute starts DoTheJob on the thread pool and returns null at once; a failure shows its inner
 * exception message in an error box. DoTheJob takes variable access, a file dialog and a status
 * communicator from the host callback and picks one result from the NextResult chain. It then sets
 * up a progress bar and hands the file to WriteDataToFile, which writes a header of column names
 * and then one line per data row.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVRENO;

namespace BasicFeatures
{
    [Export(typeof(EVRENO.Contracts.AnalyzeFilter))]
    public class ExportToCSV : EVRENO.Contracts.AnalyzeFilter, EVRENO.Contracts.BasicPlugin
    {
        #region AnalyzeFilter Member

        public EVRENO.Contracts.EVRENO_ResultData Execute(EVRENO.Contracts.EVRENO_ResultData data, int subIndex, string Instance, EVRENO.Contracts.EVRENO_getDelegate callback)
        {
            // The job runs in the background, so the host receives null rather than the result.
            // The continuation runs only when the task faulted, and it shows the first inner
            // exception because a faulted task wraps its error in an AggregateException.
            Task.Run(() => DoTheJob(data, subIndex, Instance, callback)).ContinueWith(t => System.Windows.Forms.MessageBox.Show(t.Exception.InnerException.Message, "Fehler",
                MessageBoxButtons.OK, MessageBoxIcon.Error), TaskContinuationOptions.OnlyOnFaulted);
            return null;
        }

        public EVRENO.Contracts.EVRENO_ResultData DoTheJob(EVRENO.Contracts.EVRENO_ResultData data, int subIndex, string Instance, EVRENO.Contracts.EVRENO_getDelegate callback)
        {
            // Each service is looked up by callback type and cast with as, so a callback that
            // returns some other type yields null here.
            EVRENO.Contracts.EVRENO_getVar getVar = callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptgetVar) as EVRENO.Contracts.EVRENO_getVar;
            EVRENO.Contracts.EVRENO_FileDialog dialog = callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptFileDialog) as EVRENO.Contracts.EVRENO_FileDialog;
            EVRENO.Contracts.EVRENO_CreateStatusCommunicator statcomm_creator = callback(EVRENO.Contracts.EVRENO_CallbackTypes.ptStatusCommunicator) as EVRENO.Contracts.EVRENO_CreateStatusCommunicator;

            var statComm = statcomm_creator();
            statComm.setValue(EVRENO.Contracts.StatusCommunicator_PartIdentifier.StatusLabel, 
                                EVRENO.Contracts.StatusCommunicator_ValueIdentifier.Value, 
                                "Speichern...");

            // With an instance, the host variable visIndex picks the result; if it is absent or
            // not an int, subIndex is used instead. Example: visIndex 2 selects the third result
            // in the chain.
            int? processIndex = null;
            if (Instance != null) processIndex = getVar("visIndex", Instance) as Int32?;
            if (processIndex == null) processIndex = subIndex;
            if (processIndex != null)
            {
                EVRENO.Contracts.AnalyzerResult result = data as EVRENO.Contracts.AnalyzerResult;

                // Advances at most processIndex steps and stays on the last result when the chain
                // is shorter: with a chain of two and an index of 5, the walk ends on the second
                // result.
                for (int i = 0; i < processIndex.Value; i++)
                {
                    if (result.NextResult != null) result = result.NextResult;
                }

                // The progress maximum is the number of data rows; WriteDataToFile adds 1 for each
                // row it writes.
                statComm.setValue(EVRENO.Contracts.StatusCommunicator_PartIdentifier.ProgressBar,
                                EVRENO.Contracts.StatusCommunicator_ValueIdentifier.MaxValue,
                                result.Data.GetLength(0));
                statComm.setValue(EVRENO.Contracts.StatusCommunicator_PartIdentifier.ProgressBar,
                                EVRENO.Contracts.StatusCommunicator_ValueIdentifier.Visibility,
                                true);
                statComm.setValue(EVRENO.Contracts.StatusCommunicator_PartIdentifier.StatusLabel,
                                EVRENO.Contracts.StatusCommunicator_ValueIdentifier.Visibility,
                                true);


                // The status communicator is disposed even when the dialog or the write throws;
                // the exception then reaches the fault handler set up in Execute.
                try
                {
                    string filename = dialog(EVRENO.Contracts.EVRENO_DialogTyp.FileSave, 
                                            result.Title + " als CSV speichern...", 
                                            "comma separated values (*.csv)|*.csv|Alle Dateien (*.*)|*.*");
                    // With a null file name, nothing is written and no message is shown.
                    if (filename != null) 
                    {
                        WriteDataToFile(result, filename, statComm);
                        // The success box appears only for instanced calls.
                        if (Instance != null)
                        {
                            System.Windows.Forms.MessageBox.Show(result.Title + "\n" + "wurde erfolgreich gespeichert.","Erfolg",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                    }
                }
                finally
                {
                    statComm.Dispose();
                }
            }
            return data;
        }

        void WriteDataToFile(EVRENO.Contracts.AnalyzerResult data, string fileName, EVRENO.Contracts.StatusCommunicator statComm)
        {
            // FileMode.Create overwrites an existing file. Encoding.UTF8 makes the StreamWriter
            // write a byte-order mark first, and disposing the writer flushes it before the stream
            // closes.
            using (FileStream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(outStream, Encoding.UTF8))
                {
                    WriteDataToFile(data, sw, statComm);
                }
            }
        }

        void WriteDataToFile(EVRENO.Contracts.AnalyzerResult data, StreamWriter sw, EVRENO.Contracts.StatusCommunicator statComm)
        {
            // The leading semicolon leaves the top-left cell empty, so the column names line up
            // over the data columns that follow the row-name column.
            sw.Write(";");
            for (int i = 0; i < data.ColumNames.Count();i++ )
            {
                sw.Write(CsvFeld(data.ColumNames[i]));
            }
            sw.WriteLine();
            for (int j = 0; j < data.Data.GetLength(0); j++)
            {
                // Field 0 is the row name and fields 1 to n come from Data[j, i-1]: a 2-by-3 Data
                // yields two lines of four fields each.
                for (int i = 0; i < data.Data.GetLength(1)+1; i++)
                {
                    if(i==0)
                        sw.Write(CsvFeld(data.RowNames[j]));
                    else
                        sw.Write(CsvFeld(data.Data[j, i-1]));
                }
                sw.WriteLine();
                statComm.incProgValue(1);
            }
        }

        // Feld in Anführungszeichen, eingebettete Anführungszeichen verdoppelt
        static string CsvFeld(object value)
        {
            // Example: ab"c becomes "ab""c"; and null becomes "";. Each field carries its own
            // trailing semicolon, so every line ends with a separator.
            return "\"" + (value + "").Replace("\"", "\"\"") + "\";";
        }

        public EVRENO.Contracts.EVRENO_AnalyzeFilter_RequireFlags Flags()
        {
            return EVRENO.Contracts.EVRENO_AnalyzeFilter_RequireFlags.Instanced;
        }

        #endregion

        #region BasicPlugin Member

        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Erika Beispiel" } };
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Dieser Filter exportiert Daten in eine CSV-Datei";
        }

        public string getPluginName()
        {
            return "Export to CSV";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0; min = 1;
        }

        #endregion

        #region AnalyzeFilter Member


        /// <summary>
        /// Only AnalyzerResult instances are accepted, which is the type DoTheJob casts its input
        /// to.
        /// </summary>
        public bool isApplicable(object data)
        {
            if (data is EVRENO.Contracts.AnalyzerResult)
                return true;
            return false;
        }

        public string[] MenuPaths()
        {
            return new string[] { "!Report\\Export\\CSV" };
        }

        public EVRENO.Contracts.EVRENO_AnalyzeFilter_Source Sources()
        {
            return EVRENO.Contracts.EVRENO_AnalyzeFilter_Source.EVRENO_ResultData;
        }

        #endregion

        #region AnalyzeFilter Member


        public void Execute(EVRENO.EVRENO_TestTask task, int ID, EVRENO.Contracts.EVRENO_getDelegate callback)
        {
        }

        #endregion
    }
}
