/*
 * Sends each selected project participant an HTML mail whose body comes from a text file for that
 * participant. The public constructor fills UserList from the project's participants. A chosen
 * directory is then scanned for files named after each participant's Kennung, and the select
 * button ticks every row with a usable address and a found file. Each change of SendFeedback
 * raises SendChanged, which CalcSelData uses to update the summary label and enable SendBtn.
 * Sending runs _SendMails on a worker task, which reads the SMTP and message fields and writes the
 * log and progress bar through their Dispatchers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaction logic for SendFeedback.xaml
    /// </summary>
    public partial class SendFeedback : Window
    {

        /// <summary>
        /// Row model for one participant in UserListe. ReadInDirectory sets FileFound and FilePath,
        /// and SendFeedback is set by the row or the select button.
        /// </summary>
        private class UserDataClass
        {
            private bool _SendFeedback;
            public bool _FileFound;
            public string FilePath;

            public EventHandler SendChanged;

            public string Name { get; set; }
            public string Kennung { get; set; }
            public string Mail { get; set; }
            public bool ValidMail { get { return ( Mail != null && Mail.Length > 5 && Mail.Contains('@') ); } }
            public bool FileFound { get { return _FileFound; } }
            public bool SendFeedback
            {
                get { return _SendFeedback; }

                set 
                {
                    // SendChanged fires only when the value changes and a handler is attached;
                    // otherwise the value is just stored.
                    if ((value != _SendFeedback) & (SendChanged != null))
                    {
                        _SendFeedback = value;
                        SendChanged(this, new EventArgs());
                    }
                    else
                    { _SendFeedback = value; }
                }
            }
        }

        EVRENO.EVRENO_Projekt _project;
        System.ComponentModel.BindingList<UserDataClass> UserList;

        /// <summary>
        /// Shared by all instances; it is set by setLocalization or, while still null, derived from
        /// the first window built.
        /// </summary>
        private static LocalizeMe.LocalizationStorage _storage;

        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }

        /// <summary>
        /// Builds a throwaway window through the private constructor only to derive its
        /// localization storage, then closes it.
        /// </summary>
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            var wnd = new SendFeedback();
           
            var res = LocalizeMe.Localizer.DeriveLocStorage(wnd);
            wnd.Close();
            return res;
        }

        private SendFeedback()
        {
            InitializeComponent();

            // Localizes only when storage already exists; otherwise the storage is derived from
            // this window's own texts below.
            if (_storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);

            UserList = new System.ComponentModel.BindingList<UserDataClass>();
            UserList.Add(new UserDataClass() );
            UserListe.ItemsSource = UserList;

            if (_storage == null)
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
        }

        /// <summary>
        /// Adds the message keys and default texts that the GetLocalMessage calls in this class
        /// look up.
        /// </summary>
        [LocalizeMe.BeforLocalization()]
        public void BeforeLocalization(LocalizeMe.LocalizationStorage stor)
        {
            stor.AddLocalMessage("derzeitKein", "Es wird derzeit kein Feedback versendet.");
            stor.AddLocalMessage("feedbackAn1", "Es wird ein Feedback an");
            stor.AddLocalMessage("feedbackAn2", "Personen versendet.");
            stor.AddLocalMessage("DirectoryDialog", "Geben Sie ein Verzeichnis an, in das zuvor Feedback generiert wurde...");
            stor.AddLocalMessage("noValidDir", "Kein gültiges Verzeichnis");
            stor.AddLocalMessage("feedbackForAll", "Feedback für alle Teilnehmer gefunden.");
            stor.AddLocalMessage("feedbackInDir", "Feedback in Verzeichnis gefunden.");
            stor.AddLocalMessage("feedbackNotInDir", "Kein Feedback im Verzeichnis.");
            stor.AddLocalMessage("mailsSent", "Alle Mails versandt!");
        }

        public SendFeedback(EVRENO.EVRENO_Projekt project)
        {
            _project = project;

            InitializeComponent();

            if( _storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);
            // Unlike the private constructor, this one stores the project first, because LoadUsers
            // reads its participants.
            if (_storage == null)
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);

            UserList = new System.ComponentModel.BindingList<UserDataClass>();
            UserListe.ItemsSource = UserList;
            LoadUsers();
            UserList.ResetBindings();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CalcSelData(object Sender, EventArgs e)
        {
            // Set by the select button so that per-row SendChanged events do not recompute the
            // label once for every user.
            if (_disable_CalcSelData)
                return;

            var count = UserList.Where(x => x.SendFeedback).Count();

            if (count == 0)
            {
                finalLabel.Content = _storage.GetLocalMessage("derzeitKein", "Es wird derzeit kein Feedback versendet.");
                SendBtn.IsEnabled = false;
            }
            else
            {
                // Example: with 3 rows selected, the label reads the feedbackAn1 text, then 3,
                // then the feedbackAn2 text.
                finalLabel.Content = _storage.GetLocalMessage("feedbackAn1", "Es wird ein Feedback an") + " " + count.ToString() + " " + _storage.GetLocalMessage("feedbackAn2", "Personen versendet.");
                SendBtn.IsEnabled = true;
            }
        }

        

        private void LoadUsers()
        {
            UserList.Clear();

            foreach(EVRENO.EVRENO_Teilnehmer part in _project.Teilnehmer)
            {
                // Mail stays null when the participant has no mail text, which makes ValidMail
                // false for that row.
                bool existsMail = ( part.getSpecialText(EVRENO.EVRENO_Teilnehmer.SpecialTexts.Mail, true) != null);

                var n = new UserDataClass();
                n.Kennung = part.Kennung;
                // Subscribed before the row is added, so ticking the row updates the summary.
                n.SendChanged += CalcSelData;

                n.Name = part.Name;
                n._FileFound = false;

                if (existsMail)
                {
                    n.Mail = part.getSpecialText(EVRENO.EVRENO_Teilnehmer.SpecialTexts.Mail, true);

                }
                UserList.Add(n);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.ShowNewFolderButton = false;
            dlg.Description = _storage.GetLocalMessage("DirectoryDialog", "Geben Sie ein Verzeichnis an, in das zuvor Feedback generiert wurde...");
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FeedbackDir.Text = dlg.SelectedPath;
                ReadInDirectory(FeedbackDir.Text);
            }
            dlg.Dispose();
        }

        /// <summary>
        /// A typed path is rescanned when the field loses focus, just like a path picked with the
        /// browse button.
        /// </summary>
        private void FeedbackDir_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ReadInDirectory(FeedbackDir.Text);
        }

        private void ReadInDirectory(string s)
        {
            DirectoryInfo di = null;
            // Invalid path text makes DirectoryInfo throw; di then stays null and the
            // invalid-directory message is shown.
            try { di = new DirectoryInfo(s); }
            catch (Exception) { }
            if (di == null || !di.Exists )
            {
                statLabel.Content = _storage.GetLocalMessage("noValidDir", "Kein gültiges Verzeichnis");
                statLabel.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            var files = di.EnumerateFiles("*.txt").ToArray();

            int found = 0;
            foreach (UserDataClass user in UserList)
            {
                // The match is case-insensitive because both sides are lowercased, so Kennung
                // 'AB12' matches 'ab12.txt' or 'AB12.TXT'. Only .txt files directly in the
                // directory are scanned.
                var filesFound = files.Any(x => x.Name.ToLower() == user.Kennung.ToLower() + ".txt");
                user._FileFound = filesFound;
                user.FilePath = filesFound ? files.First(x=>x.Name.ToLower() == user.Kennung.ToLower() + ".txt").FullName : null;
                if (filesFound)
                    found++;
            }
            // FileFound and FilePath are plain fields, so the bindings are reset to refresh the
            // rows.
            UserList.ResetBindings();

            // With an empty list, found 0 equals the count, so the all-found message is shown.
            if (found >= UserList.Count)
            {
                statLabel.Content = _storage.GetLocalMessage("feedbackForAll", "Feedback für alle Teilnehmer gefunden.");
                statLabel.Foreground = System.Windows.Media.Brushes.Green;
            }
            else if (found > 0)
            {
                statLabel.Content = _storage.GetLocalMessage("feedbackInDir", "Feedback in Verzeichnis gefunden.");
                statLabel.Foreground = System.Windows.Media.Brushes.GreenYellow; 
            }
            else
            {
                statLabel.Content = _storage.GetLocalMessage("feedbackNotInDir", "Kein Feedback im Verzeichnis.");
                statLabel.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void rightBtn_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedIndex += 1;
        }

        private void leftBtn_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedIndex -= 1;
        }

        /// <summary>
        /// Runs on a worker thread started by SendBtn_Click, so every control read or write goes
        /// through its Dispatcher.
        /// </summary>
        private void _SendMails()
        {
            string host = "";
            string _port = "";
            string _userpass = "";
            string _username = "";

            //get smtp settings
            SmptServer.Dispatcher.Invoke(() => {
                host = SmptServer.Text;
                _username = SmptUser.Text;
                _userpass = SmptPass.Password;
                _port = SmptPort.Text;
            });

            // The port defaults to 25. A numeric SmptPort value replaces it, and a numeric suffix
            // after ':' in the server text replaces that in turn. Example: port field 465 and
            // server text 'name:587' give host 'name' and port 587.
            int port = 25;

            int configuredPort;
            if (int.TryParse(_port, out configuredPort))
                port = configuredPort;

            if (host.Contains(":"))
            {
                string auxPort = host.Substring(host.IndexOf(':') + 1);
                host = host.Substring(0, host.IndexOf(':'));

                int parsedPort;
                if (int.TryParse(auxPort, out parsedPort))
                    port = parsedPort;
            }
            //create client
            var smtp = new SmtpClient(host, port);
            
            // Credentials and SSL are set together and only when a password was entered; with an
            // empty password the client sends without either.
            if (_userpass.Length > 0)
            {
                System.Net.NetworkCredential basicAuthenticationInfo = new
                   NetworkCredential(_username, _userpass);
                smtp.Credentials = basicAuthenticationInfo;
                smtp.EnableSsl = true;
            }
            
            string sender= "none";
            string body = "";
            string subject = "";

            AnswerTo.Dispatcher.Invoke(() => { sender = AnswerTo.Text; subject = Subject.Text; });
            // The maximum is the full row count because skipped rows also advance the bar.
            pBar.Dispatcher.Invoke(() => { pBar.Maximum = UserList.Count; pBar.Value = 0; });

            //send mails
            foreach (UserDataClass u in UserList)
            {
                if (!u.SendFeedback)
                {
                    pBar.Dispatcher.Invoke(() => { pBar.Value += 1; });
                    continue;
                }
                SendingLog.Dispatcher.Invoke(() => { SendingLog.Items.Add("Sending to " + u.Mail); });

                //variables to replace
                Dictionary<string, string> variables = new Dictionary<string, string>();
                variables.Add("Name", u.Name);
                variables.Add("Mail", u.Mail);
                // Datum holds the date and time at which this row's mail is built.
                variables.Add("Datum", DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() );

                // Rows without a found file get an empty body. Placeholders are written in braces,
                // so '{Name}' in the file becomes the row's Name.
                body = u.FilePath != null ? File.ReadAllText(u.FilePath) : "";
                foreach (var variable in variables)
                    body = body.Replace("{" + variable.Key + "}", variable.Value);

                //create mail
                MailMessage mail = new MailMessage(sender, u.Mail);

                //set body
                mail.Body = body;
                mail.IsBodyHtml = true;

                //set subject
                mail.Subject = subject;

                //send mail
                var ft = smtp.SendMailAsync(mail);
                // Waiting on each send makes sending sequential. The AggregateException from a
                // failed send is swallowed, and the task's state then decides whether an error
                // line is logged.
                try
                {
                    ft.Wait();
                }
                catch (AggregateException)
                {
                }
                if( ft.IsCanceled || ft.IsFaulted)
                { 
                    SendingLog.Dispatcher.Invoke(() => { SendingLog.Items.Add("Error: " + u.Mail + " "); });
                }

                mail.Dispose();
                pBar.Dispatcher.Invoke(()=>{ pBar.Value += 1; });
            }
            smtp.Dispose();
            // SendBtn is collapsed once the loop ends, whether or not individual sends failed.
            SendBtn.Dispatcher.Invoke(() => { SendBtn.Visibility = System.Windows.Visibility.Collapsed; });

            SendingLog.Dispatcher.Invoke(() =>
            {
                SendingLog.Items.Add("=================================");
                SendingLog.Items.Add(_storage.GetLocalMessage("mailsSent", "Alle Mails versandt!"));
            });

        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A button is enabled only where a neighbouring tab exists, which keeps the += and -=
            // in the click handlers within the tab range.
            leftBtn.IsEnabled = tabControl.SelectedIndex > 0;
            rightBtn.IsEnabled = tabControl.SelectedIndex < tabControl.Items.Count - 1;
        }

        private void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Task.Run keeps the window responsive while the sends block.
            Task.Run(() => {
                _SendMails();
            });
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            _disable_CalcSelData = true;
            foreach (var user in UserList)
            {
                // Selects exactly the rows with a valid address and a found file, and clears all
                // others.
                user.SendFeedback = user.ValidMail & user.FileFound;
            }
            _disable_CalcSelData = false;
            // A single recomputation after the loop replaces the suppressed per-row ones, and
            // ResetBindings refreshes the checkboxes.
            CalcSelData(this, new EventArgs());
            UserList.ResetBindings();
        }

        /// <summary>
        /// Guard read by CalcSelData; it is true only during the select loop.
        /// </summary>
        private bool _disable_CalcSelData;
    }
}
