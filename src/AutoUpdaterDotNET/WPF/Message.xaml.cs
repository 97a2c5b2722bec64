/*
 * Shows a message window whose icon and title come from the MessageType given to the constructor,
 * and whose texts come from the MessageDescription and MessageDetail properties. frmInfo_Load
 * copies those properties into the controls only when it runs, so callers set them after
 * construction and before showing the window. The optional detail section starts collapsed and the
 * detail button toggles it through setDetailVisibility, which flips the shared visibleDetail flag
 * on each call.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Threading;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class Message : Window
    {
        private string messageDescription;
        private string messageDetail;
        /// <summary>
        /// True means the next setDetailVisibility call collapses the detail section; every call
        /// flips it.
        /// </summary>
        private bool visibleDetail;

        public enum MessageType
        {
            Info, Warning, Error
        }

        private MessageType mt;

        public Message(MessageType mt)
        {
            InitializeComponent();
            // setText also sets a generic Title, which the switch below replaces for each of the
            // three types.
            setText();
            this.mt = mt;

            switch (mt)
            {
                case MessageType.Info:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Button_more_info.png"));
                    Title = LanguageReader.GetString("Message.Code.Info");
                    break;
                case MessageType.Warning:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Button_warning.png"));
                    Title = LanguageReader.GetString("Message.Code.Warning");
                    break;
                case MessageType.Error:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Error.png"));
                    Title = LanguageReader.GetString("Message.Code.Error");
                    break;
            }

            // Starting at true makes the first setDetailVisibility call, in frmInfo_Load, collapse
            // the detail section.
            visibleDetail = true;
        }

        private void frmInfo_Load(object sender, RoutedEventArgs e)
        {
            // With no detail text the toggle button is hidden, and setDetailVisibility below still
            // collapses the detail section.
            if (string.IsNullOrWhiteSpace(messageDetail))
            {
                btnDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                tbMessageDetail.Text = messageDetail;
            }

            lblMessage.Text = messageDescription;
            setDetailVisibility();

            // Setting Topmost and clearing it again raises the window in front once; the 500 ms
            // sleep runs on the UI thread, so the window does not respond during it.
            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }

        private void btnDetail_Click(object sender, RoutedEventArgs e)
        {
            setDetailVisibility();
        }

        private void setDetailVisibility()
        {
            if (visibleDetail)
            {
                // The arrow shows the direction of the next toggle: '>>' while the detail is
                // hidden, '<<' while it is shown.
                btnDetail.Content = LanguageReader.GetString("Message.btnDetail.Text") + " >>";
                gMessageDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnDetail.Content = "<< " + LanguageReader.GetString("Message.btnDetail.Text");
                gMessageDetail.Visibility = Visibility.Visible;
            }

            visibleDetail = !visibleDetail;
        }
        private void setText()
        {
            btnClose.Content = LanguageReader.GetString("Message.btnClose.Text");
            btnClose.ToolTip = LanguageReader.GetString("Message.btnClose.ToolTip");
            btnDetail.Content = LanguageReader.GetString("Message.btnDetail.Text");
            btnDetail.ToolTip = LanguageReader.GetString("Message.btnDetail.ToolTip");
            Title = LanguageReader.GetString("Message.Text");
        }

        public string MessageDescription
        {
            get { return messageDescription; }
            set { messageDescription = value; }
        }

        public string MessageDetail
        {
            get { return messageDetail; }
            set { messageDetail = value; }
        }
    }
}
