/*
 * A WPF window that lists plugins in a tree, each group under a title given by the caller, and
 * shows the details of the selected plugin. NewPlugTreeNode copies each plugin's data into a
 * PluginInfo kept in the tree item's Tag, and Tt_Selected shows that record in the labels. All
 * instances share one static LocalizationStorage. For a plugin that implements LocalizeInterface,
 * clicking doLocalize writes that plugin's catalog to a file the user picks.
 */
using LocalizeMe;
using EVRENO.Contracts;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelvoBex
{
    /// <summary>
    /// Interaktionslogik für InfoPlugins.xaml
    /// </summary>
    public partial class InfoPlugins : Window
    {
        /// <summary>
        /// This storage is shared by every instance. It is set by setLocalization, or by the first
        /// constructor call that finds it null. Tt_Selected, xaml_CopyToClipboardString and
        /// doLocalize_MouseUp read it.
        /// </summary>
        private static LocalizationStorage _storage;
        public InfoPlugins()
        {
            InitializeComponent();
            // When a storage already exists, it is applied to this window. Otherwise one is
            // derived from this window and kept for all later instances.
            if (_storage != null)
            {
                Localizer.Localize(_storage, this);
            }
            else
            {
                _storage = Localizer.DeriveLocStorage(this);
            }
        }

        /// <summary>
        /// Only windows created after this call use the new storage, because localization runs in
        /// the constructor.
        /// </summary>
        public static void setLocalization(LocalizationStorage storage)
        {
            _storage = storage;
        }

        public static LocalizationStorage getLocalization()
        {
            // A throwaway window is built only to derive a storage and is then closed. If _storage
            // was null, its constructor has already stored a derived storage as a side effect.
            InfoPlugins dia = new InfoPlugins();
            LocalizationStorage stor = Localizer.DeriveLocStorage(dia);
            dia.Close();
            return stor;
        }

        /// <summary>
        /// Each call adds one more top-level node. An empty plgs array gives a titled node with no
        /// children.
        /// </summary>
        public void NewPlugTreeNode(string Title, BasicPlugin[] plgs)
        {
            TreeViewItem tviParent = new TreeViewItem();
            tviParent.Header = Title;
            foreach (BasicPlugin plg in plgs)
            {
                TreeViewItem tt = new TreeViewItem();
                PluginInfo pi = new PluginInfo();

                pi._plugin = plg;

                pi.Name = plg.getPluginName();
                tt.Header = pi.Name;

                pi.Desc = plg.getPluginDescription();

                pi.InterfVersion = plg.getMinIntrfaceVersion();

                // LocPath is set only for plugins that implement LocalizeInterface. For all others
                // it stays null.
                pi.Localizable = ((plg as LocalizeInterface) != null);

                if (pi.Localizable)
                {
                    pi.LocPath = (plg as LocalizeInterface).getCatalogFolder();
                }


                plg.getVersion(out pi.Major, out pi.Minor);


                // Column 0 of each row is taken as the name and column 1 as the text. For example,
                // a 3×2 array gives three PluginAddInfo entries.
                string[,] add = plg.getAdditionalRows();

                pi.AddInfo = new PluginAddInfo[add.GetLength(0)];
                for (int i = 0; i < add.GetLength(0); i++)
                {
                    pi.AddInfo[i] = new PluginAddInfo(add[i, 0], add[i, 1]);
                }


                // This is the assembly's full display name, not a file path.
                pi.Plugin = plg.GetType().Assembly.FullName;

                tt.Tag = pi;

                // Only the child items get the handler and a Tag. Selecting a group node does
                // nothing.
                tt.Selected += new RoutedEventHandler(Tt_Selected);

                tviParent.Items.Add(tt);
            }
            PluginsTree.Items.Add(tviParent);
        }

        private void Tt_Selected(object sender, RoutedEventArgs e)
        {
            PluginInfo pi = (sender as TreeViewItem).Tag as PluginInfo;

            lbl_PluginName.Content = pi.Name;
            lbl_Plugin.Content = pi.Plugin;
            // With the default texts, the label reads "ja (<catalog folder>)" or "nein".
            lbl_localizable.Content = pi.Localizable ? _storage.GetLocalMessage("yes") + " (" + pi.LocPath + ")" : _storage.GetLocalMessage("no"); ;
            doLocalize.Visibility = pi.Localizable ? Visibility.Visible : Visibility.Collapsed;
            // The Tag tells doLocalize_MouseUp which plugin to export.
            doLocalize.Tag = pi;
            lbl_version.Content = pi.Major.ToString() + "." + pi.Minor.ToString();
            lbl_Desc.Content = pi.Desc;

            // The int is cast to the enum, so the label shows the enum member's name. A number
            // with no defined member is shown as the number.
            EVRENOPluginInterfaceVersion interfV = (EVRENOPluginInterfaceVersion)pi.InterfVersion;

            lbl_Interface.Content = interfV;
            addFields.ItemsSource = pi.AddInfo;
        }

        private class PluginInfo
        {
            public BasicPlugin _plugin;
            public string Name;
            public string Desc;
            public PluginAddInfo[] AddInfo;
            public int InterfVersion;

            public int Major;
            public int Minor;


            public string Plugin;

            public bool Localizable;
            public string LocPath;
        }

        private class PluginAddInfo
        {
            public PluginAddInfo(string name, string text)
            {
                this.Name = name;
                this.Text = text;
            }

            public PluginAddInfo This
            {
                get { return this; }
            }

            public string Name { get; private set; }
            public string Text { get; private set; }

        }




        /// <summary>
        /// Registers the German default text for each key that this class later looks up in
        /// _storage.
        /// </summary>
        [BeforLocalization]
        public void BevorLocalization(LocalizationStorage stor)
        {
            stor.AddLocalMessage("SaveLocTitle", "Localisierungsdatei anlegen...");
            stor.AddLocalMessage("LocSaveFilter", "Tabbed Text (*.txt)|*.txt|Sprachdatei (*.lng)|*.lng");
            stor.AddLocalMessage("afterSaveText", "Nach dem Bearbeiten der Sprach-Datei speichern Sie diese bitte in folgendem Unterverzeichnis:");
            stor.AddLocalMessage("afterSaveCap", "Sprach-Datei gespeichert");
            stor.AddLocalMessage("yes", "ja");
            stor.AddLocalMessage("no", "nein");
            stor.AddLocalMessage("CopyToClipboard", "In die Zwischenablage kopieren...");

        }

        public string xaml_CopyToClipboardString
        {
            get
            {
                // The second argument is the German fallback text.
                return _storage.GetLocalMessage("CopyToClipboard", "In die Zwischenablage kopieren...");
            }
        }

        /// <summary>
        /// Follows the clicked MenuItem to its ContextMenu and then to that menu's Tag. If any link
        /// is missing, the method returns without touching the clipboard. Otherwise it copies the
        /// name and the text as two lines.
        /// </summary>
        public void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null)
            {
                return;
            }
            ContextMenu cm = mi.Parent as ContextMenu;
            if (cm == null)
            {
                return;
            }
            PluginAddInfo pai = cm.Tag as PluginAddInfo;
            if (pai == null)
            {
                return;
            }

            Clipboard.SetText(pai.Name + "\n" + pai.Text);
        }

        /// <summary>
        /// If the dialog is cancelled, nothing happens. After the file is chosen, getLocCatalog
        /// fills the catalog through ref.
        /// </summary>
        private void doLocalize_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PluginInfo pi = (sender as Label).Tag as PluginInfo;
            if (pi == null)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog dlg;

            dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = _storage.GetLocalMessage("SaveLocTitle");
            dlg.Filter = _storage.GetLocalMessage("LocSaveFilter");
            if (dlg.ShowDialog() == true)
            {
                LocalizationStorageCataloge catlg = new LocalizationStorageCataloge();
                (pi._plugin as LocalizeInterface).getLocCatalog(ref catlg);

                FileInfo fi = new FileInfo(dlg.FileName);

                // The extension test ignores case, so "DE.LNG" passes. Both extensions are written
                // as tabbed text. For any other extension nothing is saved and no message appears.
                if (fi.Extension.ToLower() == ".txt" || fi.Extension.ToLower() == ".lng")
                {
                    catlg.WriteToFile(dlg.FileName, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);

                    MessageBox.Show(_storage.GetLocalMessage("afterSaveText") + "\n" + (pi._plugin as LocalizeInterface).getCatalogFolder(), _storage.GetLocalMessage("afterSaveCap"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                ;
            }
        }
    }
}
