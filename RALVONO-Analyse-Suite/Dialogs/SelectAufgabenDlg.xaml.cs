/*
 * Lets the user split a project's tasks between two lists, Vorrat and gewählt, and returns the IDs
 * of the tasks left in gewählt. Show builds the dialog from the project and the current selection,
 * and the constructor puts each task into one list or the other. Buttons and double-clicks then
 * move items between the two lists. Only an OK result copies gewählt back into the caller's array.
 * All instances of the dialog share one static localization storage.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaktionslogik für SelectAufgabenDlg.xaml
    /// </summary>
    public partial class SelectAufgabenDlg : Window
    {

        public readonly EVRENO.EVRENO_Projekt project;

        /// <summary>
        /// Auswahl is overwritten only on OK, with the IDs in gewählt in their list order. A cancel
        /// or a window closed without OK leaves it untouched and returns false, so the result is
        /// never null.
        /// </summary>
        public static bool? Show(string Titel, string Message, EVRENO.EVRENO_Projekt Projekt, ref int[] Auswahl)
        {
            var dlg = new SelectAufgabenDlg(Projekt, Auswahl);
            dlg.Title = Titel;
            dlg.lblMessage.Content = Message;
            bool? r = dlg.ShowDialog();
            if (r == true)
            {
                Auswahl = dlg.gewählt.Items.Cast<AufgabenSelectionItem>().Select(a => a.id).ToArray();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The ListBoxes display each item through ToString, so only Name is shown. The item keeps
        /// id so the selection can be mapped back to task IDs.
        /// </summary>
        private class AufgabenSelectionItem
        {
            public int id;
            public string Name;
            public string Beschreibung;
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// This storage is shared by every instance of the dialog. It stays null until
        /// setLocalization is called or the first constructed dialog derives it from itself.
        /// </summary>
        private static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        /// <summary>
        /// Builds a throwaway dialog only to derive its localization storage. If the static storage
        /// is still null, the constructor also caches a storage as a side effect.
        /// </summary>
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            SelectAufgabenDlg temp = new SelectAufgabenDlg();
            LocalizeMe.LocalizationStorage result = LocalizeMe.Localizer.DeriveLocStorage(temp);
            temp.Close();
            return result;
        }

        private SelectAufgabenDlg()
            : base()
        {
            InitializeComponent();
            // With a storage present, the window is localized from it. Otherwise this first window
            // becomes the source the storage is derived from.
            if (_storage != null)
            {
                LocalizeMe.Localizer.Localize(_storage, this);
            }
            else
            {
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
            }
        }

        /// <summary>
        /// selected must not be null, because Contains would throw. Tasks keep their
        /// Projekt.Aufgaben order within each list, and duplicate IDs in selected make no
        /// difference.
        /// </summary>
        private SelectAufgabenDlg(EVRENO.EVRENO_Projekt Projekt, int[] selected)
            : base()
        {
            InitializeComponent();
            this.project = Projekt;
            if (_storage != null)
            {
                LocalizeMe.Localizer.Localize(_storage, this);
            }
            else
            {
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
            }
            foreach (var it in Projekt.Aufgaben)
            {
                if (selected.Contains(it.ID))
                {

                    gewählt.Items.Add(new AufgabenSelectionItem() { Name = it.Name, id = it.ID, Beschreibung = it.Beschreibung });
                }
                else
                {
                    Vorrat.Items.Add(new AufgabenSelectionItem() { Name = it.Name, id = it.ID, Beschreibung = it.Beschreibung });
                }
            }
        }

        private void HinzuBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Vorrat.SelectedItem == null)
                return;
            // The item is added before it is removed, because SelectedItem is read twice. Removing
            // first would clear the selection, and a null would then be added to gewählt.
            gewählt.Items.Add(Vorrat.SelectedItem);
            Vorrat.Items.Remove(Vorrat.SelectedItem);
        }

        private void EntfBtn_Click(object sender, RoutedEventArgs e)
        {
            if (gewählt.SelectedItem == null)
                return;
            Vorrat.Items.Add(gewählt.SelectedItem);
            gewählt.Items.Remove(gewählt.SelectedItem);

        }

        /// <summary>
        /// The two boxes share the window width minus a 100 margin. For example, a Width of 700
        /// gives each box (700 − 100) / 2 = 300.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = this.Width - 100;
            w /= 2;
            aBox.Width = w;
            bBox.Width = w;
           
        }

        private void OKbtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult=false;
            this.Close();
        }

        /// <summary>
        /// Double-clicking does the same as HinzuBtn_Click, with the same add-before-remove order.
        /// </summary>
        private void Vorrat_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Vorrat.SelectedItem == null)
                return;
            gewählt.Items.Add(Vorrat.SelectedItem);
            Vorrat.Items.Remove(Vorrat.SelectedItem);
        }

        /// <summary>
        /// Double-clicking does the same as EntfBtn_Click, moving the selected item back to Vorrat.
        /// </summary>
        private void gewählt_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gewählt.SelectedItem == null)
                return;
            Vorrat.Items.Add(gewählt.SelectedItem);
            gewählt.Items.Remove(gewählt.SelectedItem);
        }
    }
}
