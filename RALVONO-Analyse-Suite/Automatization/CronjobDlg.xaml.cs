/*
 * Keeps one window that manages an ordered list of automation jobs, each created by an imported
 * AutoPlugin, and hides it rather than closing it so the same instance is reused. Jobs enter the
 * list through the new-job dialog or by loading a binary list file. Every job added either way is
 * subscribed to NameHasChanged so its list entry refreshes on rename. Selecting an entry sets the
 * move buttons by its position and shows the job's XAML wizard in JobArea. Save writes the list in
 * list order, Open replaces it, and Exec hands the jobs in that order to PerformCronJobs.
 */
using EVRENO.Contracts;
using VelvoBex.Automatization.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;

namespace VelvoBex.Automatization
{
    /// <summary>
    /// Interaction logic for CronjobDlg.xaml
    /// </summary>
    public partial class CronjobDlg : Window
    {
        /// <summary>
        /// Single shared window, created by the first call to getInstance or ShowDlg and then
        /// reused, since closing only hides it.
        /// </summary>
        private static CronjobDlg Instance;
        /// <summary>
        /// Passed to every job created through SelectNewJob or rebuilt through LoadBuffer, so it
        /// has to be set with setCallback before jobs are created or loaded.
        /// </summary>
        private EVRENO_getDelegate _callback;

        /// <summary>
        /// Written as raw characters at the start of each saved list and compared on load; its
        /// length decides how many characters OpenFile reads.
        /// </summary>
        const string FileHead = "RALVONOJobList";
        

        /// <summary>
        /// Import target for all exported AutoPlugin parts; the list is offered to SelectNewJob and
        /// searched by identifier when loading.
        /// </summary>
        [ImportMany(typeof(AutoPlugin))]
        List<AutoPlugin> AutoJobs = new List<AutoPlugin>();
        /// <summary>
        /// Bound to the jobs list control, so adding, removing or resetting items updates the
        /// display; the order here is the save and execution order.
        /// </summary>
        BindingList<JobClass> jobsData = new BindingList<JobClass>();

        private CronjobDlg()
        {
            InitializeComponent();
            jobs.ItemsSource = jobsData;
        }

        public AutoPlugin[] getPlugins()
        {
            return AutoJobs.ToArray();
        }

        public static CronjobDlg getInstance()
        {
            if (Instance == null)
                Instance = new CronjobDlg();

            return Instance;
        }

        public void setCallback(EVRENO_getDelegate callback)
        { _callback = callback;  }

        public static void ShowDlg()
        {
            if (Instance == null)
                Instance = new CronjobDlg();

            Instance.Show();
        }

        private void Close_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Close_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the singleton usable for later ShowDlg calls.
            e.Cancel = true;
            Hide();
        }

        private void NeuerJob_Click(object sender, RoutedEventArgs e)
        {
            SelectNewJob dlg = new SelectNewJob(AutoJobs.ToArray(), _callback);
            dlg.ShowDialog();
            if( dlg.DialogResult.HasValue && dlg.DialogResult.Value)
            {
                // Subscribing before the job is listed lets JobNameChanged refresh its entry when
                // the name changes later.
                dlg.Job.NameHasChanged += JobNameChanged;
                jobsData.Add(new JobClass(dlg.Job));
            }
        }

        private void MoveItem_Click(object sender, RoutedEventArgs e)
        {
            JobClass aux = jobs.SelectedItem as JobClass;
            // The item is removed and reinserted one slot lower or higher. jobs_MouseUp enables
            // btnDown only below the last index and btnUp only above index 0, so Index+1 and
            // Index-1 stay in range. Example: moving index 2 down removes it, the next item shifts
            // to 2, and reinserting at 3 places it after that item.
            int Index = jobsData.IndexOf(aux);
            if(sender == btnDown)
            {

                jobsData.Remove(aux);
                jobsData.Insert(Index+1, aux);
                jobs.SelectedItem = aux;
            }
            else if (sender == btnUp)
            {

                jobsData.Remove(aux);
                jobsData.Insert(Index - 1, aux);
                jobs.SelectedItem = aux;
            }

            // Setting SelectedItem does not raise the mouse handler, so it is called directly to
            // refresh the button states and the wizard panel.
            jobs_MouseUp(this, null);
        }

        private void jobs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The panel is cleared first so that only the selected job's wizard is shown; jobs of
            // other wizard types leave it empty.
            JobArea.Children.Clear();

            if (jobs.SelectedItem == null)
            {
                btnDown.IsEnabled = false;
                btnUp.IsEnabled = false;
                return;
            }
            else
            {
                btnDown.IsEnabled = jobs.SelectedIndex < jobs.Items.Count - 1;
                btnUp.IsEnabled = jobs.SelectedIndex > 0 && jobs.Items.Count > 1;
            }

           
            var j = jobs.SelectedItem as JobClass;
            if( j.Job.WizzType == AutoWizzType.XamlWizzard)//Xaml
            {
                JobArea.Children.Add(j.Job.getXamlWizzard() as UIElement);
            }
        }

        

        private void CancelClickBtn(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Save_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (jobsData.Count > 0);
        }

        private void Save_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            var saveFile = new SaveFileDialog();
            saveFile.Title = "Speichere Job-Liste";
            saveFile.Filter = "RALVONO Job Liste (*.lmjl)|*.lmjl|Alle Dateien (*.*)|*.*";
            if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
               // Create makes or overwrites the file; the stream is closed when the BinaryWriter
               // in SaveFile is disposed.
               SaveFile(new FileInfo(saveFile.FileName).Create());
            }
            saveFile.Dispose();
        }

        private void SaveFile(FileStream f)
        {
            using(var bw = new System.IO.BinaryWriter(f))
            {
                SaveFile(bw);
            }
        }

        /// <summary>
        /// Layout: the head characters without a length prefix, int32 version 1, int32 job count,
        /// then per job its 16-byte identifier GUID, an int32 byte length and the job's buffer.
        /// Example: two jobs with 10- and 4-byte buffers add 30 and 24 bytes after the header.
        /// </summary>
        private void SaveFile(BinaryWriter bw)
        {

            //Head
            bw.Write(FileHead.ToCharArray());

            //version
            bw.Write(1);

            //number
            bw.Write(jobsData.Count);

            //jobs
            for (int i = 0; i < jobsData.Count; i++)
            {
                bw.Write(jobsData[i].Job.getIdentifier().ToByteArray());
                var buffer = jobsData[i].Job.WriteToBuffer();
                // The length prefix lets OpenFile01 read back exactly this job's bytes.
                bw.Write(buffer.Count());
                bw.Write(buffer);
            }
        }

        private void OpenFile(System.IO.Stream m)
        {
            using(var br = new System.IO.BinaryReader(m))
            {
                OpenFile(br);
            }
        }

        private void OpenFile(System.IO.BinaryReader br)
        { 

            //Head
            if( new string(br.ReadChars(FileHead.Count() )) != FileHead)
            { 
                // Thrown before anything is cleared, so a rejected file leaves the current list
                // unchanged; Open_Exec shows the message.
                throw new FileFormatException("Es handelt sich nicht um eine gültige Job-Liste");
            }

            //version
            int version = br.ReadInt32();
            // Only version 1 is read; any other value ends the load with an exception.
            if(version == 1)
            {
                OpenFile01(br);
                return;
            }
            throw new FileFormatException("Es handelt sich um eine unbekannte Dateiversion. Wurde die Datei mit einer neueren Version erstellt?");
        }


        private void OpenFile01(BinaryReader br)
        {
            // The loaded jobs replace the current list rather than being merged into it.
            jobsData.Clear();

            //count
            int count = br.ReadInt32();

            bool fail = false;
            for (int i = 0; i < count; i++)
            {
                // Identifier and buffer are read even for unknown plugins, which keeps the reader
                // aligned on the next job entry.
                var id = new Guid(br.ReadBytes(16));
                int bc = br.ReadInt32();
                byte[] buffer = br.ReadBytes(bc);
                if(AutoJobs.Any(x=>x.getIdentifier() == id ))
                {
                    // The matching plugin rebuilds the job from its saved bytes, using the current
                    // callback.
                    var job = AutoJobs.First(x => x.getIdentifier() == id ).LoadBuffer(buffer,_callback);
                    job.NameHasChanged += JobNameChanged;
                    jobsData.Add(new JobClass(job));
                }
                else
                {
                    // Entries without a matching plugin are skipped; a single message after the
                    // loop reports that at least one was dropped.
                    fail = true;
                }
            }
            if (fail)
                System.Windows.MessageBox.Show("Es traten Fehler beim Laden auf.", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void JobNameChanged(object sender, EventArgs e)
        {
            // ResetItem makes the bound list re-read the entry, so JobClass.ToString shows the new
            // name.
            if (jobsData.Any(x => x.Job == sender))
            {
                var job = jobsData.First(x => x.Job == sender);
                var index = jobsData.IndexOf(job);
                jobsData.ResetItem(index);
            }
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (jobs.SelectedItem != null)
            {
                jobsData.Remove(jobs.SelectedItem as JobClass);
                jobsData.ResetBindings();
            }
        }

        private void Open_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Open_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            var openFile = new OpenFileDialog();
            openFile.Title = "Job-Liste laden...";
            openFile.Filter = "RALVONO Job Liste (*.lmjl)|*.lmjl|Alle Dateien (*.*)|*.*";
            if (openFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    OpenFile(openFile.OpenFile());
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            openFile.Dispose();
        }

        private void Exec_Can(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = jobsData.Count > 0;
        }

        private void Exec_Exec(object sender, ExecutedRoutedEventArgs e)
        {
            // The jobs are copied into an array in list order before the window is hidden.
            var CrnDlg = new PerformCronJobs(jobsData.Select(x => x.Job).ToArray());
            Hide();
            CrnDlg.Show();
            CrnDlg.Exec();
        }

        /// <summary>
        /// Wraps a job so that the list control shows its Name through ToString.
        /// </summary>
        private class JobClass
        {
            AutoJob _job;
            public JobClass(AutoJob job)
            {
                _job = job;
            }

            public AutoJob Job { get { return _job; } }

            public override string ToString()
            {
                return _job.Name;
            }
        }




    }
}
