/*
 * Shows a dialog where the user builds a list of score definitions. New adds an ELO item, the
 * property grid edits the selected item, and Remove deletes it. The static Show opens a fresh
 * instance modally and returns the items without GlickoV2 entries, along with the state of the
 * quote checkbox. Texts come from a shared storage set through SetLocalization, or are derived
 * from the class when none is set. GetLocalization builds a throwaway instance only to derive that
 * storage.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using LocalizeMe;

namespace BasicFeatures.Dialogs
{
    /// <summary>
    /// Legt die Matching-Scores (Verfahren, Training, Parameter k1-k3) an, die berechnet werden.
    /// </summary>
    public class NewMatchingScoreDlg : Form
    {
        /// <summary>
        /// Shared by all instances. When it is null, each constructor derives its own storage and
        /// does not keep it.
        /// </summary>
        private static LocalizationStorage _storage;

        /// <summary>
        /// Bound to the list box as its DataSource, so adding or removing items changes the list
        /// display.
        /// </summary>
        private BindingList<ScoreTaskItem> items = new BindingList<ScoreTaskItem>();
        private ListBox liste;
        private PropertyGrid eigenschaften;
        private CheckBox quote;

        public static void SetLocalization(LocalizationStorage storage)
        {
            _storage = storage;
        }

        public static LocalizationStorage GetLocalization()
        {
            using (NewMatchingScoreDlg dlg = new NewMatchingScoreDlg())
            {
                return Localizer.DeriveLocStorageFromClass(dlg);
            }
        }

        /// <summary>
        /// Registers the keys and German default texts that the constructor later reads with
        /// GetLocalMessage.
        /// </summary>
        [BeforLocalization]
        public void BeforeLocalization(LocalizationStorage stor)
        {
            stor.AddLocalMessage("Title", "Neue Matching-Scores");
            stor.AddLocalMessage("New", "Neu");
            stor.AddLocalMessage("Remove", "Entfernen");
            stor.AddLocalMessage("Quote", "Lösungsquote als Spalte hinzufügen");
            stor.AddLocalMessage("Cancel", "Abbrechen");
        }

        /// <summary>
        /// Zeigt den Dialog.
        /// </summary>
        /// <param name="addQuote">ob die Lösungsquote als weitere Spalte ausgegeben wird</param>
        /// <returns>die angelegten Scores oder null bei Abbruch</returns>
        public static ScoreTaskItem[] Show(out bool addQuote)
        {
            using (NewMatchingScoreDlg dlg = new NewMatchingScoreDlg())
            {
                // Assigned first because an out parameter needs a value on every path, including
                // cancel.
                addQuote = false;
                // Any result but OK, including closing the window, gives null.
                if (dlg.ShowDialog() != DialogResult.OK)
                    return null;
                addQuote = dlg.quote.Checked;
                // GlickoV2 berechnet Matching nicht
                return dlg.items.Where(i => i.Type != ScoreTaskItem.ScoreTaskType.GlickoV2).ToArray();
            }
        }

        /// <summary>
        /// Private, so instances come only from Show and GetLocalization.
        /// </summary>
        private NewMatchingScoreDlg()
        {
            // Falls back to a storage derived from this instance; that fallback is not stored in
            // _storage.
            LocalizationStorage stor = _storage ?? Localizer.DeriveLocStorageFromClass(this);
            Text = stor.GetLocalMessage("Title", "Neue Matching-Scores");
            Width = 600;
            Height = 450;
            StartPosition = FormStartPosition.CenterScreen;

            liste = new ListBox() { Left = 10, Top = 10, Width = 200, Height = 300, DataSource = items };
            eigenschaften = new PropertyGrid() { Left = 220, Top = 10, Width = 350, Height = 330 };
            liste.SelectedIndexChanged += (s, e) => eigenschaften.SelectedObject = liste.SelectedItem;
            // Resets the bindings so the list box re-reads every item after a value is changed in
            // the grid.
            eigenschaften.PropertyValueChanged += (s, e) => items.ResetBindings();

            Button neu = new Button() { Text = stor.GetLocalMessage("New", "Neu"), Left = 10, Top = 315, Width = 95 };
            neu.Click += (s, e) =>
            {
                // New items start as ELO with one training. The name counts from the current
                // number of items, so the third item added to an empty list is Score 3.
                items.Add(new ScoreTaskItem() { Name = "Score " + (items.Count + 1), Type = ScoreTaskItem.ScoreTaskType.ELO, TrainingCount = 1 });
                // Selects the newly added last item and shows it in the grid.
                liste.SelectedIndex = items.Count - 1;
                eigenschaften.SelectedObject = liste.SelectedItem;
            };
            Button entfernen = new Button() { Text = stor.GetLocalMessage("Remove", "Entfernen"), Left = 115, Top = 315, Width = 95 };
            // Does nothing when no item is selected.
            entfernen.Click += (s, e) => { if (liste.SelectedItem != null) items.Remove((ScoreTaskItem)liste.SelectedItem); };

            quote = new CheckBox() { Text = stor.GetLocalMessage("Quote", "Lösungsquote als Spalte hinzufügen"), Left = 10, Top = 350, Width = 300 };
            // Buttons with a DialogResult close the modal dialog with that result when clicked.
            Button ok = new Button() { Text = "OK", Left = 410, Top = 370, Width = 75, DialogResult = DialogResult.OK };
            Button abbrechen = new Button() { Text = stor.GetLocalMessage("Cancel", "Abbrechen"), Left = 495, Top = 370, Width = 75, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = abbrechen;

            Controls.AddRange(new Control[] { liste, eigenschaften, neu, entfernen, quote, ok, abbrechen });
        }
    }
}
