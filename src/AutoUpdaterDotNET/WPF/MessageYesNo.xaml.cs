/*
 * Shows a Yes/No question window with a caller-supplied text, caption and optional collapsible
 * detail, plus an icon chosen from Message.MessageType. All content is set in the constructor, and
 * the detail section starts collapsed because setDetailVisibility runs once with visibleDetail at
 * true. Yes sets DialogResult to true so that ShowDialog returns true.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Threading;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class MessageYesNo : Window
    {
        /// <summary>
        /// True means the next setDetailVisibility call collapses the detail section and shows
        /// '&gt;&gt;'; each call flips it.
        /// </summary>
        private bool visibleDetail;

        public MessageYesNo(Message.MessageType mt, string text, string caption, string detail)
        {
            InitializeComponent();
            setText();

            // The switch picks the icon; the per-type Title it sets is replaced by caption right
            // after, so the caption is what shows.
            switch (mt)
            {
                case Message.MessageType.Info:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Button_more_info.png"));
                    Title = LanguageReader.GetString("Message.Code.Info");
                    break;
                case Message.MessageType.Warning:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Button_warning.png"));
                    Title = LanguageReader.GetString("Message.Code.Warning");
                    break;
                case Message.MessageType.Error:
                    pbMessage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/DUpdater;component/AutoUpdaterDotNET/ImagesWPF/Error.png"));
                    Title = LanguageReader.GetString("Message.Code.Error");
                    break;
            }
            Title = caption;
            lblMessage.Text = text;
            // With empty detail the button is hidden, and the call below still collapses the
            // detail grid.
            if (string.IsNullOrWhiteSpace(detail))
            {
                btnDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                tbMessageDetail.Text = detail;
            }
            visibleDetail = true;
            setDetailVisibility();
        }
        private void btnDetail_Click(object sender, RoutedEventArgs e)
        {
            setDetailVisibility();
        }

        private void setDetailVisibility()
        {
            if (visibleDetail)
            {
                btnDetail.Content = LanguageReader.GetString("MessageYesNo.btnDetail.Text") + " >>";
                gMessageDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnDetail.Content = "<< " + LanguageReader.GetString("MessageYesNo.btnDetail.Text");
                gMessageDetail.Visibility = Visibility.Visible;
            }

            visibleDetail = !visibleDetail;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Closes a window shown with ShowDialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void setText()
        {
            btnYes.Content = LanguageReader.GetString("MessageYesNo.btnYes.Text");
            btnNo.Content = LanguageReader.GetString("MessageYesNo.btnNo.Text");
            btnDetail.Content = LanguageReader.GetString("MessageYesNo.btnDetail.Text");
            btnDetail.ToolTip = LanguageReader.GetString("MessageYesNo.btnDetail.ToolTip");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Raising the window to the top and dropping it again brings it in front once; the UI
            // thread sleeps 500 ms meanwhile.
            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }
    }
}
