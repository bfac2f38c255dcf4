/*
 * Shows all participants of a project as a checklist and returns the IDs of the checked ones. Show
 * creates the dialog with an optional preselection, and the constructor wraps each participant and
 * binds the wrapper list to TeilList. Clicks toggle a wrapper's _checked flag. The wrapper raises
 * no change events, so every edit ends with ResetBindings on the shared BindingList to refresh the
 * view. On OK, the checked IDs are collected in list order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVRENO;
using System.ComponentModel;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaktionslogik für SelectTeilnehmerDlg.xaml
    /// </summary>
    public partial class SelectTeilnehmerDlg : Window
    {

        readonly EVRENO_Projekt Projekt;

        /// <summary>
        /// Each item wraps one participant and adds the mutable _checked flag. The other members
        /// only read from the wrapped participant.
        /// </summary>
        class TeilnehmerSelectionItem
        {

            public readonly EVRENO_Teilnehmer teilnehmer;

            public TeilnehmerSelectionItem(EVRENO_Teilnehmer t)
            {
                this.teilnehmer = t;
            }
            public int id
            {
                get
                {
                    return teilnehmer.ID;
                }
            }
            /// <summary>
            /// Formats the ID for display; ID 42 gives "(@ 42)".
            /// </summary>
            public string idStr
            {
                get
                {
                    return "(@ " + teilnehmer.ID.ToString() + ")";
                }
            }
            public bool _checked { get; set; }
            public string Name
            {
                get
                {
                    return teilnehmer.Name;
                }
            }
        }

        /// <summary>
        /// On cancel, the caller's own selected array is returned, or an empty array when it was
        /// null. On OK, a new array with the IDs of all checked items is returned.
        /// </summary>
        public static int[] Show(EVRENO_Projekt projekt, int[] selected = null)
        {
            SelectTeilnehmerDlg dlg = new SelectTeilnehmerDlg(projekt,selected);
            int[] result = new int[0];
            if (selected != null)
            {
                result = selected;
            }
            bool? b = dlg.ShowDialog();
            if (b != null && b == true)
            {
                result = dlg.liste.Where(x => x._checked == true).Select(x => x.id).ToArray();
            }
            return result;
        }
        private BindingList<TeilnehmerSelectionItem> liste = new BindingList<TeilnehmerSelectionItem>();

        /// <summary>
        /// This constructor only localizes when a storage already exists; it never derives one.
        /// </summary>
        private SelectTeilnehmerDlg(EVRENO_Projekt project, int[] selected)
        : base()
        {
            InitializeComponent();
            if (_storage != null) 
                LocalizeMe.Localizer.Localize(_storage, this);
            Projekt = project;

            foreach(var person in project.Teilnehmer) 
            {
                TeilnehmerSelectionItem item = new TeilnehmerSelectionItem(person);
                // A null or empty preselection checks everyone. For example, selected = {} checks
                // all participants, while selected = {3} checks only ID 3.
                item._checked = (selected == null || selected.Count() == 0 || selected.Contains(item.id));
                liste.Add(item);
            }

            this.TeilList.ItemsSource = liste;

        }

        private SelectTeilnehmerDlg()
            : base()
        {
            InitializeComponent();
            if (_storage != null)
            {
                LocalizeMe.Localizer.Localize(_storage, this);
            }
            else
            {
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
            }
            
        }

        private static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            SelectTeilnehmerDlg temp = new SelectTeilnehmerDlg();
            LocalizeMe.LocalizationStorage result = LocalizeMe.Localizer.DeriveLocStorage(temp);
            temp.Close();
            return result;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// The Border's Tag must hold the participant ID as a boxed int, and First throws if no
        /// item has that ID. Assigning the item back into the list and calling ResetBindings makes
        /// the bound view redraw the toggled state.
        /// </summary>
        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Border b = sender as Border;
            int id = (int)b.Tag;
            var item = liste.First(x => x.id == id);
            int idx = liste.IndexOf(item);
            item._checked = !item._checked;
            liste[idx] = item;
            liste.ResetBindings();
        }

        /// <summary>
        /// All items are updated first, then a single reset refreshes the list once.
        /// </summary>
        private void AlleMarkieren_Click(object sender, RoutedEventArgs e)
        {
            for(int i=0;i<liste.Count();i++)
            {
                TeilnehmerSelectionItem c = liste[i];
                c._checked = true;
                liste[i] = c;
            }
            liste.ResetBindings();
        }

        /// <summary>
        /// Mirrors AlleMarkieren_Click and clears every flag before a single reset.
        /// </summary>
        private void AlleUnmarkieren_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < liste.Count(); i++)
            {
                TeilnehmerSelectionItem c = liste[i];
                c._checked = false;
                liste[i] = c;
            }
            liste.ResetBindings();
        }
    }
}
