/*
 * Takes a feedback template from the user, lets them choose participants and an output folder, and
 * writes one text file per participant. Each template line that starts with the name of a
 * registered script command runs once for all participants through getDelegate. In each file that
 * line becomes the result row matching the participant's Kennung, or the whole table; all other
 * lines are copied unchanged. The commands and getDelegate are static and set from outside. The
 * shared localization storage must exist before PerformFeedbackSending reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using EVRENO;
using EVRENO.Contracts;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaktionslogik für ProduceFeedbackDlg.xaml
    /// Schreibt je gewähltem Teilnehmer eine Datei &lt;Kennung&gt;.txt, die SendFeedback versendet.
    /// </summary>
    public partial class ProduceFeedbackDlg : Window
    {
        /// <summary>
        /// Passed to every script command; it is set from outside this class.
        /// </summary>
        public static EVRENO_getDelegate getDelegate;

        private static List<SkriptCommand> _commands = new List<SkriptCommand>();

        public static void _AddSkriptCommantd(SkriptCommand command)
        {
            // Registering the same command a second time has no effect.
            if (!_commands.Contains(command))
                _commands.Add(command);
        }

        public static void PerformFeedbackSending(EVRENO_Projekt projekt)
        {
            ProduceFeedbackDlg dialog = new ProduceFeedbackDlg();
            // Cancelling any of the three steps ends the process without writing files.
            if (dialog.ShowDialog() != true)
                return;

            // An empty selection ends the process here.
            int[] ids = SelectTeilnehmerDlg.Show(projekt);
            if (ids.Length == 0)
                return;

            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                // _storage is set at this point, either through setLocalization or by the
                // constructor of the dialog created above.
                dlg.Description = _storage.GetLocalMessage("DirectoryDialog", "Verzeichnis für die Feedback-Dateien wählen...");
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                // Only participants whose ID was chosen get a file.
                WriteFeedback(dialog.FeedbackText.Text, projekt.Teilnehmer.Where(t => ids.Contains(t.ID)).ToArray(), dlg.SelectedPath);
            }
            MessageBox.Show(_storage.GetLocalMessage("done", "Feedback wurde erstellt."), "Feedback", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static void WriteFeedback(string text, EVRENO_Teilnehmer[] teilnehmer, string folder)
        {
            // Windows line endings are normalized so that each template line becomes one entry.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            Dictionary<int, EVRENO_ResultData> results = new Dictionary<int, EVRENO_ResultData>();
            for (int i = 0; i < lines.Length; i++)
            {
                // Uses the first registered command whose name begins the trimmed line, so when
                // one name is a prefix of another, registration order decides which command is
                // used.
                SkriptCommand cmd = _commands.FirstOrDefault(c => lines[i].TrimStart().StartsWith(c.getCommandName()));
                if (cmd == null) continue;
                string commandLine = lines[i].TrimStart().Substring(cmd.getCommandName().Length).Trim();
                // Each command runs once, not once per participant. A rejected command line
                // records null, and ResultText turns that into empty text, so the line is still
                // replaced.
                results[i] = cmd.canUseCommandLine(commandLine) ? cmd.executeCommand(commandLine, getDelegate) : null;
            }

            foreach (EVRENO_Teilnehmer t in teilnehmer)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines with a command result are replaced by the participant's text; all
                    // other lines are copied as they are.
                    sb.AppendLine(results.ContainsKey(i) ? ResultText(results[i], t.Kennung) : lines[i]);
                }
                // Named after the participant's Kennung; an existing file with that name is
                // overwritten.
                File.WriteAllText(Path.Combine(folder, t.Kennung + ".txt"), sb.ToString());
            }
        }

        /// <summary>
        /// Das Ergebnis eines Skript-Befehls als Text: die Zeile des Teilnehmers, sonst die ganze Tabelle.
        /// </summary>
        private static string ResultText(EVRENO_ResultData result, string kennung)
        {
            // An EmptyResult contributes only its alert message.
            if (result is EmptyResult) return (result as EmptyResult).AlertMessage;
            AnalyzerResult ar = result as AnalyzerResult;
            if (ar == null || ar.Data == null) return "";

            StringBuilder sb = new StringBuilder();
            for (int j = 0; j < ar.Data.GetLength(0); j++)
            {
                // When the participant's Kennung is among the row names, only that row is kept;
                // otherwise every row is printed. Example: with rows A, B and C, Kennung B gives
                // one line and Kennung D gives all three.
                if (ar.RowNames != null && ar.RowNames.Contains(kennung) && ar.RowNames[j] != kennung) continue;
                for (int i = 0; i < ar.Data.GetLength(1); i++)
                {
                    // Each cell is written as "column: value", followed by two spaces.
                    sb.Append(ar.ColumNames[i] + ": " + ar.Data[j, i] + "  ");
                }
                sb.AppendLine();
            }
            // TrimEnd drops the last line break and any trailing spaces.
            return sb.ToString().TrimEnd();
        }

        private static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            ProduceFeedbackDlg temp = new ProduceFeedbackDlg();
            LocalizeMe.LocalizationStorage result = LocalizeMe.Localizer.DeriveLocStorage(temp);
            temp.Close();
            return result;
        }

        [LocalizeMe.BeforLocalization()]
        public void BeforeLocalization(LocalizeMe.LocalizationStorage stor)
        {
            // The command list is filled at runtime, so it is kept out of localization.
            stor.DoNotLocalize("Befehle");
            stor.AddLocalMessage("DirectoryDialog", "Verzeichnis für die Feedback-Dateien wählen...");
            stor.AddLocalMessage("done", "Feedback wurde erstellt.");
        }

        private ProduceFeedbackDlg()
        : base()
        {
            InitializeComponent();
            if (_storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);
            else
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
            // Shows the names of the commands registered so far; commands added later appear only
            // in dialogs created after that.
            Befehle.Text = string.Join(", ", _commands.Select(c => c.getCommandName()));
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
