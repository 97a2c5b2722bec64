/*
 * Shows a warning window with a message, an optional clickable link and Continue and Cancel
 * buttons. Callers set MessageText, HyperlinkUrl, HyperlinkText and OnlyCancel before the window
 * loads, because frmInfo_Load copies them into the controls only then. Clicking the link starts a
 * new process with its URL, and Continue sets DialogResult to true.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    /// <summary>
    /// Interaction logic for MessageWithHyperlink.xaml
    /// </summary>
    public partial class MessageWithHyperlink : Window
    {
        private string messageText;
        private string hyperlinkUrl;
        private string hyperlinkText;
        private bool onlyCancel;

        public MessageWithHyperlink()
        {
            InitializeComponent();
            setText();
            // Continue is shown by default; setting OnlyCancel to true before load hides it.
            OnlyCancel = false;
            pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Button_warning.png"));
            Title = LanguageReader.GetString("Message.Code.Warning");
        }

        private void frmInfo_Load(object sender, RoutedEventArgs e)
        {
            lblMessage.Text = messageText;

            // A null or whitespace URL hides the whole link block; otherwise new Uri needs an
            // absolute URI and throws UriFormatException for relative text such as 'docs/page'.
            if (string.IsNullOrWhiteSpace(hyperlinkUrl))
            {
                tbHypelink.Visibility = Visibility.Collapsed;
            }
            else
            {
                tbHypelink.Visibility = Visibility.Visible;
                lnkHyperlinkUrl.NavigateUri = new Uri(hyperlinkUrl);
                lnkHyperlinkText.Text = hyperlinkText;
            }

            if (onlyCancel)
            {
                btnContinue.Visibility = Visibility.Collapsed;
            }

            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }

        private void setText()
        {
            btnContinue.Content = LanguageReader.GetString("MessageWithHyperlink.btnContinue.Text");
            btnContinue.ToolTip = LanguageReader.GetString("MessageWithHyperlink.btnContinue.ToolTip");
            btnCancel.Content = LanguageReader.GetString("MessageWithHyperlink.btnCancel.Text");
        }

        public string MessageText
        {
            get { return messageText; }
            set { messageText = value; }
        }

        public string HyperlinkUrl
        {
            get { return hyperlinkUrl; }
            set { hyperlinkUrl = value; }
        }

        public string HyperlinkText
        {
            get { return hyperlinkText; }
            set { hyperlinkText = value; }
        }

        public bool OnlyCancel
        {
            get { return onlyCancel; }
            set { onlyCancel = value; }
        }

        private void LnkHyperlinkUrl_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // AbsoluteUri gives the full escaped form of the link; marking the event handled stops
            // it from being routed further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }
    }
}
