/*
 * Shows a Yes/No error dialog about a failed connection to a given URL, with an optional
 * collapsible detail text. Everything is filled in the constructor, which also collapses the
 * detail section by calling setDetailVisibility once with visibleDetail set to true. Choosing Yes
 * sets DialogResult to true, so ShowDialog returns true for it.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Threading;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class MessageErrorYesNo : Window
    {
        private bool visibleDetail;

        public MessageErrorYesNo(string failedConnectionUrl, string detail)
        {
            InitializeComponent();
            setText();

            // The localized template goes to string.Format with the URL as argument {0}; a brace
            // in the template that is not a valid format item makes string.Format throw a
            // FormatException.
            lblFailedConnectionUrl.Text = string.Format(LanguageReader.GetString("MessageErrorYesNo.lblFailedConnectionUrl.Text"), failedConnectionUrl);            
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
                btnDetail.Content = LanguageReader.GetString("MessageErrorYesNo.btnDetail.Text") + " >>";
                gMessageDetail.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnDetail.Content = "<< " + LanguageReader.GetString("MessageErrorYesNo.btnDetail.Text");
                gMessageDetail.Visibility = Visibility.Visible;
            }

            visibleDetail = !visibleDetail;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void setText()
        {
            Title = LanguageReader.GetString("MessageErrorYesNo.lblCaption.Text");
            lblCaption.Text = LanguageReader.GetString("MessageErrorYesNo.lblCaption.Text");
            lblErrorMessage.Text = LanguageReader.GetString("MessageErrorYesNo.lblErrorMessage.Text");
            lblInstruction.Text = LanguageReader.GetString("MessageErrorYesNo.lblInstruction.Text");
            lblContactSupport.Text = LanguageReader.GetString("MessageErrorYesNo.lblContactSupport.Text");
            
            btnYes.Content = LanguageReader.GetString("MessageErrorYesNo.btnYes.Text");
            btnNo.Content = LanguageReader.GetString("MessageErrorYesNo.btnNo.Text");
            btnDetail.Content = LanguageReader.GetString("MessageErrorYesNo.btnDetail.Text");
            btnDetail.ToolTip = LanguageReader.GetString("MessageErrorYesNo.btnDetail.ToolTip");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Forces the window on top once so it opens in front of others; the sleep blocks the
            // UI thread for 500 ms before normal stacking returns.
            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }
    }
}
