/*
 * Shows a fixed-size dialog for merging tasks. It loads every task once through the callback and
 * lists them as checkboxes. It also offers a target that is either a new task (combo index 0,
 * named in the text box) or one of the same tasks. The read-only properties map the list and combo
 * indices back into the loaded task array, so they are meant to be read after the dialog has
 * closed. Pressing OK keeps the dialog open while no task is checked.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using EVRENO;
using EVRENO.Contracts;

namespace BasicFeatures.Dialogs
{
    /// <summary>
    /// Wählt die Aufgaben, die zu einer Aufgabe zusammengelegt werden, und deren Ziel.
    /// </summary>
    public class ConcatDialog : Form
    {
        private CheckedListBox aufgabenListe;
        private ComboBox zielAuswahl;
        private TextBox zielName;
        private CheckBox aufsummieren;

        /// <summary>
        /// Loaded once in the constructor. Task i here is item i of the checked list and item i+1
        /// of the combo, and the properties rely on that.
        /// </summary>
        private EVRENO_TestTask[] _tasks;

        public ConcatDialog(EVRENO_getDelegate callback, EVRENO_TestTask preselected)
        {
            // The callback returns a delegate for the requested type; it is cast and invoked at
            // once to get all tasks.
            _tasks = ((EVRENO_getTasks)callback(EVRENO_CallbackTypes.ptgetTasks))();

            Text = "Aufgaben zusammenlegen";
            Width = 400;
            Height = 450;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            aufgabenListe = new CheckedListBox() { Left = 10, Top = 10, Width = 360, Height = 250, CheckOnClick = true };
            // A task starts checked when its ID equals the preselected task's ID; with a null
            // preselected task nothing is checked.
            foreach (EVRENO_TestTask t in _tasks)
                aufgabenListe.Items.Add(t.Name + " @" + t.ID, preselected != null && t.ID == preselected.ID);

            zielAuswahl = new ComboBox() { Left = 10, Top = 270, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 stands for a new task and shifts every existing task one place down;
            // existingTask undoes that shift.
            zielAuswahl.Items.Add("(neue Aufgabe)");
            foreach (EVRENO_TestTask t in _tasks)
                zielAuswahl.Items.Add(t.Name + " @" + t.ID);
            zielAuswahl.SelectedIndex = 0;
            // Subscribed only after SelectedIndex is set, so the handler does not run while
            // zielName is still null. The name box is enabled only while "new task" is chosen.
            zielAuswahl.SelectedIndexChanged += (s, e) => zielName.Enabled = zielAuswahl.SelectedIndex == 0;

            zielName = new TextBox() { Left = 10, Top = 300, Width = 360 };
            aufsummieren = new CheckBox() { Left = 10, Top = 330, Width = 360, Text = "Punkte je Versuch aufsummieren", Checked = true };

            Button ok = new Button() { Text = "OK", Left = 210, Top = 370, Width = 75, DialogResult = DialogResult.OK };
            Button abbrechen = new Button() { Text = "Abbrechen", Left = 295, Top = 370, Width = 75, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = abbrechen;
            // OK nur mit mindestens einer gewählten Aufgabe
            FormClosing += (s, e) => e.Cancel = DialogResult == DialogResult.OK && aufgabenListe.CheckedItems.Count == 0;

            Controls.AddRange(new Control[] { aufgabenListe, zielAuswahl, zielName, aufsummieren, ok, abbrechen });
        }

        /// <summary>
        /// Die gewählte bestehende Zielaufgabe oder null, wenn eine neue Aufgabe angelegt wird.
        /// </summary>
        public EVRENO_TestTask existingTask
        {
            // Example: combo index 3 gives _tasks[2]; index 0 gives null.
            get { return zielAuswahl.SelectedIndex > 0 ? _tasks[zielAuswahl.SelectedIndex - 1] : null; }
        }

        /// <summary>
        /// Der Name einer neuen Zielaufgabe.
        /// </summary>
        public string Target
        {
            get { return zielName.Text; }
        }

        public EVRENO_TestTask[] SelectedTasks
        {
            // Checked indices are positions in _tasks because items were added in the same order.
            // The result follows list order, not the order of checking, and is empty when nothing
            // is checked.
            get { return aufgabenListe.CheckedIndices.Cast<int>().Select(i => _tasks[i]).ToArray(); }
        }

        public bool Aufsummieren
        {
            get { return aufsummieren.Checked; }
        }
    }
}
