/*
 * Provides a WPF text prompt opened through the static Show overloads, which return the typed text
 * on OK and null otherwise. Localization uses a static storage: the first instance built without
 * one derives the storage from itself and keeps it, and later instances are localized from it.
 */
using System.Windows;

namespace VelvoBex.Dialogs
{
    /// <summary>
    /// Interaktionslogik für InputDlg.xaml
    /// </summary>
    public partial class InputDlg : Window
    {
        public static string Show(string prompt, string caption)
        {
            // The two-argument form starts with an empty text box.
            return Show(prompt, caption, "");
        }

        /// <summary>
        /// Fragt einen Text ab.
        /// </summary>
        /// <returns>der eingegebene Text oder null bei Abbruch</returns>
        public static string Show(string prompt, string caption, string defaultText)
        {
            InputDlg dialog = new InputDlg();
            dialog.Title = caption;
            dialog.Prompt.Text = prompt;
            // A null default text shows an empty box.
            dialog.Eingabe.Text = defaultText ?? "";
            dialog.Eingabe.Focus();
            // ShowDialog returns a nullable bool, so only an explicit true counts as OK; closing
            // the window does not.
            if (dialog.ShowDialog() == true)
                return dialog.Eingabe.Text;
            return null;
        }

        private static LocalizeMe.LocalizationStorage _storage = null;
        public static void setLocalization(LocalizeMe.LocalizationStorage storage)
        {
            _storage = storage;
        }
        public static LocalizeMe.LocalizationStorage getLocalization()
        {
            // Builds a throwaway window only to derive its storage. When no storage is set yet,
            // the constructor also fills _storage as a side effect.
            InputDlg temp = new InputDlg();
            LocalizeMe.LocalizationStorage result = LocalizeMe.Localizer.DeriveLocStorage(temp);
            temp.Close();
            return result;
        }

        private InputDlg()
        : base()
        {
            InitializeComponent();
            if (_storage != null)
                LocalizeMe.Localizer.Localize(_storage, this);
            else
                _storage = LocalizeMe.Localizer.DeriveLocStorage(this);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window with true.
            this.DialogResult = true;
        }
    }
}
