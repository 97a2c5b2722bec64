/*
 * An about page in WPF fills its labels from LanguageReader strings and shows the running
 * assembly's version. On load, it puts the embedded AutoUpdater.NET license text into a text box.
 * Link clicks start a process for the link's URI, and closing returns to SettingsCategories with
 * the same check-updates flag.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Navigation;
using Lorbenia.Beldebex.DUpdater.Utils;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class AboutPage : UserControl
    {
        /// <summary>
        /// Used only to pass back to SettingsCategories on close, so the settings page keeps the
        /// same button choice.
        /// </summary>
        private bool showCheckUpdatesButton;

        public AboutPage(bool showCheckUpdatesButton)
        {
            InitializeComponent();
            this.showCheckUpdatesButton = showCheckUpdatesButton;
            // Must follow InitializeComponent, because setText writes to the named controls that
            // call creates.
            setText();
        }

        private void AboutPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The click handler reads neither argument, so passing null for both works.
            LnkAutoupdaterLicense_Click(null, null);
        }

        private void setText()
        {
            tbHeader.Text = LanguageReader.GetString("AboutPage.tbHeader.Text");
            // Gives the shared page switcher this page's header as its automation name.
            AutomationProperties.SetName(PageSwitcher.pageSwitcher, LanguageReader.GetString("AboutPage.tbHeader.Text"));
            lblDescription.Content = LanguageReader.GetString("AboutPage.lblDescription.Content");
            lblVersion.Text = LanguageReader.GetString("AboutPage.lblVersion.Content") + " " +
                Assembly.GetExecutingAssembly().GetName().Version.ToString();
            lnkLicenseAgreementsText.Text = LanguageReader.GetString("AboutPage.lnkLicenseAgreementsText.Text");
            // Uri's constructor throws if the localized string is not a valid absolute URI.
            lnkLicenseAgreements.NavigateUri = new Uri(LanguageReader.GetString("AboutPage.lnkLicenseAgreements.NavigateUri"));
            lnkUserGuideText.Text = LanguageReader.GetString("AboutPage.lnkUserGuideText.Text");
            lnkUserGuide.NavigateUri = new Uri(LanguageReader.GetString("AboutPage.lnkUserGuide.NavigateUri"));
            tb3rdPartyInfo.Text = LanguageReader.GetString("AboutPage.tb3rdPartyInfo.Text");
            btnClose.Content = LanguageReader.GetString("AboutPage.btnClose.Content");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
        }

        private void LnkAutoupdaterLicense_Click(object sender, RoutedEventArgs e)
        {
            var assembly = Assembly.GetExecutingAssembly();
            const string resourceName = "Lorbenia.Beldebex.DUpdater.Licenses.AutoUpdater.NET_LICENSE.txt";

            // GetManifestResourceStream returns null when no resource has this exact name, and
            // StreamReader then throws ArgumentNullException.
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                tbLicense.Text = reader.ReadToEnd();
            }
        }

        private void LnkLicenseAgreements_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the hyperlink's own navigation.
            e.Handled = true;
        }
    }
}
