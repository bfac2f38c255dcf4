/*
 * Exports a single AnalyzerResult to its own .xlsx file, as a plugin exported through MEF. Execute
 * runs DirtyJob on a background task. DirtyJob picks the result at position visIndex in the
 * NextResult chain, asks the host for a file name and writes that result as the only sheet.
 * Exceptions from the task reach the user in an error message box through a continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVRENO.Contracts;
using EVRENO;
using System.ComponentModel.Composition;
using DirtyXlsx;

namespace ExtendedInteropFeatures
{
    [Export(typeof(AnalyzeFilter))]
    public class ExportToExcel : AnalyzeFilter, BasicPlugin
    {

        public EVRENO_ResultData Execute(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback)
        {

            // The continuation runs only if the task faulted and shows the first inner exception's
            // message; Execute itself returns null without waiting.
            Task.Run(() => { DirtyJob(data, subIndex, Instance, callback); }).ContinueWith(t => MessageBox.Show(t.Exception.InnerException.Message, "Fehler!",
                MessageBoxButtons.OK, MessageBoxIcon.Error), TaskContinuationOptions.OnlyOnFaulted);
            return null;

        }

        public EVRENO_ResultData DirtyJob(EVRENO_ResultData data, int subIndex, string Instance, EVRENO_getDelegate callback)
        {

            EVRENO_getVar MyGetVar = callback(EVRENO_CallbackTypes.ptgetVar) as EVRENO_getVar;
            EVRENO_FileDialog MyDialog = callback(EVRENO_CallbackTypes.ptFileDialog) as EVRENO_FileDialog;


            // Without an int under visIndex for this instance, nothing happens.
            int? visIndex = MyGetVar("visIndex", Instance) as int?;
            if (visIndex.HasValue)
            {
                AnalyzerResult TheData = data as AnalyzerResult;
                // Steps visIndex times along NextResult but stays on the last result when the
                // chain ends, e.g. visIndex 3 with two results selects the second.
                for (int i = 0; i < visIndex.Value; i++)
                {
                    TheData = TheData.NextResult != null ? TheData.NextResult : TheData;
                }
                string NameOfFile = MyDialog(EVRENO_DialogTyp.FileSave, TheData.Title + @" als xlsx speichern...", @"Excel-Arbeitsmappe (*.xlsx)|*.xlsx|Alle Dateien (*.*)|*.*");
                if (NameOfFile != null)
                {
                    // The using block disposes the writer right after the sheet is written, which
                    // finishes the file before the success message.
                    using (DirtyXlsxWriter dw = DirtyXlsxWriter.Create(NameOfFile))
                        WriteDataToFile(TheData, dw);
                    MessageBox.Show(TheData.Title+"\nwurde erfolgreich gespeichert.", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            return data;
        }


        /// <summary>
        /// Same layout as the full export: a header row with an empty first cell and the column
        /// names, then each row's name followed by its values. Disposing the sheet at the end
        /// closes its entry before the writer writes its own parts.
        /// </summary>
        public void WriteDataToFile(AnalyzerResult data, DirtyXlsxWriter writer)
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
                // Column -1 produces the row-name cell in column A.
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
            return EVRENO_AnalyzeFilter_RequireFlags.Instanced;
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
            return "Exportiert Berichte als Excel-Arbeitsmappe";
        }

        public string getPluginName()
        {
            return "Export to Excel";
        }

        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        public bool isApplicable(object data)
        {
            return (data is AnalyzerResult);
        }

        public string[] MenuPaths()
        {
            return new String[] { @"!Report\Export\Excel" };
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
