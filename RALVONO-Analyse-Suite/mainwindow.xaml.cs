/*
 * Builds the application's main window around a project and a set of plugins that the Managed
 * Extensibility Framework discovers as DLLs in a "plugins" folder next to the executable. The
 * constructor fills the plugin lists, builds menus from them, and registers the GUI languages it
 * finds. Import menus load participants, tasks and test data into the current project. Analyzer
 * and filter menus run plugins whose results visualizer plugins show as tabs or windows. Plugins
 * reach back into the window only through getDelegate, which hands out callbacks over the shared
 * project, a variable store and the UI thread. Most handlers assume a project already exists,
 * which only New or Open creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.ComponentModel.Composition;
using VelvoBex.Dialogs;
using EVRENO;
using EVRENO.Contracts;
using System.Reflection;
using VelvoBex.Automatization;
using System.ComponentModel;
using LocalizeMe;

namespace VelvoBex
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Source of every localized message text; it starts as the storage derived from the window
        /// and is replaced whenever LoadLanguage succeeds, so lookups always use the most recently
        /// loaded language.
        /// </summary>
        private LocalizationStorage _storage;

        /// <summary>
        /// Each ImportMany list stays empty until ComposeParts runs in the constructor; CreateMenus
        /// then turns every entry into a menu item whose Tag holds the plugin instance.
        /// </summary>
        [ImportMany(typeof(TeilnehmerLoader))]
        List<TeilnehmerLoader> TeilnehmerImportPlugins = new List<TeilnehmerLoader>();
        [ImportMany(typeof(AufgabenLoader))]
        List<AufgabenLoader> AufgabenImportPlugins = new List<AufgabenLoader>();
        [ImportMany(typeof(TestLoader))]
        List<TestLoader> TestDataImportPlugins = new List<TestLoader>();
        [ImportMany(typeof(TaskAnalyzer))]
        List<TaskAnalyzer> TaskAnalyzers = new List<TaskAnalyzer>();
        [ImportMany(typeof(AnalyzeFilter))]
        List<AnalyzeFilter> Filters = new List<AnalyzeFilter>();
        [ImportMany(typeof(ResultVisulizer))]
        List<ResultVisulizer> Visualizer = new List<ResultVisulizer>();
        /// <summary>
        /// Besides getting menu entries, script commands are handed to the feedback dialog and
        /// serve as the lookup table for canExecuteCommand and executeCommand.
        /// </summary>
        [ImportMany(typeof(SkriptCommand))]
        private List<SkriptCommand> SkriptCommands = new List<SkriptCommand>();

        /// <summary>
        /// Variable store that plugins share through the existVar/getVar/setVar callbacks; a key is
        /// the variable name, optionally followed by "_" and an instance name, and values may be of
        /// any type.
        /// </summary>
        private Dictionary<string, object> VarList = new Dictionary<string, object>();

        /// <summary>
        /// Stays null until the New or Open command assigns it, so any handler that runs earlier
        /// and dereferences it fails.
        /// </summary>
        private EVRENO_Projekt Projekt;
        /// <summary>
        /// Last language catalog loaded from a .lng file, kept so dialogs and plugins can be given
        /// their sections of the same catalog.
        /// </summary>
        private LocalizationStorageCataloge lok_cat;

        /// <summary>
        /// Links a report visualization to the tab that shows it; it is stored in TabItem.Tag and
        /// copied into BerichtMenü.Tag, and the report menu, filter and reinvoke logic read the
        /// visualization back from there.
        /// </summary>
        class VisPageData
        {
            public object VisObject;
            public object VisIntf;
            public TabItem tabItem;
            public string Title;
        }

        /// <summary>
        /// Static command objects for the window's custom actions; the matching _Can and _Exec
        /// handlers below decide when each is enabled and what it does.
        /// </summary>
        public static RoutedCommand
            CommandRenameKompetenz = new RoutedCommand(),
            CommandWerteAufgabenAus = new RoutedCommand(),
            CommandAutoWizz = new RoutedCommand(),
            CommandDeleteKomp = new RoutedCommand(),

            CommandFeedbackSenden = new RoutedCommand(),
            CommandFeedbackDispatch = new RoutedCommand()
            ;

        /// <summary>
        /// The order matters: controls must exist before labels and menus are touched, and the
        /// plugin lists must be composed before CreateMenus and before LoadLanguage relocalizes the
        /// plugins.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Keeps the work area disabled until LadeProjekt binds a project, so no table is
            // edited without one.
            WorkArea.IsEnabled = false;

            {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                VersionLabel.Content = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();
            }

            // Gives _storage a usable value before any message lookup, even if no language file is
            // ever loaded.
            _storage = Localizer.DeriveLocStorage(this);

            // The plugin folder is found from the first command-line argument, i.e. the executable
            // path; for C:\App\app.exe the catalog scans C:\App\plugins for *.dll.
            FileInfo fi = new FileInfo(Environment.GetCommandLineArgs()[0]);
            AggregateCatalog ag = new AggregateCatalog();
            DirectoryCatalog d = new DirectoryCatalog(new DirectoryInfo(fi.DirectoryName + "\\plugins").FullName, "*.dll");
            ag.Catalogs.Add(d);
            // The container has no additional export providers, so only the plugin directory
            // supplies parts; the second ComposeParts fills the imports of the CronjobDlg
            // singleton from the same catalog.
            CompositionContainer co = new CompositionContainer(ag, new ExportProvider[0]);
            co.ComposeParts(this);
            co.ComposeParts(VelvoBex.Automatization.CronjobDlg.getInstance());

            // Both the cron dialog and the feedback dialog receive the same getDelegate, so their
            // plugins reach the same project and variable store as plugins started from the menus.
            CronjobDlg.getInstance().setCallback(new EVRENO_getDelegate(getDelegate));
            ProduceFeedbackDlg.getDelegate = new EVRENO_getDelegate(getDelegate);

            // Language entries are collected before the menus are built; CreateMenus itself does
            // not depend on them.
            CollectLanguages();

            CreateMenus();

            // A stored language file is applied only if the setting is non-empty and the file
            // still exists; otherwise the built-in texts registered in InitLocStorage remain in
            // use.
            if (Properties.Settings.Default.LanguageFile.Length > 0)
            {
                FileInfo guiLangFile = new FileInfo(Properties.Settings.Default.LanguageFile);
                if (guiLangFile.Exists)
                {
                    LoadLanguage(guiLangFile.FullName);
                }
            }
        }

        /// <summary>
        /// Fills the GUI-language submenu from the *.lng files in a "Languages" folder beside the
        /// executing assembly, and hides the submenu completely when that folder is absent.
        /// </summary>
        private void CollectLanguages()
        {
            DirectoryInfo di = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
            di = new DirectoryInfo(di.FullName + "\\Languages");
            if (!di.Exists)
            {
                setGUILanguage.Visibility = Visibility.Collapsed;
                return;
            }
            foreach (FileInfo fi in di.EnumerateFiles("*.lng"))
            {
                // Each file is parsed in full only to read its LanguageName for the menu header;
                // the full path goes into Tag so SetGuiLanguage can load it later.
                LocalizationStorageCataloge lsc = LocalizationStorageCataloge.LoadFromFile(fi.FullName, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);
                MenuItem item = new MenuItem() { Header = lsc.LanguageName, Tag = fi.FullName };
                item.Click += new RoutedEventHandler(SetGuiLanguage);
                // Inserting at Count - 2 keeps the submenu's last two existing items at the end;
                // with those two items present, the first language lands at index 0 and the next
                // one at index 1.
                setGUILanguage.Items.Insert(setGUILanguage.Items.Count - 2, item);
            }
        }

        /// <summary>
        /// Builds all plugin-driven menus; it only appends items, so callers that rebuild
        /// (LoadLanguage) must clear these menus first or entries appear twice.
        /// </summary>
        private void CreateMenus()
        {
            foreach (TeilnehmerLoader tl in TeilnehmerImportPlugins)
            {
                MenuItem item = new MenuItem();
                item.Header = tl.getMenuItemString();
                item.Tag = tl;
                item.Click += new RoutedEventHandler(TeilnehmerImportClick);
                TeilnehmerImports.Items.Add(item);
            }
            foreach (AufgabenLoader al in AufgabenImportPlugins)
            {
                MenuItem item = new MenuItem();
                item.Header = al.getMenuItemString();
                item.Tag = al;
                item.Click += new RoutedEventHandler(AufgabenImportClick);
                AufgabenImports.Items.Add(item);
            }
            foreach (TestLoader td in TestDataImportPlugins)
            {
                MenuItem item = new MenuItem();
                item.Header = td.getMenuItemString();
                item.Tag = td;
                item.Click += new RoutedEventHandler(TestDatenImportClick);
                TestImports.Items.Add(item);
            }

            // Script commands get no menu item here; they are registered with the feedback dialog
            // instead.
            foreach (SkriptCommand sc in SkriptCommands)
            {
                ProduceFeedbackDlg._AddSkriptCommantd(sc);
            }

            // One analyzer can appear in up to three menus, depending on the types its UseableFor
            // returns.
            foreach (TaskAnalyzer ta in TaskAnalyzers)
            {
                EVRENO_PluginAnalyzer_Type[] t = ta.UseableFor();
                // Test-evaluation or task-collection analyzers go into the test analysis menu and
                // run through AnalyzeTestData on the selected test.
                if (t.Contains(EVRENO_PluginAnalyzer_Type.ptTestAuswertung)
                    || t.Contains(EVRENO_PluginAnalyzer_Type.ptAufgabenCollection))
                {
                    MenuItem item = new MenuItem();
                    item.Header = ta.getMenuItemString();
                    item.Tag = ta;
                    item.Click += new RoutedEventHandler(AnalyzeTestData);
                    TestAnalyseMenu.Items.Add(item);
                }
                // Competence analyzers and both quality-diagnosis kinds share the AnalyzeKompAufg
                // handler; only the menu they are placed in differs.
                if (t.Contains(EVRENO_PluginAnalyzer_Type.ptKompAuswertung))
                {
                    MenuItem item = new MenuItem();
                    item.Header = ta.getMenuItemString();
                    item.Tag = ta;
                    item.Click += new RoutedEventHandler(AnalyzeKompAufg);
                    KompAufgAnalyse.Items.Add(item);
                }
                if (t.Contains(EVRENO_PluginAnalyzer_Type.ptKompGüteDiag) 
                    || t.Contains(EVRENO_PluginAnalyzer_Type.ptKompGüteDiagEx))
                {
                    MenuItem item = new MenuItem();
                    item.Header = ta.getMenuItemString();
                    item.Tag = ta;
                    item.Click += new RoutedEventHandler(AnalyzeKompAufg);
                    KompAufgGüte.Items.Add(item);
                }
            }

            // Each filter menu path is split on backslashes; the first segment picks the root
            // ("!report" or "!tasks", case-insensitive), middle segments become submenus and the
            // last one becomes the clickable item. Example: "!Report\Stats\Mean" yields
            // ReportFilter > Stats > Mean.
            foreach (AnalyzeFilter af in Filters)
            {
                foreach (string menu in af.MenuPaths())
                {
                    string[] parts = menu.Split('\\');
                    // Paths with a single segment, or whose first segment names neither root, are
                    // ignored without any message.
                    if (parts.Count() >= 2)
                    {
                        MenuItem start = null;
                        if (parts[0].ToLower() == "!report") start = ReportFilter;
                        else if (parts[0].ToLower() == "!tasks") start = AufgabenFilter;

                        if (start != null)
                        {
                            // Runs only over the middle segments, from index 1 to Count - 2; with
                            // three segments that is just index 1.
                            for (int i = 1; i < parts.Count() - 1; i++)
                            {
                                // An existing submenu with the same header (case-insensitive) is
                                // reused, so two filters declaring "!tasks\Stats\..." share one
                                // Stats node.
                                int it = containsMenuItem(start, parts[i]);
                                if (it >= 0)
                                {
                                    start = start.Items[it] as MenuItem;
                                }
                                else
                                {
                                    MenuItem item = new MenuItem();
                                    item.Header = parts[i];
                                    // Each new node recomputes the visibility of its direct filter
                                    // children whenever it is opened.
                                    item.SubmenuOpened += ReportFilterTreeOpen;
                                    start.Items.Add(item);
                                    start = item;
                                }
                            }
                            {
                                // The leaf carries the filter in Tag, which ReportFilterClick and
                                // ReportFilterTreeOpen read back.
                                MenuItem item = new MenuItem();
                                item.Header = parts[parts.Count() - 1];
                                item.Tag = af;
                                item.Click += new RoutedEventHandler(ReportFilterClick);
                                item.SubmenuOpened += ReportFilterTreeOpen;
                                start.Items.Add(item);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when a filter submenu opens: every direct child that carries a filter is shown only
        /// if that filter accepts the current input; intermediate nodes without a filter are left
        /// unchanged.
        /// </summary>
        private void ReportFilterTreeOpen(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;

            foreach (Object o in item.Items)
            {
                if (o is MenuItem)
                {
                    MenuItem mi = o as MenuItem;

                    AnalyzeFilter af = mi.Tag as AnalyzeFilter;
                    if (af == null) continue;

                    bool apply = true;
                    bool applyAny = false;

                    // Filters flagged for result data are tested against the report in the
                    // currently selected tab; every other filter is tested against the selected
                    // task.
                    if (af.Sources().HasFlag(EVRENO_AnalyzeFilter_Source.EVRENO_ResultData))
                    {
                        // BerichtMenü.Tag is set by WorkArea_SelectionChanged to the selected
                        // tab's VisPageData, so this reads the report of the active tab.
                        EVRENO_ResultData ard = ((BerichtMenü.Tag as VisPageData).VisIntf as EVRENO_Visualization).getResult();
                        bool c = af.isApplicable(ard);
                        apply = apply && c;
                        applyAny = applyAny || c;
                    }
                    else
                    {
                        // When no task row is selected this passes null, and the filter decides
                        // what null means.
                        EVRENO_TestTask aufg = (AufgabenTabelle.SelectedItem) as EVRENO_TestTask;
                        bool c = af.isApplicable(aufg);
                        apply = apply && c;
                        applyAny = applyAny || c;
                    }
                    mi.Visibility = apply ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Runs the clicked filter. The result-data flag is checked first, so a filter flagged for
        /// both sources is treated as a report filter.
        /// </summary>
        private void ReportFilterClick(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            AnalyzeFilter af = item.Tag as AnalyzeFilter;
            if (af == null)
            {
                MessageBox.Show(_storage.GetLocalMessage("err1"), _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (af.Sources().HasFlag(EVRENO_AnalyzeFilter_Source.EVRENO_ResultData))
            {
                VisPageData vpd = (BerichtMenü.Tag)as VisPageData;
                // The report filter gets the current result, an index of -1 and the
                // visualization's unique ID; a non-null result is pushed back into that same
                // visualization instead of opening a new tab.
                EVRENO_ResultData ard = (vpd.VisIntf as EVRENO_Visualization).getResult();
                string UID = (vpd.VisIntf as EVRENO_Visualization).UniqueID();
                EVRENO_ResultData res = af.Execute(ard, -1, UID, new EVRENO_getDelegate(getDelegate));
                if (res != null)
                {
                    (vpd.VisIntf as EVRENO_Visualization).InvokeResults(res);
                }
            }
            else if (af.Sources().HasFlag(EVRENO_AnalyzeFilter_Source.EVRENO_Task))
            {
                // Task filters receive the selected task together with its ID, or null and -1 when
                // no row is selected; their return value is not used.
                EVRENO.EVRENO_TestTask aufg = (AufgabenTabelle.SelectedItem as EVRENO.EVRENO_TestTask);
                af.Execute(aufg, (aufg != null) ? aufg.ID : -1, new EVRENO_getDelegate(getDelegate));
            }
        }

        /// <summary>
        /// Returns the index of the first child MenuItem whose string header equals Name ignoring
        /// case, or -1; non-MenuItem children are skipped and a non-string header compares as "".
        /// </summary>
        private int containsMenuItem(MenuItem p, string Name)
        {
            for (int i = 0; i < p.Items.Count; i++)
            {
                if (p.Items[i] is MenuItem)
                {
                    if (((p.Items[i] as MenuItem).Header as string ?? "").ToLower() == Name.ToLower())
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private object RunSkript(params object[] Params)
        {
            return 0;
        }

        /// <summary>
        /// First throws InvalidOperationException when no task has this ID, unlike the competence
        /// lookups below, which return null.
        /// </summary>
        private EVRENO.EVRENO_TestTask getTaskByID(Int32 id)
        {
            return Projekt.Aufgaben.First(a => a.ID == id);
        }

        /// <summary>
        /// Like getTaskByID, this throws when no participant has the ID.
        /// </summary>
        private EVRENO.EVRENO_Teilnehmer getTeilnehmerById(Int32 id)
        {
            return Projekt.Teilnehmer.First(a => a.ID == id);
        }

        private EVRENO.EVRENO_Kompetenz getKompById(Int32 id)
        {
            return Projekt.Kompetenzen.FirstOrDefault(a => a.ID == id);
        }

        /// <summary>
        /// The name comparison ignores case by lowercasing both sides; the first match in list
        /// order is returned, or null.
        /// </summary>
        private EVRENO.EVRENO_Kompetenz getKompByName(String name)
        {
            return Projekt.Kompetenzen.FirstOrDefault(a => a.Name.ToLower() == name.ToLower());
        }

        /// <summary>
        /// The array returned is a snapshot; later additions to the project list do not show up in
        /// it.
        /// </summary>
        private EVRENO.EVRENO_Kompetenz[] getKompetenzen()
        {
            return Projekt.Kompetenzen.ToArray();
        }

        private EVRENO.EVRENO_Task[] getTaskTypes()
        {
            return Projekt.AufgabenTypen.ToArray();
        }

        private EVRENO.EVRENO_TestTask[] getTasks()
        {
            return Projekt.Aufgaben.ToArray();
        }

        /// <summary>
        /// Returns the entry that the task list's AddNew creates, so the task is already in the
        /// project when the plugin receives it.
        /// </summary>
        private EVRENO.EVRENO_TestTask newTask()
        {
            return Projekt.Aufgaben.AddNew();
        }

        /// <summary>
        /// True when at least one script command has exactly this name; the comparison is
        /// case-sensitive and the loop checks every command.
        /// </summary>
        private bool canExecuteCommand(string cmdName)
        {
            bool c = false;
            foreach (SkriptCommand cmd in SkriptCommands)
            {
                c |= cmd.getCommandName() == cmdName;
            }
            return c;
        }

        /// <summary>
        /// Tries the commands in composition order; only those with the right name that accept the
        /// command line run, and the first non-null result ends the search. Null means nothing
        /// matched or every match returned null.
        /// </summary>
        private object executeCommand(string cmdName, string CommandLine)
        {
            object o = null;
            foreach (SkriptCommand cmd in SkriptCommands)
            {
                if (cmd.getCommandName() == cmdName && cmd.canUseCommandLine(CommandLine))
                {
                    o = cmd.executeCommand(CommandLine, new EVRENO_getDelegate(getDelegate));
                    if (o != null) break;
                }
            }
            return o;
        }

        /// <summary>
        /// Converts every project data entry into the flat TestDataSet form that plugins receive.
        /// </summary>
        private TestDataSet[] GetDataCore()
        {
            return Projekt.Data.Select(x => x.getDataSet()).ToArray();
        }

        /// <summary>
        /// Replaces all project data. IDs are resolved against the current participants and tasks;
        /// an unknown ID becomes a null reference instead of an error, so a set with Teilnehmer 7
        /// when no participant 7 exists is kept with no participant.
        /// </summary>
        private void SetDataCore(TestDataSet[] data)
        {
            Projekt.Data.Clear();
            foreach (TestDataSet dataSet in data)
            {
                EVRENO.EVRENO_TestData td = new EVRENO.EVRENO_TestData(Projekt);
                td.Punkte = dataSet.Punkte;
                if (Projekt.Teilnehmer.Any(x => x.ID == dataSet.Teilnehmer))
                    td.teilnehmer = Projekt.Teilnehmer.First(x => x.ID == dataSet.Teilnehmer);
                else
                    td.teilnehmer = null;

                if (Projekt.Aufgaben.Any(x => x.ID == dataSet.Aufgaben))
                    td.aufgaben = Projekt.Aufgaben.First(x => x.ID == dataSet.Aufgaben);
                else
                    td.aufgaben = null;
                td.Versuch = dataSet.Versuch;
                Projekt.Data.Add(td);
            }
        }

        /// <summary>
        /// Same conversion as SetDataCore, but appends to the existing data without clearing it.
        /// </summary>
        private void AppendDataToCore(TestDataSet[] data)
        {
            foreach (TestDataSet dataSet in data)
            {
                EVRENO.EVRENO_TestData td = new EVRENO.EVRENO_TestData(Projekt);
                td.Punkte = dataSet.Punkte;
                if (Projekt.Teilnehmer.Any(x => x.ID == dataSet.Teilnehmer))
                    td.teilnehmer = Projekt.Teilnehmer.First(x => x.ID == dataSet.Teilnehmer);
                else
                    td.teilnehmer = null;

                if (Projekt.Aufgaben.Any(x => x.ID == dataSet.Aufgaben))
                    td.aufgaben = Projekt.Aufgaben.First(x => x.ID == dataSet.Aufgaben);
                else
                    td.aufgaben = null;
                td.Versuch = dataSet.Versuch;
                Projekt.Data.Add(td);
            }
        }

        /// <summary>
        /// Opens a new visualization for the result; it returns true even when VisualizeData shows
        /// nothing.
        /// </summary>
        private bool InvokeResult(string titel, EVRENO_ResultData data)
        {
            VisualizeData(data, titel);
            return true;
        }

        /// <summary>
        /// Each flag forces the bound list to refresh its views; flags can be combined, and the
        /// Berichte flag currently triggers no refresh.
        /// </summary>
        private void UpdateUIElementes(EVRENO.Contracts.EVRENO_UpdateUIVis uiElements)
        {
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.Aufgaben))
            {
                Projekt.Aufgaben.ResetBindings();
            }
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.AufgabenTypen))
            {
                Projekt.AufgabenTypen.ResetBindings();
            }
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.Berichte))
            {

            }
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.Kriterien))
            {
                Projekt.Kompetenzen.ResetBindings();
            }
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.teilnehmer))
            {
                Projekt.Teilnehmer.ResetBindings();
            }
            if (uiElements.HasFlag(EVRENO.Contracts.EVRENO_UpdateUIVis.Tests))
            {
                Projekt.Tests.ResetBindings();
            }
        }

        /// <summary>
        /// Plugins may call this from worker threads, so the dialog is shown on the UI thread
        /// through the blocking Dispatcher.Invoke and the chosen path is returned after it closes,
        /// or null if it was cancelled.
        /// </summary>
        private string OpenFileDialog(EVRENO.Contracts.EVRENO_DialogTyp typ, string Title, string Filter)
        {
            string ret = null;
            Dispatcher.Invoke(new Action(() =>
                {
                    ret = _OpenFileDialog(typ, Title, Filter);
                }));
            return ret;
        }

        /// <summary>
        /// FileOpen takes precedence when both flags are set; with neither flag the result is null.
        /// Multiple selections are joined with ";" and the trailing separator is cut off, e.g.
        /// "a.csv;b.csv".
        /// </summary>
        private string _OpenFileDialog(EVRENO.Contracts.EVRENO_DialogTyp typ, string Title, string Filter)
        {
            bool multiselect = typ.HasFlag(EVRENO_DialogTyp.MultiSelect);
            string res = null;
            if (typ.HasFlag(EVRENO_DialogTyp.FileOpen))
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Title = Title;
                ofd.Filter = Filter;
                ofd.Multiselect = multiselect;
                if (ofd.ShowDialog() ?? false)
                {
                    if (multiselect)
                    {
                        res = "";
                        foreach (string i in ofd.FileNames)
                        {
                            res += i + ";";
                        }
                        res = res.Substring(0, res.Length - 1);
                    }
                    else
                    {
                        res = ofd.FileName;
                    }
                }
            }
            else if (typ.HasFlag(EVRENO_DialogTyp.FileSave))
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = Title;
                sfd.Filter = Filter;
                // A confirmed save dialog with the multi-select flag returns all its FileNames
                // joined in the same ";" form as the open dialog.
                if (sfd.ShowDialog() ?? false)
                {
                    if (multiselect)
                    {
                        res = "";
                        foreach (string i in sfd.FileNames)
                        {
                            res += i + ";";
                        }
                        res = res.Substring(0, res.Length - 1);
                    }
                    else
                    {
                        res = sfd.FileName;
                    }
                }
            }
            return res;

        }

        /// <summary>
        /// Blocking UI-thread wrapper around ReinvokeResult, handed to plugins as the reinvoke
        /// callback.
        /// </summary>
        private bool AsyncReinvokeResult(string uid, EVRENO_ResultData data)
        {
            bool ret = false;
            Dispatcher.Invoke(new Action(() =>
                {
                    ret = ReinvokeResult(uid, data);
                }));
            return ret;
        }

        /// <summary>
        /// Blocking UI-thread wrapper around InvokeResult, handed to plugins as the invoke-result
        /// callback.
        /// </summary>
        private bool AsyncInvokeResult(string title, EVRENO_ResultData data)
        {
            bool ret = false;
            Dispatcher.Invoke(new Action(() => 
            {
                ret = InvokeResult(title, data);
            }));
            return ret;
        }

        /// <summary>
        /// Finds the report tab whose visualization has the given unique ID and pushes new data
        /// into it. Tabs from index 5 on are report tabs, the same boundary
        /// WorkArea_SelectionChanged uses; with several matches the last one wins.
        /// </summary>
        private bool ReinvokeResult(string uid, EVRENO_ResultData data)
        {
            VisPageData vpd = null;
            for (int i = 5; i < WorkArea.Items.Count; i++)
            {
                VisPageData va = (WorkArea.Items[i] as TabItem).Tag as VisPageData;
                if (((va.VisIntf as EVRENO_Visualization).UniqueID()) == uid)
                {
                    vpd = va;
                }
            }
            // Returns false both when no tab matches and when data is null, so callers cannot tell
            // these cases apart.
            if (vpd == null)
                return false;
            
            if (data != null)
            {
                (vpd.VisIntf as EVRENO_Visualization).InvokeResults(data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Central callback table for plugins: each callback type yields a delegate bound to this
        /// window, and unknown types return null.
        /// </summary>
        private Delegate getDelegate(EVRENO_CallbackTypes callbackType)
        {
            switch (callbackType)
            {
                case EVRENO_CallbackTypes.ptgetTaskById:
                    // The string names must match the private methods above exactly; renaming one
                    // makes CreateDelegate throw when a plugin asks for that callback.
                    return Delegate.CreateDelegate(typeof(EVRENO_getTaskById), this, "getTaskByID");
                case EVRENO_CallbackTypes.ptgetTeilnehmerById:
                    return Delegate.CreateDelegate(typeof(EVRENO_getTeilnehmerById), this, "getTeilnehmerById");
                case EVRENO_CallbackTypes.ptgetKompById:
                    return Delegate.CreateDelegate(typeof(EVRENO_getKompetenzByID), this, "getKompById");
                case EVRENO_CallbackTypes.ptgetKompByName:
                    return Delegate.CreateDelegate(typeof(EVRENO_getKompetenzByName), this, "getKompByName");
                case EVRENO_CallbackTypes.ptgetKomps:
                    return Delegate.CreateDelegate(typeof(EVRENO_enumKompetenz), this, "getKompetenzen");

                case EVRENO_CallbackTypes.ptgetTaskTypes:
                    return Delegate.CreateDelegate(typeof(EVRENO_getTaskTypes), this, "getTaskTypes");
                case EVRENO_CallbackTypes.ptaddNewTaskType:
                    // Adding a task type goes straight to the project list's AddNew, so the new
                    // type is part of the project immediately.
                    return Delegate.CreateDelegate(typeof(EVRENO_addNewTaskType), this, new Func<EVRENO_Task>(() => Projekt.AufgabenTypen.AddNew()).Method);
                case EVRENO_CallbackTypes.ptgetTasks:
                    return Delegate.CreateDelegate(typeof(EVRENO_getTasks), this, "getTasks");
                case EVRENO_CallbackTypes.ptnewTask:
                    return Delegate.CreateDelegate(typeof(EVRENO_NewTask), this, "newTask");
                case EVRENO_CallbackTypes.ptcanExecuteCmd:
                    return Delegate.CreateDelegate(typeof(EVRENO_canExecuteCommand), this, "canExecuteCommand");
                case EVRENO_CallbackTypes.ptExecuteCmd:
                    return Delegate.CreateDelegate(typeof(EVRENO_ExecuteCommand), this, "executeCommand");
                case EVRENO_CallbackTypes.ptgetDataCore:
                    return Delegate.CreateDelegate(typeof(EVRENO_GetDataCore), this, "GetDataCore");
                case EVRENO_CallbackTypes.ptsetDataCore:
                    return Delegate.CreateDelegate(typeof(EVRENO_SetDataCore), this, "SetDataCore");
                case EVRENO_CallbackTypes.ptappendDataCore:
                    // Appending uses the same delegate type as set, so plugins tell the two apart
                    // only by the callback type they requested.
                    return Delegate.CreateDelegate(typeof(EVRENO_SetDataCore), this, "AppendDataToCore");
                case EVRENO_CallbackTypes.ptInvokeResult:
                    return Delegate.CreateDelegate(typeof(EVRENO_InvokeResult), this, "AsyncInvokeResult");
                case EVRENO_CallbackTypes.ptReinvokeResult:
                    return Delegate.CreateDelegate(typeof(EVRENO_InvokeResult), this, "AsyncReinvokeResult");
                case EVRENO_CallbackTypes.ptUpdateUI:
                    return Delegate.CreateDelegate(typeof(EVRENO_UpdateUI), this, "UpdateUIElementes");
                case EVRENO_CallbackTypes.ptexistsVar:
                    // The key is the name, plus "_" and the instance when the instance is
                    // non-empty: ("count", "3") gives "count_3", while ("count", null) and
                    // ("count", "") both give "count". ("a_b", null) and ("a", "b") therefore
                    // refer to the same entry.
                    return Delegate.CreateDelegate(typeof(EVRENO_existsVar), this, new Func<string, string, bool>((a, inst) =>
                    {
                        return VarList.ContainsKey(a + ((inst != null && inst.Length > 0) ? ("_" + inst) : ""));
                    }).Method);
                case EVRENO_CallbackTypes.ptgetVar:
                    return Delegate.CreateDelegate(typeof(EVRENO_getVar), this, new Func<string, string, object>((a, inst) =>
                    {
                        // A missing key returns null, the same as a stored null, so plugins that
                        // need the difference should ask existsVar first.
                        if (!VarList.ContainsKey(a + ((inst != null && inst.Length > 0) ? ("_" + inst) : ""))) return null;
                        return VarList[a + ((inst != null && inst.Length > 0) ? ("_" + inst) : "")];
                    }).Method);
                case EVRENO_CallbackTypes.ptsetVar:
                    return Delegate.CreateDelegate(typeof(EVRENO_setVar), this, new Action<string, string, object>((varname, inst, o) =>
                    {
                        // Setting either overwrites the existing value or adds the key, so it
                        // never fails on duplicates.
                        if (VarList.ContainsKey(varname + ((inst != null && inst.Length > 0) ? ("_" + inst) : "")))
                        {
                            VarList[varname + ((inst != null && inst.Length > 0) ? ("_" + inst) : "")] = o;
                        }
                        else
                        {
                            VarList.Add(varname + ((inst != null && inst.Length > 0) ? ("_" + inst) : ""), o);
                        }
                    }).Method);
                case EVRENO_CallbackTypes.ptStatusCommunicator:
                    // Each request creates a new StatusComClass over the same status bar.
                    return Delegate.CreateDelegate(typeof(EVRENO_CreateStatusCommunicator), this, new Func<StatusCommunicator>(() => 
                    {
                        return new StatusComClass(statusBar);
                    }).Method);
                case EVRENO_CallbackTypes.ptFileDialog:
                    return Delegate.CreateDelegate(typeof(EVRENO_FileDialog), this, "OpenFileDialog");
                case EVRENO_CallbackTypes.ptShowMessage:
                    return Delegate.CreateDelegate(typeof(EVRENO_ShowMessage), this, "ShowMessage");
                case EVRENO_CallbackTypes.ptGetFilters:
                    // Returns a copy of the filter list as an array, so plugins cannot change the
                    // window's own list.
                    return Delegate.CreateDelegate(typeof(EVRENO_getFilters), this, new Func<AnalyzeFilter[]>(() =>
                    {
                        return Filters.ToArray();
                    }).Method);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows a message box on the UI thread and converts the plugin enums to and from the WPF
        /// enums by casting, so their numeric values must line up with MessageBoxButton,
        /// MessageBoxImage and MessageBoxResult.
        /// </summary>
        private EVRENO_MessageBoxResult ShowMessage(String Title, String Message, EVRENO_MessageBoxButton Button, EVRENO_MessageBoxImage Image)
        {
            EVRENO_MessageBoxResult ret = EVRENO_MessageBoxResult.None;
            this.Dispatcher.Invoke(new Action(() =>
            {
                ret = (EVRENO_MessageBoxResult)MessageBox.Show(Message, Title, (MessageBoxButton)Button, (MessageBoxImage)Image);
            }));
            return ret;
        }

        /// <summary>
        /// Runs the clicked analyzer on the test selected in the tree; it does nothing when the
        /// sender is not a menu item or no test is selected.
        /// </summary>
        private void AnalyzeTestData(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item == null) return;
            TaskAnalyzer att = item.Tag as TaskAnalyzer;

            EVRENO.EVRENO_Test test = TestView.SelectedItem as EVRENO.EVRENO_Test;
            if (test == null) return;

            int[] aufId = test.Aufgaben.Select(a => a.ID).ToArray();
            int[] teilId = test.Teilnehmer.Select(a => a.ID).ToArray();


            // Data rows are filtered only by the test's task IDs and must have both references
            // set; rows of participants outside the test are still included if they belong to one
            // of its tasks.
            TestDataSet[] data = Projekt.Data.Where(a => a.aufgaben != null && a.teilnehmer != null && aufId.Contains(a.aufgaben.ID)).Select(a => new TestDataSet()
            {
                Aufgaben = a.aufgaben.ID,
                Teilnehmer = a.teilnehmer.ID,
                Punkte = a.Punkte,
                Versuch = a.Versuch
            }).ToArray();


            // The analyzer runs synchronously on the UI thread; the report title is the localized
            // "Bericht" followed by ": " and the test name.
            EVRENO_ResultData erg = att.AnalyzeTestTasks(aufId, teilId, data, new EVRENO_getDelegate(getDelegate));
            string Name = _storage.GetLocalMessage("Bericht") + ": " + test.Name;

            VisualizeData(erg, Name);
        }

        /// <summary>
        /// Expects a six-element array: analyzer, task IDs, participant IDs, data, title and
        /// progress bar. The result array holds the analysis result, the title and the progress
        /// bar, in that order, for AnalyzeKompAufg and AnalyzeKompWorker_RunWorkerCompleted.
        /// </summary>
        private void AnalyzeKompWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];
            TaskAnalyzer Analyzer = args[0] as TaskAnalyzer;
            int[] Aufgaben = args[1] as int[];
            int[] Teilnehmer = args[2] as int[];
            TestDataSet[] Data = args[3] as TestDataSet[];

            EVRENO_ResultData erg = Analyzer.AnalyzeTestTasks(Aufgaben, Teilnehmer, Data, new EVRENO_getDelegate(getDelegate));

            e.Result = new object[] { erg, args[4], args[5] };
        }

        /// <summary>
        /// Two ways lead to an analysis: with a competence selected its tasks are analyzed; with
        /// none selected, only an extended quality-diagnosis analyzer that accepts empty data runs,
        /// with empty arrays and its plugin name as title. Any other case returns without feedback.
        /// </summary>
        private void AnalyzeKompAufg(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item == null) return;
            TaskAnalyzer att = item.Tag as TaskAnalyzer;

            object[] para = new object[] { };

            EVRENO_Kompetenz kk = null;
            if ((kk = KompList.SelectedItem as EVRENO_Kompetenz) != null)
            {
                if (att.UseableFor().Contains(EVRENO_PluginAnalyzer_Type.ptKompGüteDiagEx))
                {
                    att.getExtendendIntf().needSTAThread();
                }

                // The competence's task IDs define both which data rows are taken and the task
                // list passed to the analyzer.
                int[] aufId = kk.AufgabenIDs;

                TestDataSet[] data = Projekt.Data.Where(a => a != null && a.aufgaben != null && a.teilnehmer != null && aufId.Contains(a.aufgaben.ID))
                                                       .Select(a => new TestDataSet()
                                                       {
                                                           Aufgaben = a.aufgaben.ID,
                                                           Teilnehmer = a.teilnehmer.ID,
                                                           Punkte = a.Punkte,
                                                           Versuch = a.Versuch
                                                       }).ToArray();
                // Participants are kept in project order but only if they have at least one data
                // row; with participants 1, 2, 3 and rows only for 1 and 3, teilId is {1, 3}.
                int[] teilId = Projekt.Teilnehmer.Select(a => a.ID).Where(a => data.Any(b => b.Teilnehmer == a)).ToArray();
                // The indeterminate progress bar stays in the status bar until one of the paths
                // below removes it.
                ProgressBar pb = new ProgressBar() { IsIndeterminate = true, Margin = new Thickness(-8), Width = 40, Height = 10 };
                statusBar.Children.Add(pb);
                para = new object[] { att, aufId, teilId, data, kk.Name, pb };
                
            }
            else if (att.UseableFor().Contains((EVRENO_PluginAnalyzer_Type.ptKompGüteDiagEx)))
            {
                att.getExtendendIntf().needSTAThread();
                if (att.getExtendendIntf().canUseEmptyData())
                {
                    ProgressBar pb = new ProgressBar() { IsIndeterminate = true, Margin = new Thickness(-8), Width = 40, Height = 10 };
                    statusBar.Children.Add(pb);
                    string Name = att.getPluginName();
                    para = new object[] { att, new int[0], new int[0], new TestDataSet[0], Name, pb };
                }
                else return;
            }
            else
            {
                return;
            }

            // Guards against para still being the empty array it was initialised with.
            if (para.Count() != 6)
            {
                return;
            }

            // The DoWork and completion handlers are called directly with hand-built event
            // arguments, so the analysis runs on the UI thread and blocks it until done.
            DoWorkEventArgs dw = new DoWorkEventArgs(para);
            AnalyzeKompWorkerDoWork(null, dw);

            // A null analysis result removes the progress bar and produces no report.
            if (dw.Result != null && (dw.Result as object[])[0] == null) 
            {
                ProgressBar pb1 = (dw.Result as object[])[2] as ProgressBar;
                statusBar.Children.Remove(pb1);
                return;
            }

            RunWorkerCompletedEventArgs e2 = new RunWorkerCompletedEventArgs(dw.Result, null, false);

            AnalyzeKompWorker_RunWorkerCompleted(null, e2);
        }

        /// <summary>
        /// Shows the result under the localized "Bericht: " plus the title passed through, then
        /// removes the progress bar carried in the result array.
        /// </summary>
        private void AnalyzeKompWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EVRENO_ResultData erg = (e.Result as object[])[0] as EVRENO_ResultData;

            VisualizeData(erg, _storage.GetLocalMessage("Bericht") + ": " + (e.Result as object[])[1]);

            ProgressBar pb = (e.Result as object[])[2] as ProgressBar;
            statusBar.Children.Remove(pb);
        }

        /// <summary>
        /// Chooses the visualization type from the result's runtime type: AnalyzerResult means test
        /// evaluation, EmptyResult means the empty-result view, and anything else stays unknown.
        /// EmptyResult is checked second, so it wins if a result is both.
        /// </summary>
        public void VisualizeData(EVRENO_ResultData data, string title)
        {
            EVRENO_PluginVisulizer_Type visTyp = EVRENO_PluginVisulizer_Type.ptvUnkown;

            if (data is AnalyzerResult)
            {
                visTyp = EVRENO_PluginVisulizer_Type.ptvTestAuswertung;
            }
            if (data is EmptyResult)
            {
                // An empty result that does not ask for an alert is dropped silently.
                if (!(data as EmptyResult).ShowAlert) return;
                visTyp = EVRENO_PluginVisulizer_Type.ptvEmptyResult;
            }

            // Candidates are visualizers that declare this type or ptvAll; only the first in
            // composition order is used, so plugin load order decides among several matches.
            ResultVisulizer[] vis = Visualizer.Where(d => d.UseableFor().Contains(visTyp) || d.UseableFor().Contains(EVRENO_PluginVisulizer_Type.ptvAll)).ToArray();

            if (vis.Count() == 0)
            {
                MessageBox.Show(_storage.GetLocalMessage("err2"), _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            EVRENO_Visualization vResult = vis[0].Visualize(data, new EVRENO_getDelegate(getDelegate));
            // Only WPF visualizations are shown; any other visualization object, or a presentation
            // mode other than tabbed or window, leaves the result unshown.
            if ((vResult is EVRENO_WPFVisualization))
            {
                EVRENO_WPFVisualization wv = (vResult as EVRENO_WPFVisualization);
                object o = wv.getVisual();
                if (wv.PreferedPresentationModes() == EVRENO_Visualization_PresentationMode.pmTabbed)
                {
                    // The VisPageData in Tag is what ReinvokeResult, the report menu and the
                    // filters later use to find this visualization again.
                    VisPageData vpd = new VisPageData();
                    vpd.VisObject = o;
                    vpd.VisIntf = wv;
                    TabItem ti = new TabItem();
                    vpd.tabItem = ti;
                    ti.Tag = vpd;
                    vpd.Title = title;
                    ti.Header = title;
                    ti.Content = o as UIElement;
                    // New report tabs are appended after the fixed tabs, so they always sit at
                    // index 5 or higher.
                    WorkArea.Items.Add(ti);
                }
                else if (wv.PreferedPresentationModes() == EVRENO_Visualization_PresentationMode.pmWindow)
                {
                    // Window mode opens a separate tool window sized by the plugin's bounds and
                    // titled by the plugin; such windows are not tracked, so ReinvokeResult cannot
                    // reach them.
                    Window w = new Window();
                    Size s = wv.getBounds();
                    w.Width = s.Width;
                    w.Height = s.Height;
                    w.Content = o as UIElement;
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    w.WindowStyle = WindowStyle.ToolWindow;
                    w.Title = wv.getTitle();
                    w.Tag = wv;
                    w.Show();
                }
            }
        }

        /// <summary>
        /// Closes a report tab: it requires the selected tab to have a Tag and removes the tab
        /// recorded in the VisPageData held by the clicked menu item's Tag.
        /// </summary>
        private void CloseBericht(object sender, RoutedEventArgs e)
        {

            if ((WorkArea.SelectedItem as TabItem).Tag != null)
            {
                VisPageData vpd = (sender as MenuItem).Tag as VisPageData;
                if (vpd == null) return;
                WorkArea.Items.Remove(vpd.tabItem);
            }

        }

        /// <summary>
        /// Turns an imported test into project objects: participants are matched by Kennung and
        /// tasks by name, and missing ones are created after at most one confirmation per kind.
        /// </summary>
        private void ImportTestData(EVRENO.Contracts.EVRENO_TestData data)
        {
            // The test is added up front and removed again if the user declines; participants or
            // tasks already created earlier in the same run stay in the project.
            EVRENO_Test test = Projekt.Tests.AddNew();
            bool fc = false;
            bool fc2 = false;
            for (int i = 0; i < data.TeilnehmerKennungen.Count(); i++)
            {
                string s = data.TeilnehmerKennungen[i];
                EVRENO_Teilnehmer teil = null;
                if (Projekt.Teilnehmer.Any(b => b.Kennung == s))
                {
                    teil = Projekt.Teilnehmer.First(b => b.Kennung == s);
                }

                if (teil == null)
                {
                    // Only the first unknown participant triggers the question; after a Yes all
                    // further unknown IDs are created without asking.
                    if (fc == false)
                    {
                        if (MessageBox.Show(_storage.GetLocalMessage("err3_1") + s + _storage.GetLocalMessage("err3_2"),
                                            _storage.GetLocalMessage("Warning"),
                                            MessageBoxButton.YesNoCancel)
                            != MessageBoxResult.Yes)
                        {
                            Projekt.Tests.Remove(test);
                            return;
                        }
                        
                        fc = true;
                    }
                    teil = Projekt.Teilnehmer.AddNew();
                    teil.Kennung = s;
                    teil.Name = s;
                }

                test.Teilnehmer.Add(teil);
                // Erster records the attempt date from the same position i as the participant ID,
                // so both import arrays must be equally long.
                test.Erster.Add(teil.Kennung, data.VersuchDatum[i]);
            }

            for (int i = 0; i < data.AufgabenNamen.Count(); i++)
            {
                string s = data.AufgabenNamen[i];
                EVRENO_TestTask aufg = null;
                if (Projekt.Aufgaben.Any(b => b.Name == s))
                {
                    aufg = Projekt.Aufgaben.First(b => b.Name == s);
                }

                if (aufg == null)
                {
                    if (fc2 == false)
                    {
                        if (MessageBox.Show(_storage.GetLocalMessage("err4_1") + s + _storage.GetLocalMessage("err4_2"),
                                            _storage.GetLocalMessage("Warning"),
                                            MessageBoxButton.YesNoCancel)
                            != MessageBoxResult.Yes)
                        {
                            Projekt.Tests.Remove(test);
                            return;
                        }
                        fc2 = true;
                    }
                    
                    // Unknown tasks are created with only a name; their type, description and
                    // maximum stay at whatever AddNew sets.
                    aufg = Projekt.Aufgaben.AddNew();
                    aufg.Name = s;
                }

                test.Aufgaben.Add(aufg);
            }

            test.Name = data.Name;
            test.Beschreibung = data.Beschreibung;

            // The bindings are refreshed before the data rows are added, because those rows do not
            // change the test list.
            Projekt.Tests.ResetBindings();

            // In imported test data, Aufgaben and Teilnehmer are positions within the file's name
            // lists rather than project IDs; tds.Aufgaben = 2 means the third entry of
            // AufgabenNamen, which is why they index the test's lists.
            foreach (TestDataSet tds in data.Data)
            {
                EVRENO.EVRENO_TestData td = new EVRENO.EVRENO_TestData(Projekt);
                td.aufgaben = test.Aufgaben[tds.Aufgaben];
                td.teilnehmer = test.Teilnehmer[tds.Teilnehmer];
                td.Punkte = tds.Punkte;
                td.Versuch = tds.Versuch;
                Projekt.Data.Add(td);
            }
        }

        /// <summary>
        /// Imports one or more test files with the clicked loader; the first file the loader
        /// rejects stops the whole run with an error, while files imported before it stay imported.
        /// </summary>
        private void TestDatenImportClick(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            TestLoader com = item.Tag as TestLoader;

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = _storage.GetLocalMessage("testdataimport") + "-> " + com.getPluginName();
            ofd.Filter = com.getFileFilterString();
            ofd.Multiselect = true;


            if (ofd.ShowDialog() ?? false)
            {
                foreach (String fn in ofd.FileNames)
                {
                    FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    // canUseForFile may read from the stream, so it is rewound to position 0
                    // before the actual import, or reopened if it can no longer be read.
                    if (!com.canUseForFile(fs))
                    {
                        fs.Close();
                        MessageBox.Show(_storage.GetLocalMessage("err5") + fn, _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (fs.CanRead)
                    {
                        fs.Position = 0;
                    }
                    else
                    {
                        fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    }
                    EVRENO.Contracts.EVRENO_TestData data = com.ImportTest(fs);
                    fs.Close();
                    // Files for which the loader returns null are skipped silently.
                    if (data == null) continue;
                    // A missing or empty test name is replaced by the file name without extension,
                    // e.g. "klasse7a.csv" becomes "klasse7a".
                    if ((data.Name ?? "").Length == 0)
                    {
                        FileInfo fi = new FileInfo(fn);
                        data.Name = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
                    }
                    ImportTestData(data);
                }
            }
        }

        /// <summary>
        /// Returns the task type with exactly this name, or creates and adds one with an empty
        /// description, so an imported task always ends up with a type.
        /// </summary>
        private EVRENO_Task getTaskByName(String name)
        {
            if (Projekt.AufgabenTypen.Any(a => a.Name == name))
            {
                return Projekt.AufgabenTypen.First(a => a.Name == name);
            }

            EVRENO_Task ret = Projekt.AufgabenTypen.AddNew();
            ret.Name = name;
            ret.Beschreibung = "";

            return ret;
        }

        /// <summary>
        /// Imports tasks from one or more files; only names not yet in the project are added, so
        /// importing a file twice creates no duplicates.
        /// </summary>
        private void AufgabenImportClick(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            AufgabenLoader taskLoader = item.Tag as AufgabenLoader;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.Title = _storage.GetLocalMessage("TaskImport") + "-> " + taskLoader.getPluginName();
            ofd.Filter = taskLoader.getFileFilterString();

            if (ofd.ShowDialog() ?? false)
            {
                foreach (String fn in ofd.FileNames)
                {
                    FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    if (!taskLoader.canUseForFile(fs))
                    {
                        fs.Close();
                        MessageBox.Show(_storage.GetLocalMessage("err5") + fn, _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (fs.CanRead)
                    {
                        fs.Position = 0;
                    }
                    else
                    {
                        fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    }
                    EVRENO.Contracts.EVRENO_TestTaskData[] data = taskLoader.ImportAufgaben(fs);
                    fs.Close();
                    
                    // New IDs continue after the highest existing one: with task IDs 3 and 8 the
                    // next tasks get 9 and 10; an empty list starts at 1. The start value is
                    // recomputed for each file.
                    int max_Id = 1;
                    if (Projekt.Aufgaben.Count > 0)
                    {
                        max_Id = Projekt.Aufgaben.Max(a => a.ID) + 1;
                    }
                    foreach (EVRENO.Contracts.EVRENO_TestTaskData tsk in data)
                    {
                        if (!Projekt.Aufgaben.Any(a => a.Name == tsk.Name))
                        {
                            EVRENO.EVRENO_TestTask t = new EVRENO.EVRENO_TestTask(Projekt);
                            t.ID = max_Id++;
                            t.Beschreibung = tsk.Beschreibung;
                            t.Maximal = tsk.Maximal;
                            t.Name = tsk.Name;
                            t.Aufgabe = getTaskByName(tsk.AufgabenTyp);
                            
                            Projekt.Aufgaben.Add(t);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The button's Tag holds the task ID; the dialog edits the type by reference, and it is
        /// stored and the table refreshed only if the dialog returns true.
        /// </summary>
        private void ChangeAufgabenTyp(object sender, RoutedEventArgs e)
        {
            object tag = (sender as Button).Tag;
            if(tag == null) return;
            int id = (int)tag;
            // First throws if no task has this ID; the index is then used so the change is written
            // back through the list.
            int num = Projekt.Aufgaben.IndexOf(Projekt.Aufgaben.First(a => a.ID == id));
            EVRENO_Task AufgTyp = Projekt.Aufgaben[num].Aufgabe;

            if (SelectAufgabenTyp.Show(Projekt, ref AufgTyp) ?? false)
            {
                Projekt.Aufgaben[num].Aufgabe = AufgTyp;
                Projekt.Aufgaben.ResetBindings();
            }
        }

        /// <summary>
        /// Imports participants from a single file; entries whose Kennung already exists are
        /// skipped, and the loader's objects are added directly with fresh IDs above the current
        /// maximum.
        /// </summary>
        private void TeilnehmerImportClick(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            TeilnehmerLoader teiLoader = item.Tag as TeilnehmerLoader;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = _storage.GetLocalMessage("UserImport") + "-> " + teiLoader.getPluginName();
            ofd.Filter = teiLoader.getFileFilterString();

            if (ofd.ShowDialog() ?? false)
            {
                FileStream fs = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read);
                if (!teiLoader.canUseForFile(fs))
                {
                    fs.Close();
                    MessageBox.Show(_storage.GetLocalMessage("err5") + ofd.FileName, _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if(fs.CanRead)
                {
                    fs.Position = 0;
                }
                else
                {
                    fs = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read);
                }
                EVRENO.EVRENO_Teilnehmer[] data = teiLoader.ImportTeilnehmer(fs);
                fs.Close();
                int max_Id = 1;
                if (Projekt.Teilnehmer.Count > 0)
                {
                    max_Id = Projekt.Teilnehmer.Max(a => a.ID) + 1;
                }
                foreach (EVRENO.EVRENO_Teilnehmer tsk in data)
                {
                    if (!Projekt.Teilnehmer.Any(a => a.Kennung == tsk.Kennung))
                    {
                        tsk.ID = max_Id++;
                        Projekt.Teilnehmer.Add(tsk);
                    }
                }

            }
        }

        /// <summary>
        /// Binds every table and list to the current project and enables the work area; with no
        /// project it does nothing.
        /// </summary>
        private void LadeProjekt()
        {
            if (Projekt == null) return;

            AufgabenTypenTabelle.ItemsSource = Projekt.AufgabenTypen;
            TeilnehmerTabelle.ItemsSource = Projekt.Teilnehmer;
            AufgabenTabelle.ItemsSource = Projekt.Aufgaben;
            TestView.ItemsSource = Projekt.Tests;
            KompList.ItemsSource = Projekt.Kompetenzen;

            WorkArea.IsEnabled = true;
        }

        private void CommandNew_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandNew_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            // A new empty project replaces the current one without asking, and unsaved changes are
            // lost.
            Projekt = new EVRENO_Projekt();
            LadeProjekt();
        }

        private void CommandSave_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            // Plain save needs a known target file; otherwise only Save As is available.
            e.CanExecute = Projekt != null && Projekt.DefaultLocation != null;
        }

        private void CommandSave_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            Projekt.WriteToFile(Projekt.DefaultLocation);
        }

        private void CommandSaveAs_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Projekt != null;
        }

        /// <summary>
        /// Always asks for a file name; writing to it does not change which file plain Save
        /// targets.
        /// </summary>
        private void CommandSaveAs_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = _storage.GetLocalMessage("saveProject");
            ofd.Filter = _storage.GetLocalMessage("saveProjectFilter");
            if (ofd.ShowDialog() ?? false)
            {
                Projekt.WriteToFile(ofd.FileName);
            }
        }

        private void CommandStop_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Projekt != null;
        }

        private void CommandStop_Exec(object sender, ExecutedRoutedEventArgs e)
        {

        }

        private void CommandClose_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Closing the main window also triggers root_Closed, which ends the process.
        /// </summary>
        private void CommandClose_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        private void CommandOpen_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// If a project is already open, any answer other than Yes cancels; after a file is chosen,
        /// the project read from it replaces the current one and is bound to the views.
        /// </summary>
        private void CommandOpen_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            if (Projekt != null && MessageBox.Show(_storage.GetLocalMessage("ProjectAlreadyOpen"),
                _storage.GetLocalMessage("Attention"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = _storage.GetLocalMessage("OpenProjectTitle");
            ofd.Filter = _storage.GetLocalMessage("OpenProjectFilter");

            if (ofd.ShowDialog() ?? false)
            {
                Projekt = EVRENO.EVRENO_Projekt.ReadFromFile(ofd.FileName);
                LadeProjekt();
            }
        }

        /// <summary>
        /// Callback passed to the active report's ProduceMainMenu; each entry goes to the top of
        /// BerichtMenü with the plugin's handler in Tag, which is why the menu is trimmed from the
        /// top on every tab change.
        /// </summary>
        private void AddMainMenuBericht(string name, EVRENO.Contracts.EVRENO_EventHandler e)
        {
            MenuItem item = new MenuItem();
            item.Header = name;
            item.Click += new RoutedEventHandler(BerichtMenuAddClick);
            item.Tag = e;
            BerichtMenü.Items.Insert(0, item);
        }

        /// <summary>
        /// Calls the plugin handler with the visualization of the report tab recorded in the parent
        /// menu's Tag, or null when none is recorded, together with the clicked item's header.
        /// </summary>
        private void BerichtMenuAddClick(object sender, RoutedEventArgs e)
        {
            EVRENO.Contracts.EVRENO_EventHandler eh = (sender as MenuItem).Tag as EVRENO_EventHandler;
            if (eh == null)
            {
                MessageBox.Show(_storage.GetLocalMessage("err6"), _storage.GetLocalMessage("Error!"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MenuItem mi = sender as MenuItem;
            VisPageData vpd = (mi.Parent as MenuItem).Tag as VisPageData;
            eh((vpd==null)?null:vpd.VisIntf, mi.Header as string);
        }

        /// <summary>
        /// Shows only the context menus that belong to the selected fixed tab, then rebuilds the
        /// report menu for report tabs.
        /// </summary>
        private void WorkArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TeilnehmerMenu.Visibility = WorkArea.SelectedItem == TeilnehmerTab ? Visibility.Visible : Visibility.Collapsed;
            AufgabenMenu.Visibility = WorkArea.SelectedItem == AufgabenTab ? Visibility.Visible : Visibility.Collapsed;
            TestsMenu.Visibility = WorkArea.SelectedItem == TestsTab ? Visibility.Visible : Visibility.Collapsed;
            TestAnalyseMenu.Visibility = WorkArea.SelectedItem == TestsTab ? Visibility.Visible : Visibility.Collapsed;
            KompetenzMenu.Visibility = WorkArea.SelectedItem == KompTab ? Visibility.Visible : Visibility.Collapsed;

            // The last four entries of BerichtMenü are fixed, and plugin entries are inserted
            // above them, so removing from index 0 until four remain clears the entries of the
            // previous report.
            while (BerichtMenü.Items.Count > 4)
            {
                BerichtMenü.Items.RemoveAt(0);
            }

            // Indices 0 to 4 are the fixed pages; any higher index is a report tab carrying
            // VisPageData, whose visualization then adds its own menu entries through
            // AddMainMenuBericht.
            if (WorkArea.SelectedIndex > 4)
            {
                BerichtMenü.Visibility = Visibility.Visible;
                BerichtMenü.Tag = (WorkArea.SelectedItem as TabItem).Tag;
                (((WorkArea.SelectedItem as TabItem).Tag as VisPageData).VisIntf as EVRENO_Visualization).ProduceMainMenu(AddMainMenuBericht);
            }
            else
            {
                BerichtMenü.Visibility = Visibility.Collapsed;
            }
        }


        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void AufgabenTabelle_AutoGeneratedColumns(object sender, EventArgs e)
        {
            AufgabenTabelle.Columns[0].DisplayIndex = 3;
            // The task-type column gets a localized header, with the German text as fallback if
            // the key is missing.
            AufgabenTabelle.Columns[0].Header = _storage.GetLocalMessage("tasktype", "Aufgabentyp");
            AufgabenTabelle.Columns[1].DisplayIndex = 0;
            AufgabenTabelle.Columns[2].DisplayIndex = 1;
            //Beschreibung
            AufgabenTabelle.Columns[3].DisplayIndex = 2;
            AufgabenTabelle.Columns[3].Visibility = Visibility.Collapsed;

            AufgabenTabelle.Columns[4].DisplayIndex = 4;
            AufgabenTabelle.Columns[5].DisplayIndex = 5;
            AufgabenTabelle.Columns[6].DisplayIndex = 6;
            AufgabenTabelle.Columns[7].DisplayIndex = 7;
        }


        /// <summary>
        /// Shows or hides the description column, index 3; it reads false while the table or its
        /// columns do not exist yet, and setting it then has no effect.
        /// </summary>
        public bool AufgabenTablleBeschreibungEinblenden
        {
            get
            {
                if (AufgabenTabelle == null) return false;
                if (AufgabenTabelle.Columns.Count <= 3) return false;
                return AufgabenTabelle.Columns[3].Visibility == System.Windows.Visibility.Visible;
            }
            set
            {
                if (AufgabenTabelle.Columns.Count > 3)
                {
                    AufgabenTabelle.Columns[3].Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The button's Tag is the ListBox and the ListBox's Tag is the participant; the extra
        /// field is appended to a copy of the array, and the new array is assigned so the
        /// participant sees the change.
        /// </summary>
        private void ZusatzHinzuClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            ListBox lb = btn.Tag as ListBox;

            string contet = InputDlg.Show(_storage.GetLocalMessage("AddFieldDlg"), _storage.GetLocalMessage("AddFieldDlgCap"));
            // A null input means the dialog was cancelled.
            if (contet == null) return;
            EVRENO.EVRENO_Teilnehmer teil = lb.Tag as EVRENO.EVRENO_Teilnehmer;

            List<String> items = new List<string>(teil.Zusatz);
            items.Add(contet);
            teil.Zusatz = items.ToArray();
            Projekt.Teilnehmer.ResetBindings();
        }

        private void ZusatzÄndernClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            ListBox lb = btn.Tag as ListBox;
            if (lb.SelectedItem == null) return;
            string contet = InputDlg.Show(_storage.GetLocalMessage("ChangeAddFieldDlg"), _storage.GetLocalMessage("AddFieldDlgCap"), lb.SelectedItem as String);
            if (contet == null) return;
            EVRENO.EVRENO_Teilnehmer teil = lb.Tag as EVRENO.EVRENO_Teilnehmer;

            List<String> items = new List<string>(teil.Zusatz);
            // The selected index in the list box matches the position in Zusatz, because the list
            // shows that array in order.
            items[lb.SelectedIndex] = contet;
            teil.Zusatz = items.ToArray();
            Projekt.Teilnehmer.ResetBindings();
        }

        private void ZusatzEntfClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            ListBox lb = btn.Tag as ListBox;
            // Index -1 means nothing is selected, so there is nothing to remove.
            if (lb.SelectedIndex == -1) return;
            EVRENO.EVRENO_Teilnehmer teil = lb.Tag as EVRENO.EVRENO_Teilnehmer;

            List<String> items = new List<string>(teil.Zusatz);
            items.RemoveAt(lb.SelectedIndex);
            teil.Zusatz = items.ToArray();
            Projekt.Teilnehmer.ResetBindings();
        }

        private void LoadTestData_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn.Tag == null) return;
            object parent = btn.Parent;
        }

        private void TestView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            
        }

        private void KompetenzUmbenennen_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// A null name means the dialog was cancelled; otherwise the new competence is added
        /// through AddNew and then named.
        /// </summary>
        private void NeueKompetenzAnlegen_Click(object sender, RoutedEventArgs e)
        {
            String name = InputDlg.Show(_storage.GetLocalMessage("NewCompDlg"),
                _storage.GetLocalMessage("NewCompDlgTitle"));
            if (name != null)
            {
                Projekt.Kompetenzen.AddNew().Name = name;
            }
        }

        /// <summary>
        /// Renaming is enabled only while a competence is selected.
        /// </summary>
        private void CommandRenameKompetenz_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            if (KompList.SelectedItem != null)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// The current name is offered as the default, and the bindings are reset so lists show the
        /// new name.
        /// </summary>
        private void CommandRenameKompetenz_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            if (KompList.SelectedItem != null)
            {
                EVRENO_Kompetenz k = KompList.SelectedItem as EVRENO_Kompetenz;
                String name = InputDlg.Show(_storage.GetLocalMessage("RenameCompDlg"),
                    _storage.GetLocalMessage("RenameCompDlgTitle"), k.Name);
                if (name != null)
                {
                    k.Name = name;
                    Projekt.Kompetenzen.ResetBindings();
                }
            }
        }

        private void CommandWerteAufgabenAus_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            // Task evaluation needs an open project with at least one task.
            e.CanExecute = (Projekt != null) && Projekt.Aufgaben.Count > 0;
        }

        private void CommandWerteAufgabenAus_Exec(object sender, ExecutedRoutedEventArgs e)
        {

        }

        private void CommandAutoWizz_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Projekt != null;
        }

        /// <summary>
        /// Opens the automation dialog, whose plugins were composed in the constructor.
        /// </summary>
        private void CommandAutoWizz_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            CronjobDlg.ShowDlg();
        }

        /// <summary>
        /// The button's Tag holds the competence ID; First throws if no competence has it. The
        /// selected task IDs replace the old ones only when the dialog is confirmed.
        /// </summary>
        private void KompAddAufgabe_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;
            if (btn.Tag == null) return;
            int id = (int)btn.Tag;

            EVRENO_Kompetenz k = Projekt.Kompetenzen.First(a => a.ID == id);
            int[] asd = k.AufgabenIDs;
            if (SelectAufgabenDlg.Show(_storage.GetLocalMessage("AddTaskDlgTitle"),
                _storage.GetLocalMessage("AddTaskDlg"), k.Projekt, ref asd) ?? false)
            {
                k.AufgabenIDs = asd;
                k.Projekt.Kompetenzen.ResetBindings();
            }
        }

        private void CommandDeleteKomp_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = KompList.SelectedItem != null;
        }

        /// <summary>
        /// The competence is removed only after an explicit Yes; No and Cancel both keep it.
        /// </summary>
        private void CommandDeleteKomp_Exec(object sende, ExecutedRoutedEventArgs e)
        {
            EVRENO_Kompetenz k = KompList.SelectedItem as EVRENO_Kompetenz;
            if (k == null) return;
            if (MessageBox.Show(_storage.GetLocalMessage("DelComp1") + k.Name + _storage.GetLocalMessage("DelComp2"),
                _storage.GetLocalMessage("DelComp"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning)
                == MessageBoxResult.Yes)
            {
                Projekt.Kompetenzen.Remove(k);
            }
        }

        private void CommandFeedbackSenden_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Projekt != null);
        }

        /// <summary>
        /// Sending feedback needs a project, which the can-handler above enforces.
        /// </summary>
        private void CommandFeedbackSenden_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            ProduceFeedbackDlg.PerformFeedbackSending(Projekt);
        }

        private void AboutRALVONOKit_Click(object sender, RoutedEventArgs e)
        {
            InfoBox.Show();
        }

        private void CommandFeedbackDispatch_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled, so SendFeedback may receive a null project when none is open.
            e.CanExecute = true;
        }

        private void CommandFeedbackDispatch_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            SendFeedback sf = new SendFeedback(Projekt);
            sf.Show();
        }

        /// <summary>
        /// Lists every plugin group in the info window; each group's caption falls back to the
        /// German text when the loaded language has no entry for its key.
        /// </summary>
        private void AboutPlugins_Click(object sender, RoutedEventArgs e)
        {
            InfoPlugins ip = new InfoPlugins();

            ip.NewPlugTreeNode(_storage.GetLocalMessage("ImportTasks", "Importieren->Aufgaben"), AufgabenImportPlugins.ToArray());
            ip.NewPlugTreeNode(_storage.GetLocalMessage("ImportUsers", "Importieren->Nutzer"), TeilnehmerImportPlugins.ToArray());
            ip.NewPlugTreeNode(_storage.GetLocalMessage("ImportTests", "Importieren->Tests"), TestDataImportPlugins.ToArray());
            
            ip.NewPlugTreeNode(_storage.GetLocalMessage("Visualization", "Visualisierung"), Visualizer.ToArray());
            ip.NewPlugTreeNode(_storage.GetLocalMessage("Analyzation", "Analyse"), TaskAnalyzers.ToArray());
            ip.NewPlugTreeNode(_storage.GetLocalMessage("Scripting", "Scripting"), SkriptCommands.ToArray());
            ip.NewPlugTreeNode(_storage.GetLocalMessage("Filter", "Filter"), Filters.ToArray());

            // Automation plugins come from the cron dialog's own imports instead of a list in this
            // window.
            ip.NewPlugTreeNode(_storage.GetLocalMessage("Automatization", "Automatisierung"), CronjobDlg.getInstance().getPlugins());

            ip.Show();
        }

        /// <summary>
        /// Ends the whole process with exit code 0 when the main window closes, which also ends any
        /// open tool windows and dialogs.
        /// </summary>
        private void root_Closed(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Switches to the language file stored in the clicked item's Tag, and saves it as the
        /// startup language only when LoadLanguage throws no exception.
        /// </summary>
        private void SetGuiLanguage(object sender, RoutedEventArgs e)
        {
            bool nochange = false;
            MenuItem item = sender as MenuItem;
            if (item == null)
            {
                MessageBox.Show("This should not happen!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string fileToLoad = item.Tag as string;
            try
            {
                LoadLanguage(fileToLoad);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetType().Name + "\n" + ex.Message, "Localization Error", MessageBoxButton.OK, MessageBoxImage.Error);
                nochange = true;
            }
            if (!nochange)
            {
                Properties.Settings.Default.LanguageFile = fileToLoad;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Excludes the plugin-driven menus from GUI localization, since their item texts come from
        /// the plugins, and registers every message key with its built-in German text for use when
        /// no language file overrides it.
        /// </summary>
        [BeforLocalization]
        public void InitLocStorage(LocalizationStorage stor)
        {
            stor.DoNotLocalize("TeilnehmerImports.*");
            stor.DoNotLocalize("AufgabenAuswertungen.*");
            stor.DoNotLocalize("AufgabenFilter.*");
            stor.DoNotLocalize("TestImports.*");
            stor.DoNotLocalize("TestAnalyseMenu.*");
            stor.DoNotLocalize("AufgabenAuswertenMenu.*");
            stor.DoNotLocalize("KompAufgAnalyse.*");
            stor.DoNotLocalize("KompAufgGüte.*");
            stor.DoNotLocalize("ReportFilter.*");

            // Keys registered here are the only ones GetLocalMessage is expected to find, so any
            // new message used above needs an entry in this list.
            stor.AddLocalMessage("Bericht", "Bericht");

            stor.AddLocalMessage("LocSave", "Übersetzungsdatei speichern...");
            stor.AddLocalMessage("LocSaveFilter", "Tabbed Text (*.txt)|*.txt|Sprachdatei (*.lng)|*.lng");

            stor.AddLocalMessage("UserImport", "Teilnehmerimport");

            stor.AddLocalMessage("err1", "Unerwarteter UI-Fehler!\nKonnte die Zuordnung zum Filter-Plugin nicht auflösen.");
            stor.AddLocalMessage("err2", "Kann das Ergebnis nicht darstellen!\nVielleicht wurde eines der notwendigen Plugins nicht mitinstalliert.");
            stor.AddLocalMessage("Error!", "Fehler!");
            stor.AddLocalMessage("Warning", "Achtung");
            stor.AddLocalMessage("err3_1", "Es konnte kein Teilnehmer zur Kennung \"");
            stor.AddLocalMessage("err3_2", "\" gefunden werden. Es ist ratsam zuerst eine vollständige Teilnehmerliste anzulegen. Trotzdem fortfahren?");
            stor.AddLocalMessage("err4_1", "Es konnte keine Aufgabe mit dem Titel \"");
            stor.AddLocalMessage("err4_2", "\" gefunden werden. Es ist ratsam zuerst eine vollständige Teilnehmerliste anzulegen. Trotzdem fortfahren?");
            stor.AddLocalMessage("err5", "Diese Datei ist für einen Import dieser Art nicht geeignet.\nDatei:");
            stor.AddLocalMessage("err6", "In der Menü-Logik ist ein Fehler aufgetreten!");

            stor.AddLocalMessage("tasktype", "Aufgabentyp");

            stor.AddLocalMessage("AddFieldDlg", "Geben Sie ein neues Zusatzfeld ein: ");
            stor.AddLocalMessage("AddFieldDlgCap", "Zusatzfeld");
            stor.AddLocalMessage("ChangeAddFieldDlg", "Ändern Sie den Wert des Zusatzfeldes: ");

            stor.AddLocalMessage("ProjectAlreadyOpen", "Es ist bereits ein Projekt geöffnet. Beim Öffnen einer Datei gehen alle angelegten, ungespeicherten Daten verloren.\nTrotzdem fortfahren?");
            stor.AddLocalMessage("Attention", "Achtung");
            stor.AddLocalMessage("OpenProjectTitle", "Öffne Projekt...");
            stor.AddLocalMessage("OpenProjectFilter", "EVRENO-Projekt-Datei (*.lpd)|*.lpd|Alle Dateien (*.*)|*.*");
            stor.AddLocalMessage("TaskImport", "Aufgabenimport");
            stor.AddLocalMessage("testdataimport", "Testdatenimport");
            stor.AddLocalMessage("saveProject", "Speichere Project");
            stor.AddLocalMessage("saveProjectFilter", "EVRENO-Projekt-Datei (*.lpd)|*.lpd|Alle Dateien (*.*)|*.*");
            stor.AddLocalMessage("NewCompDlg", "Bitte geben Sie den Namen der neuen Aufgabenzusammenstellung ein:");
            stor.AddLocalMessage("NewCompDlgTitle", "Neue Kompetenz");
            stor.AddLocalMessage("RenameCompDlg", "Geben Sie den neuen gewünschten Namen der Aufgabenzusammenstellung ein:");
            stor.AddLocalMessage("RenameCompDlgTitle", "Kompetenz umbenennen");
            stor.AddLocalMessage("AddTaskDlgTitle", "Aufgabe hinzufügen");
            stor.AddLocalMessage("AddTaskDlg", "Wählen Sie die Aufgaben aus, die Sie zur Zusammenstellung hinzufügen möchten: ");
            stor.AddLocalMessage("DelComp1", "Möchten Sie die Aufgabenzusammenstellung \"");
            stor.AddLocalMessage("DelComp2", "\" wirklich unwiderruflich löschen?");
            stor.AddLocalMessage("DelComp", "Wirklich löschen");

            stor.AddLocalMessage("ImportTasks", "Import->Aufgaben");
            stor.AddLocalMessage("ImportUsers", "Import->Teilnehmer");
            stor.AddLocalMessage("ImportTests", "Import->Tests");
            stor.AddLocalMessage("Visualization", "Visualisierung");
            stor.AddLocalMessage("Analyzation", "Analyse");
            stor.AddLocalMessage("Scripting", "Scripting");
            stor.AddLocalMessage("Filter", "Filter");
            stor.AddLocalMessage("Automatization", "Automatization");

            stor.AddLocalMessage("Hinz", "Hinz.");
            stor.AddLocalMessage("Entf", "Entf.");
            stor.AddLocalMessage("Ändern", "Ändern");
            stor.AddLocalMessage("Testdaten_anzeigen", "Testdaten anzeigen");
            stor.AddLocalMessage("Aufgabe_Hinzufügen", "Hinz.");
            stor.AddLocalMessage("Aufgabe_Entfernen", "Entf.");
        }

        /// <summary>
        /// Each label is read from the current storage on every access, so it reflects whichever
        /// language was loaded last.
        /// </summary>
        public string HinzufügenLabel
        {
            get { return _storage.GetLocalMessage("Hinz"); }
        }

        public string EntfernenLabel
        {
            get { return _storage.GetLocalMessage("Entf"); }
        }

        public string ÄndernLabel
        {
            get { return _storage.GetLocalMessage("Ändern"); }
        }

        public string TestdatenAnzeigen
        {
            get
            {
                return _storage.GetLocalMessage("Testdaten_anzeigen");
            }
        }

        public string AufgabeHinzufügen
        {
            get
            {
                return _storage.GetLocalMessage("Aufgabe_Hinzufügen");
            }
        }

        public string AufgabeEntfernen
        {
            get
            {
                return _storage.GetLocalMessage("Aufgabe_Entfernen");
            }
        }

        private void GenLokStorage()
        {
            new LocalizationStorageCataloge();
        }

        /// <summary>
        /// Applies a language file to the whole GUI: the window first, then each dialog's static
        /// localization, then every plugin that offers a catalog in the same language, and finally
        /// the plugin menus are rebuilt.
        /// </summary>
        private void LoadLanguage(string LangFile)
        {

            this.lok_cat = LocalizationStorageCataloge.LoadFromFile(LangFile, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);
            string language = this.lok_cat.LanguageName;
            LocalizationStorage main = this.lok_cat.getCatalogeEx(this);
            // If the catalog has no section for this window, the previous storage is kept and
            // nothing else is relocalized.
            if (main == null)
            {
                MessageBox.Show("An error occured while localizing the main gui!", "Localization Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            _storage = main;
            Localizer.Localize(main, this);

            VelvoBex.InfoBox.setLocalization(lok_cat.getCataloge(typeof(InfoBox)));
            VelvoBex.InfoPlugins.setLocalization(lok_cat.getCataloge(typeof(InfoPlugins)));
            VelvoBex.Dialogs.InputDlg.setLocalization(lok_cat.getCataloge(typeof(Dialogs.InputDlg)));
            VelvoBex.Dialogs.ProduceFeedbackDlg.setLocalization(lok_cat.getCataloge(typeof(Dialogs.ProduceFeedbackDlg)));
            VelvoBex.Dialogs.SelectAufgabenDlg.setLocalization(lok_cat.getCataloge(typeof(Dialogs.SelectAufgabenDlg)));
            VelvoBex.Dialogs.SelectAufgabenTyp.setLocalization(lok_cat.getCataloge(typeof(Dialogs.SelectAufgabenTyp)));
            VelvoBex.Dialogs.SelectTeilnehmerDlg.setLocalization(lok_cat.getCataloge(typeof(Dialogs.SelectTeilnehmerDlg)));
            VelvoBex.Dialogs.SendFeedback.setLocalization(lok_cat.getCataloge(typeof(Dialogs.SendFeedback)));

            // Plugins not implementing LocalizeInterface become null here and are skipped in
            // ChangePluginsLanguage.
            ChangePluginsLanguage(TestDataImportPlugins.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(TeilnehmerImportPlugins.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(AufgabenImportPlugins.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(TaskAnalyzers.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(Filters.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(SkriptCommands.Select(x => x as LocalizeInterface).ToList(), language);
            ChangePluginsLanguage(Visualizer.Select(x => x as LocalizeInterface).ToList(), language);


            // The plugin menus are cleared before CreateMenus, because CreateMenus only appends
            // and plugin texts may have changed with the new language.
            TeilnehmerImports.Items.Clear();
            AufgabenImports.Items.Clear();
            TestImports.Items.Clear();
            TestAnalyseMenu.Items.Clear();
            AufgabenFilter.Items.Clear();
            KompAufgAnalyse.Items.Clear();
            KompAufgGüte.Items.Clear();
            ReportFilter.Items.Clear();
            CreateMenus();
        }

        /// <summary>
        /// Looks for each plugin's catalog under the executable's Languages folder plus the
        /// plugin's catalog folder; a folder "Analyzer" becomes ...\Languages\Analyzer. A plugin
        /// keeps its current texts when the folder or a matching language is missing.
        /// </summary>
        private void ChangePluginsLanguage(List<LocalizeInterface> Plugins, string guiLanguage)
        {
            foreach (LocalizeInterface mt in Plugins)
            {
                if (mt == null) continue;
                string location = mt.getCatalogFolder();
                // A leading backslash is added when missing, so "Analyzer" and "\Analyzer" resolve
                // to the same folder.
                if (!location.StartsWith("\\")) location = "\\" + location;

                FileInfo fi = new FileInfo(Environment.GetCommandLineArgs()[0]);
                DirectoryInfo di = new DirectoryInfo(fi.DirectoryName + "\\Languages" + location);
                if (!di.Exists) continue;

                LocalizationStorageCataloge lsc = findLang(di, guiLanguage);
                if (lsc != null)
                {
                    mt.setLocCatalog(lsc);
                }
            }
        }

        /// <summary>
        /// Returns the first *.lng file whose LanguageName equals the requested name exactly, or
        /// null; each file is parsed in full to compare.
        /// </summary>
        private LocalizationStorageCataloge findLang(DirectoryInfo source, String language)
        {
            foreach (FileInfo fiTarget in source.GetFiles("*.lng"))
            {
                LocalizationStorageCataloge lsc = LocalizationStorageCataloge.LoadFromFile(
                    fiTarget.FullName, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);
                if (lsc.LanguageName == language) return lsc;
            }
            return null;
        }

        /// <summary>
        /// Collects the current texts of the window and all dialogs into one catalog; plugin
        /// catalogs are not part of the export.
        /// </summary>
        private LocalizationStorageCataloge ExportLanguage()
        {
            LocalizationStorageCataloge lsc = new LocalizationStorageCataloge();
            LocalizationStorage main = Localizer.DeriveLocStorage(root);
            lsc.AddCataloge(main);
            lsc.AddCataloge(VelvoBex.InfoBox.getLocalization());
            lsc.AddCataloge(VelvoBex.InfoPlugins.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.InputDlg.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.ProduceFeedbackDlg.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.SelectAufgabenDlg.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.SelectAufgabenTyp.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.SelectTeilnehmerDlg.getLocalization());
            lsc.AddCataloge(VelvoBex.Dialogs.SendFeedback.getLocalization());
            return lsc;
        }

        private void getLangExport_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = _storage.GetLocalMessage("LocSave");
            ofd.Filter = _storage.GetLocalMessage("LocSaveFilter");
            if (ofd.ShowDialog() ?? false)
            {
                LocalizationStorageCataloge lsc = ExportLanguage();
                FileInfo fi = new FileInfo(ofd.FileName);
                // Only .txt or .lng targets, in any letter case, are written, and always in tabbed
                // text format; any other extension closes the dialog without writing a file.
                if (fi.Extension.ToLower() == ".txt" || fi.Extension.ToLower() == ".lng")
                {
                    lsc.WriteToFile(ofd.FileName, LocalizationStorageCataloge.LocalizationStorageCatalogeFormat.lsf_TabbedText);
                }
            }
        }
    }
}
