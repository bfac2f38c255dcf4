/*
 * Lets the user pick one task type of a project from a list and shows the description of the
 * highlighted entry. Show fills the list, preselects the caller's current type and, on OK, writes
 * the chosen task back through the ref parameter. The OK and Cancel handlers only set
 * DialogResult, which ends the modal ShowDialog call. Like the other dialogs, it caches one static
 * localization storage for all instances.
 */
using EVRENO;
using System.Windows;
using System.Windows.Controls;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaktionslogik für SelectAufgabenTyp.xaml
    /// </summary>
    public partial class SelectAufgabenTyp : Window
    {

        class SelectionItem
        {
            public EVRENO_Task task;

            public override string ToString()
            {
                return task.Name;
            }

        }


        /// <summary>
        /// An existing entry is preselected when its Name equals AufgabenTyp.Name. Matching is by
        /// name, not by reference, so if several types share that name, the last one wins.
        /// </summary>
        public static bool? Show(EVRENO_Projekt Project, ref EVRENO_Task AufgabenTyp)
        {
            SelectAufgabenTyp Dialog = new SelectAufgabenTyp();
            SelectionItem select = null;

            foreach (EVRENO_Task task in Project.AufgabenTypen)
            {
                SelectionItem item = new SelectionItem();
                item.task = task;
                Dialog.AufgabenTypen.Items.Add(item);
                if (AufgabenTyp != null && task.Name == AufgabenTyp.Name)
                {
                    select = item;
                }
            }
            if (select != null)
                Dialog.AufgabenTypen.SelectedItem = select;
            bool? result = Dialog.ShowDialog();
            // AufgabenTyp changes only on OK with an item selected. The raw ShowDialog result is
            // returned, so callers test it for true.
            if (result == true && Dialog.AufgabenTypen.SelectedItem is SelectionItem)
            {
                AufgabenTyp = (Dialog.AufgabenTypen.SelectedItem as SelectionItem).task;
            }

            return result;
        }

        private static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            SelectAufgabenTyp temp = new SelectAufgabenTyp();
            LocalizeMe.LocalizationStorage result = LocalizeMe.Localizer.DeriveLocStorage(temp);
            temp.Close();
            return result;
        }

        private SelectAufgabenTyp()
        :base()
        {
            InitializeComponent();
            if (_storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);
            else
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
        }

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it, so no Close call is
        /// needed.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// The description box follows the selection and is emptied when nothing is selected.
        /// </summary>
        private void AufgabenTypen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AufgabenTypen.SelectedItem != null)
            {
                Beschreibung.Text = (AufgabenTypen.SelectedItem as SelectionItem).task.Beschreibung;
            }
            else
                Beschreibung.Text = "";
        }

    }
}
