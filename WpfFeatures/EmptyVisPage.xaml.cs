/*
 * Shows a message-box-style panel with an optional system icon, a message text and a chosen set of
 * OK, Yes, No and Cancel buttons. The constructor turns the requested MessageBoxImage into a WPF
 * bitmap through GetIcon and sets which buttons appear. Each button handler stores its answer in
 * Result and then closes the hosting Window, so callers read Result after the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Interop;


namespace WpfFeatures
{
    /// <summary>
    /// Interaktionslogik für EmptyVisPage.xaml
    /// </summary>
    public partial class EmptyVisPage : UserControl
    {
        /// <summary>
        /// Maps a MessageBoxImage to a GDI system icon and copies it into a BitmapSource the Image
        /// control can show. Information, Error, Stop and Warning share values with Asterisk, Hand
        /// and Exclamation, so they reach the same cases, while None gives null.
        /// </summary>
        public BitmapSource GetIcon(MessageBoxImage image)
        {
            Icon icon = null;
            switch (image)
            {
                case MessageBoxImage.Asterisk:
                    icon = SystemIcons.Asterisk;
                    break;
                case MessageBoxImage.Hand:
                    icon = SystemIcons.Error;
                    break;
                case MessageBoxImage.Exclamation:
                    icon = SystemIcons.Exclamation;
                    break;
                case MessageBoxImage.Question:
                    icon = SystemIcons.Question;
                    break;
            }
            if (icon == null)
            {
                return null;
            }
            // The source rectangle covers the whole icon, so the bitmap keeps the icon's own pixel
            // size, and the copy is taken before the icon is disposed.
            var returnValue = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new System.Windows.Int32Rect(0, 0, icon.Width, icon.Height), BitmapSizeOptions.FromEmptyOptions());
            icon.Dispose();
            return returnValue;
        }
        public EmptyVisPage(string title, string Message, MessageBoxImage image, MessageBoxButton buttons)
        {
            this.InitializeComponent();
            var icon = GetIcon(image);
            if (icon != null)
            {
                this.imgBox.Source = icon;
            }
            // The image box is fixed at 64 by 64 even when no icon was set, so the layout is the
            // same for every image kind.
            this.imgBox.Width = 64;
            this.imgBox.Height = 64;
            this.MessageLabel.Text = Message;
            // Hidden, unlike Collapsed, keeps the space of each invisible button, so the visible
            // ones stay at their XAML positions. A value outside these four cases leaves the XAML
            // defaults.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    this.OKBtn.Visibility = Visibility.Visible;
                    this.YesBtn.Visibility = Visibility.Hidden;
                    this.NoBtn.Visibility = Visibility.Hidden;
                    this.CancelBtn.Visibility = Visibility.Hidden;
                    break;
                case MessageBoxButton.OKCancel:
                    this.OKBtn.Visibility = Visibility.Visible;
                    this.YesBtn.Visibility = Visibility.Hidden;
                    this.NoBtn.Visibility = Visibility.Hidden;
                    this.CancelBtn.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    this.OKBtn.Visibility = Visibility.Hidden;
                    this.YesBtn.Visibility = Visibility.Visible;
                    this.NoBtn.Visibility = Visibility.Visible;
                    this.CancelBtn.Visibility = Visibility.Hidden;
                    break;
                case MessageBoxButton.YesNoCancel:
                    this.OKBtn.Visibility = Visibility.Hidden;
                    this.YesBtn.Visibility = Visibility.Visible;
                    this.NoBtn.Visibility = Visibility.Visible;
                    this.CancelBtn.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Stays MessageBoxResult.None until a button is clicked, for example when the window is
        /// closed from its title bar.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Parent is only a Window when this control is the window's direct content; otherwise
            // Result is still set but nothing is closed.
            Window msg = this.Parent as Window;
            this.Result = MessageBoxResult.OK;
            if (msg != null)
            {
                msg.Close();
            }
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            Window msg = this.Parent as Window;
            this.Result = MessageBoxResult.Yes;
            if (msg != null)
            {
                msg.Close();
            }
        }

        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            Window msg = this.Parent as Window;
            this.Result = MessageBoxResult.No;
            if (msg != null)
            {
                msg.Close();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Window msg = this.Parent as Window;
            this.Result = MessageBoxResult.Cancel;
            if (msg != null)
            {
                msg.Close();
            }
        }
    }
}
