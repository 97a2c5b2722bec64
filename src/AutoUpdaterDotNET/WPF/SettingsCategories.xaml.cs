/*
 * Home page of the settings window. It applies the configured language, fills in the localized
 * texts and sends each button to another page through PageSwitcher or to an update check. It
 * relies on PageSwitcher.pageSwitcher already pointing at the hosting window, which serves as
 * owner of error dialogs, as automation name target and as the window that is closed. The
 * showCheckUpdatesButton flag is passed to every page it opens, so that choice carries across
 * navigation.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class SettingsCategories : UserControl
    {
        private bool showCheckUpdatesButton;

        public SettingsCategories(bool showCheckUpdatesButton)
        {
            InitializeComponent();

            this.showCheckUpdatesButton = showCheckUpdatesButton;

            // The language from the configuration is applied before setText, so every string below
            // is read in that language.
            LanguageReader.SupportedLanguages language;
            LanguageReader.ParseLanguage(ConfigReader.CurrentLanguage, out language);
            LanguageReader.SetLanguage(language);

            if (!showCheckUpdatesButton)
            {
                btnCheckUpdates.Visibility = Visibility.Collapsed;
            }

            setText();
        }

        private void BtnGeneralSettings_Click(object sender, RoutedEventArgs e)
        {
            PageSwitcher.Switch(new GeneralSettingPage(showCheckUpdatesButton));
        }

        private void BtnProxySettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If building the proxy page throws, the exception text is shown in an error
                // dialog owned by the settings window and the current page stays. IsSingleWindow
                // is set to false because this page is switched into the settings window.
                PageSwitcher.Switch(new ProxySettingsPage("https://www.slovensko.sk", Commons.Configuration.NetworkSettings.Proxy, showCheckUpdatesButton) { IsSingleWindow = false });
            }
            catch(Exception ex)
            {
                Message message = new Message(Message.MessageType.Error);
                message.MessageDetail = ex.ToString();
                message.Owner = PageSwitcher.pageSwitcher;
                message.ShowDialog();
            }
        }

        private void setText()
        {
            tbHeader.Text = LanguageReader.GetString("SettingsCategories.tbHeader.Text");
            // The header text also names the hosting window for automation, not this control.
            AutomationProperties.SetName(PageSwitcher.pageSwitcher, LanguageReader.GetString("SettingsCategories.tbHeader.Text"));
            lblDescription.Content = LanguageReader.GetString("SettingsCategories.lblDescription.Content");
            btnGeneralSettings.Content = LanguageReader.GetString("SettingsCategories.btnGeneralSettings.Content");
            btnProxySettings.Content = LanguageReader.GetString("SettingsCategories.btnProxySettings.Content");
            btnAbout.Content = LanguageReader.GetString("SettingsCategories.btnAbout.Content");
            btnClose.Content = LanguageReader.GetString("SettingsCategories.btnClose.Content");
            btnCheckUpdates.Content = LanguageReader.GetString("SettingsCategories.btnCheckUpdates.Content");
        }

        private void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            Tools.ShowSplashWpf();
            // The control is disabled so the check cannot be started twice. StartUpdateManager
            // runs on the UI thread via Dispatcher.Invoke, and the control is re-enabled after it
            // returns or fails; a failure closes the splash and is shown.
            this.IsEnabled = false;
            // StartNew only hands the work back to the UI thread through Dispatcher.Invoke. The
            // click handler therefore returns at once, and the update check itself runs later on
            // the UI thread.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        Program.StartUpdateManager(PageSwitcher.pageSwitcher);
                    }
                    catch (Exception ex)
                    {
                        Tools.CloseSplashWpf();
                        Message message = new Message(Message.MessageType.Error);
                        message.MessageDetail = ex.ToString();
                        message.Owner = PageSwitcher.pageSwitcher;
                        message.ShowDialog();
                    }
                    this.IsEnabled = true;
                });
            });
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            PageSwitcher.Switch(new AboutPage(showCheckUpdatesButton));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes the settings window when it was opened with
            // ShowDialog.
            PageSwitcher.pageSwitcher.DialogResult = false;
        }
    }
}
