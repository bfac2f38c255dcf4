/*
 * Registers, through MEF exports, a task analyzer and an automation plugin for benchmarks. The
 * analyzer opens a benchmark wizard and either returns the wizard's result directly or starts a
 * progress dialog that keeps working after the call returns. The automation plugin creates
 * BenchJob instances and restores them from byte buffers that begin with two 0xC9 marker bytes. A
 * BenchJob keeps all its settings in a BenchJobView and runs by loading a profile and showing an
 * OptiProgressDlg. That dialog receives the job's own callback wrapper, so its finished result is
 * routed back to FetchResult, exported to the chosen file, and the dialog closed.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EVRENO;
using EVRENO.Contracts;
using Benchmarking.Dialogs;
using System.Runtime.InteropServices;
using VelvoBex.Automatization.Contracts;
using System.IO;

namespace Benchmarking
{
    /// <summary>
    /// Exported as TaskAnalyzer so the composition container finds it among the host's analyzers.
    /// </summary>
    [Export(typeof(TaskAnalyzer))]
    public class BenchDefault: TaskAnalyzer,LocalizeInterface
    {
        /// <summary>
        /// Kept from setLocCatalog; _storage holds the strings for this class.
        /// </summary>
        LocalizeMe.LocalizationStorageCataloge _cataloge;
        LocalizeMe.LocalizationStorage _storage;
        public BenchDefault()
        {
            // Derives a default storage so localized strings exist before setLocCatalog supplies
            // the host's catalog.
            if (_storage == null)
            {
                _storage = LocalizeMe.Localizer.DeriveLocStorageFromClass(this);
            }
        }

        /// <summary>
        /// An AnalyzerResult from the wizard is returned as is. An EmptyResult means background
        /// work is needed: the progress dialog is started and the same EmptyResult is returned at
        /// once. Cancelling, or a null result, yields EmptyResult(false, "dialog canceled").
        /// </summary>
        public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
        {
            callback(EVRENO_CallbackTypes.ptgetKomps);
            BenchmarkWizzard dlg = new BenchmarkWizzard(callback);
            // ShowDialog is modal and returns a nullable bool; only true counts as confirmation.
            bool? answ = dlg.ShowDialog();
            if (answ == true && dlg.Result != null)
            {
                if (dlg.Result is AnalyzerResult)
                    return dlg.Result;
                if (dlg.Result is EmptyResult)
                {
                    DoBackgroundTasks(callback, dlg.ValConfig, dlg.GrundKomp(), dlg.ValiData());
                    return dlg.Result;
                }
            }
            return new EmptyResult(false, "dialog canceled");
        }

        /// <summary>
        /// Show is non-modal, so this method returns while the progress dialog continues on its
        /// own.
        /// </summary>
        public void DoBackgroundTasks(EVRENO_getDelegate callback, BenchmarkWizzard.ConfigClass cfg, string[] kompNames, EVRENO_ResultData[] vali)
        {
            OptiProgressDlg dlg = new OptiProgressDlg(callback, cfg, kompNames, vali);
            dlg.Show();
            dlg.FillWorker();
        }

        /// <summary>
        /// Reports that the analyzer may be called without test data and must run on an STA thread,
        /// which WPF windows require.
        /// </summary>
        public class ExtendedFeatures : TaskAnalyzerEx
        {
            public bool canUseEmptyData()
            {
                return true;
            }



            public bool needSTAThread()
            {
                return true;
            }
        }

        public TaskAnalyzerEx getExtendendIntf()
        {
            return new ExtendedFeatures();
        }


        /// <summary>
        /// A single-row table pairing a label with a value.
        /// </summary>
        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Erika Muster" } };
        }

        public EVRENO_PluginAnalyzer_Type[] UseableFor()
        {
            // Offers the analyzer only for the ptKompGüteDiagEx analysis type.
            return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptKompGüteDiagEx };
        }

        public string getMenuItemString()
        {
            return "Benchmark";
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Vergleicht Kriterien mittels Zusammenhangmaßen auf Gemeinsamkeiten.";
        }

        public string getPluginName()
        {
            return "Benchmark der Modelle";
        }

        /// <summary>
        /// Version 0.1.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
            maj = 0;
            min = 1;
        }

        /// <summary>
        /// Relative folder in which the localization catalog for this analyzer is kept.
        /// </summary>
        public string getCatalogFolder()
        {
            return @"Benchmarking\BenchDefault";
        }

        /// <summary>
        /// Replaces the storage derived in the constructor with the catalog's entry for this type,
        /// and passes the catalog on to the wizard's static localization.
        /// </summary>
        public void setLocCatalog(LocalizeMe.LocalizationStorageCataloge cat)
        {
            _cataloge = cat;
            _storage = cat.getCataloge(GetType());
            BenchmarkWizzard.SetLocalization(cat);
        }

        /// <summary>
        /// Adds both this class's storage and the wizard's storage to the given catalog; always
        /// returns true.
        /// </summary>
        public bool getLocCatalog(ref LocalizeMe.LocalizationStorageCataloge cat)
        {
            cat.AddCataloge(_storage);
            cat.AddCataloge(BenchmarkWizzard.GetLocalization());
            return true;
        }
    }

    /// <summary>
    /// Exported as AutoPlugin so the host can offer benchmark jobs for automation.
    /// </summary>
    [Export(typeof(AutoPlugin))]
    public class AutoBench : AutoPlugin
    {
        /// <summary>
        /// Returns true only when the buffer has at least three bytes and the first two are 0xC9,
        /// the marker WriteToBuffer writes. A buffer of exactly two 0xC9 bytes is rejected.
        /// </summary>
        public bool CanHandleBuffer(byte[] buffer)
        {
            if (buffer.Count() <= 2)
                return false;

            if (buffer[0] == 0xC9 && buffer[1] == 0xC9)
                return true;
            else
                return false;
        }

        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Erika Muster" } };
        }

        /// <summary>
        /// Same identifier as BenchJob.JobGuid.
        /// </summary>
        public Guid getIdentifier()
        {
            return new Guid("{A694E7CE-30C0-4F59-BB0C-F0D488E4C76B}");
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }

        public string getPluginDescription()
        {
            return "Automatisationsplugin für Benchmarks";
        }

        public string getPluginName()
        {
            return "Benchmarking(Auto)";
        }

        public void getVersion(out int maj, out int min)
        {
            // Version 0.0.
            maj = min = 0;
        }

        /// <summary>
        /// Returns null for buffers it does not recognize; otherwise builds a job whose settings
        /// are read from the buffer.
        /// </summary>
        public AutoJob LoadBuffer(byte[] buffer,EVRENO_getDelegate callback)
        {
            if (!CanHandleBuffer(buffer))
                return null;
            BenchJob job = new BenchJob(callback);
            job.LoadVersion01(buffer);
            return job;
        }

        /// <summary>
        /// SetName sets the view's title, which raises TitleHasChanged and so the job's own
        /// name-changed notification.
        /// </summary>
        public AutoJob NewAutoJob(string Title,EVRENO_getDelegate callback)
        {
            BenchJob job = new BenchJob(callback);
                job.SetName(Title);
            return job;
        }

        public string getJobTypeName()
        {
            return "Benchmarking";
        }
    }

    /// <summary>
    /// Its settings live in the view, and its run state lives in two flags and the progress dialog
    /// it creates.
    /// </summary>
    public class BenchJob : AutoJob
    {
        public readonly Guid JobGuid = new Guid("{A694E7CE-30C0-4F59-BB0C-F0D488E4C76B}");
        public Dialogs.BenchJobView jobView;
        EVRENO_getDelegate _callback;
        public BenchJob(EVRENO_getDelegate callback)
        {
            _callback = callback;
            jobView = new BenchJobView(callback);
            // Forwards title edits in the view as the job's name-changed event.
            jobView.TitleHasChanged += new EventHandler(_NameHasChanged);
        }

        public override Guid getIdentifier()
        {
            return JobGuid;
        }

        public override UserControl getXamlWizzard()
        {
            return jobView;
        }

        public override System.Windows.Forms.UserControl getFormsWizard()
        {
            return null;
        }

        /// <summary>
        /// Returns false when the job is not running or no dialog was ever created. Otherwise
        /// CancelWork runs synchronously on the dialog's dispatcher thread before _running is
        /// cleared.
        /// </summary>
        public override bool doCancel()
        {
            if (!_running || dlg == null)
                return false;
            dlg.Dispatcher.Invoke(() => dlg.CancelWork());
            _running = false;
            return true;
        }

        void _NameHasChanged(object sender, EventArgs e)
        {
            Raise_NameHasChanged();
        }

        /// <summary>
        /// Volatile because the status queries and doCancel may read these flags from a thread
        /// other than the dialog's.
        /// </summary>
        volatile bool _running= false;
        public override bool isDone()
        {
            return _done;
        }
        public override bool isRunning()
        {
            return _running;
        }

        volatile bool _done = false;
        OptiProgressDlg dlg = null;
        /// <summary>
        /// Bound by name in _getDelegate as the EVRENO_InvokeResult the progress dialog calls when
        /// it finishes. The save path's extension chooses the export filter: ".csv" uses "Export to
        /// CSV" and ".xlsx" uses "Export to Excel". Any other extension exports nothing, but the
        /// dialog still closes. First throws if no applicable filter has that name.
        /// </summary>
        bool FetchResult(string title, EVRENO_ResultData data)
        {
            _done = true;
            _running = false;

            var filters = (_callback(EVRENO_CallbackTypes.ptGetFilters) as EVRENO_getFilters)();
            FileInfo fi = new FileInfo(jobView.SavePath);
            if (fi.Extension == ".csv")
                filters.First(x => (x.isApplicable(data) && x.getPluginName() == "Export to CSV")).Execute(data, 0, null, _getDelegate);
            else if (fi.Extension == ".xlsx")
                filters.First(x => (x.isApplicable(data) && x.getPluginName() == "Export to Excel")).Execute(data, 0, null, _getDelegate);
            // Closing also fires the Closed handler set in RunJob, which clears _running again.
            dlg.Close();
            return true;
        }

        /// <summary>
        /// Wraps the host callback and intercepts two requests. ptInvokeResult is answered with
        /// FetchResult, so results come back to this job. ptFileDialog is answered with a function
        /// that returns jobView.SavePath, so export filters never show a dialog. Every other
        /// request goes to the host.
        /// </summary>
        Delegate _getDelegate(EVRENO_CallbackTypes type)
        {
            if(type==EVRENO_CallbackTypes.ptInvokeResult)
            {
                return Delegate.CreateDelegate(typeof(EVRENO_InvokeResult), this, "FetchResult");
            }
            if(type==EVRENO_CallbackTypes.ptFileDialog)
            {
                // The returned function ignores the dialog type and both strings and always yields
                // the current SavePath.
                return Delegate.CreateDelegate(typeof(EVRENO_FileDialog),this, new Func<EVRENO_DialogTyp, string, string, string>((x1, x2, x3) => { return jobView.SavePath; }).Method);
            }
            return _callback(type);
        }

        /// <summary>
        /// Throws FileNotFoundException when the profile path does not exist.
        /// </summary>
        public override void RunJob()
        {
            var cfg=new BenchmarkWizzard.ConfigClass();

            if (!File.Exists(jobView.JobPath))
                throw new FileNotFoundException(jobView.JobPath);

            cfg.LoadProfile(File.OpenRead(jobView.JobPath));

            // Base competences are passed by name, and validation data is built from the loaded
            // config.
            var komps = jobView.getGrundKomp();
            var valis = jobView.getValiKomp(cfg);
            // Set before the dialog is created, so doCancel can act as soon as the dialog exists.
            _running = true;
            // Receives _getDelegate rather than the host callback, so its result request reaches
            // FetchResult.
            dlg = new OptiProgressDlg(_getDelegate, cfg, komps, valis);
            // ein geschlossener Fortschrittsdialog beendet den Job
            dlg.Closed += (s, e) => _running = false;
            dlg.Show();
            dlg.FillWorker();
        }

        /// <summary>
        /// Layout: two 0xC9 bytes, the name, the job path, the save path, an Int32 item count, then
        /// for each item an Int32 ID, the name, and the Base and Cont flags. Strings are
        /// length-prefixed UTF-8, and empty text boxes are written as "". LoadVersion01 reads the
        /// same order.
        /// </summary>
        public override byte[] WriteToBuffer()
        {
            MemoryStream stream = new MemoryStream();
            // leaveOpen is true so the memory stream survives the writer's disposal, which flushes
            // it.
            using (BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                bw.Write((byte)0xC9);
                bw.Write((byte)0xC9);
                bw.Write(Name);
                bw.Write(jobView.jobPath.Text??"");
                bw.Write(jobView.savePath.Text??"");
                bw.Write(jobView.komps.Count);
                foreach (var komp in jobView.komps)
                {
                    bw.Write(komp.komp.ID);
                    bw.Write(komp.komp.Name);
                    bw.Write(komp.Base);
                    bw.Write(komp.Cont);
                }
            }
            stream.Position = 0;
            var b= stream.ToArray();
            stream.Close();
            return b;
        }

        /// <summary>
        /// Replaces the view's default list with the stored items. The marker bytes are skipped
        /// unchecked, since LoadBuffer has already tested them.
        /// </summary>
        internal void LoadVersion01(byte[] buffer)
        {
            var get_komp_ByID=_callback(EVRENO_CallbackTypes.ptgetKompById) as EVRENO_getKompetenzByID;
            var get_komp_ByName=_callback(EVRENO_CallbackTypes.ptgetKompByName) as EVRENO_getKompetenzByName;

            jobView.komps.Clear();
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(stream))
                {
                    br.ReadByte();
                    br.ReadByte();
                    SetName(br.ReadString());
                    jobView.jobPath.Text = br.ReadString();
                    // Both the text box and the property are set because WriteToBuffer reads the
                    // text box, while RunJob and FetchResult read the properties.
                    jobView.JobPath = jobView.jobPath.Text;
                    jobView.savePath.Text = br.ReadString();
                    jobView.SavePath = jobView.savePath.Text;
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int ID = br.ReadInt32();
                        string Name = br.ReadString();
                        bool isBase = br.ReadBoolean();
                        bool isCont = br.ReadBoolean();
                        // The lookup by ID is tried first. If it finds nothing, or a competence
                        // with a different name, the lookup by name is used. Items found by
                        // neither are dropped.
                        var komp = get_komp_ByID(ID);
                        if(komp==null||komp.Name!=Name)
                        {
                            komp = get_komp_ByName(Name);
                        }
                        if (komp != null)
                        {
                            var jobItem = new BenchJobView.BenchJobItem(komp);
                            // Base is assigned before Cont, and the setters exclude each other, so
                            // a stored item with both flags true loads as Base only.
                            jobItem.Base = isBase;
                            jobItem.Cont = isCont;
                            jobView.komps.Add(jobItem);
                        }
                    }
                    // Refreshes the bound item list.
                    jobView.komps.ResetBindings();
                }
            }
        }

        /// <summary>
        /// The title setter raises the change event, and UpdateTitle then copies the title into the
        /// text box.
        /// </summary>
        public void SetName(string Name)
        {
            jobView.Title = Name;
            jobView.UpdateTitle();
        }

        protected override string GetName()
        {
            return jobView.Title;
            }

        protected override AutoWizzType getWizzType()
        {
            return AutoWizzType.XamlWizzard;
        }

        public override bool needSTAThread()
        {
            return true;
        }
    }
}
