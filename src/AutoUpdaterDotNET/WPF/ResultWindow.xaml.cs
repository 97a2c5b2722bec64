/*
 * Outcome window for an update, configured by the caller through the public properties before it
 * is shown. On success the load handler collapses the instruction grid and makes the warning
 * border transparent. On failure the description takes the warning color, and the manual-download
 * and support sections follow their flags. A download URL that parses becomes the target of a
 * link, which is opened through Process.Start.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class ResultWindow : Window
    {
        public ResultWindow()
        {
            InitializeComponent();
        }
         
        private String caption;
        private String descriptionRegular = String.Empty;
        private String descriptionBold = String.Empty;
        private bool success;
        private String downloadUrl = String.Empty;
        /// <summary>
        /// Both instruction flags default to true, so on failure both sections show unless the
        /// caller turns them off; on success they have no effect.
        /// </summary>
        private bool showManualDownloadInstructions = true;
        private bool showContactSupportInstructions = true;

        public string Caption { get => caption; set => caption = value; }
        public string DescriptionRegular { get => descriptionRegular; set => descriptionRegular = value; }
        public string DescriptionBold { get => descriptionBold; set => descriptionBold = value; }
        public bool Success { get => success; set => success = value; }
        public string DownloadUrl { get => downloadUrl; set => downloadUrl = value; }
        public bool ShowManualDownloadInstructions { get => showManualDownloadInstructions; set => showManualDownloadInstructions = value; }
        public bool ShowContactSupportInstructions { get => showContactSupportInstructions; set => showContactSupportInstructions = value; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setText();
            if (success)
            {
                gInstructions.Visibility = Visibility.Collapsed;
                bdrWarning.BorderBrush = Brushes.Transparent;
            }
            else
            {
                gInstructions.Visibility = Visibility.Visible;
                lblDescription.Foreground = this.Resources["WarningColor"] as SolidColorBrush;
                gManualDownloadInstructions.Visibility = showManualDownloadInstructions ? Visibility.Visible : Visibility.Collapsed;
                gContactSupportInstructions.Visibility = showContactSupportInstructions ? Visibility.Visible : Visibility.Collapsed;
   
            }
            lblCaption.Text = Caption;
            lblDescriptionRegular.Text = DescriptionRegular;
            lblDescriptionBold.Text = DescriptionBold;
            // A single space goes between the regular and bold parts only when the regular text is
            // non-empty. For example, Regular "Update failed." and Bold "Try again" read as
            // "Update failed. Try again", while an empty Regular leaves just "Try again" with no
            // leading space.
            lblDescriptionSpace.Text = string.IsNullOrEmpty(lblDescriptionRegular.Text) ? "" : " ";

            AutomationProperties.SetHelpText(this, DescriptionRegular + DescriptionBold);
            if(!string.IsNullOrWhiteSpace(downloadUrl))
                try { lnkInstallPackage.NavigateUri = new Uri(downloadUrl); } catch { }
            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }

        private void Hyperlink_RequestNavigate(object sender,
                                       RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops further processing of the navigation once the URL
            // has been started.
            e.Handled = true;
        }

        private void setText()
        {
            lblInstallPackage.Text = LanguageReader.GetString("ResultWindow.lblInstallPackage.Text");
            lnkInstallPackageText.Text = LanguageReader.GetString("ResultWindow.lnkInstallPackage.Text");
            lblSupportMail.Text = LanguageReader.GetString("ResultWindow.lblSupportMail.Text");
            btnClose.Content = LanguageReader.GetString("ResultWindow.btnClose.Content");
        }

    }
}
