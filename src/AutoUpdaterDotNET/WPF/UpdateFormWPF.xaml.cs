/*
 * Shows the prompt for a newly found update, filling its labels with localized text from GetString
 * and with values from the update arguments and the owning AutoUpdater instance. Each button ends
 * the modal dialog by setting DialogResult. Update first runs the prerequisite and
 * installer-argument checks, then either opens the download page or hands the download to the
 * AutoUpdater. Skip and remind later record the user's choice through the persistence provider,
 * and remind later also sets a timer. In the mandatory forced mode the window loses its title bar
 * and update-later button, and Alt or F4 closes are cancelled.
 */
using AutoUpdaterDotNET;
using Lorbenia.Beldebex.DUpdater.Utils;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using static Lorbenia.Beldebex.DUpdater.Utils.LanguageReader;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    /// <summary>
    /// UpdateFormWPF.xaml interakčná logika
    /// </summary>
    public partial class UpdateFormWPF : Window
    {
        /// <summary>
        /// Shared logger that records which button was clicked and why a prerequisite check failed.
        /// </summary>
        private static readonly ILogger LOG = LoggerFactory.GetLogger(typeof(UpdateFormWPF).FullName);

        /// <summary>
        /// Update details for this prompt (versions, download, changelog and installer data), read
        /// by every handler.
        /// </summary>
        private readonly UpdateInfoEventArgs _args;

        /// <summary>
        /// Owning updater whose settings pick which buttons show and whose methods do the download,
        /// persistence and timer work.
        /// </summary>
        private readonly AutoUpdater _autoUpdaterInstance;

        /// <summary>
        /// InitializeComponent must run first, because setText and the lines after it write to
        /// controls that it creates.
        /// </summary>
        internal UpdateFormWPF(UpdateInfoEventArgs args, AutoUpdater autoUpdaterInstance)
        {
            _args = args;
            _autoUpdaterInstance = autoUpdaterInstance;
            InitializeComponent();

            setText();

            UseLatestIE();

            buttonSkip.Visibility = _autoUpdaterInstance.ShowSkipButton ? Visibility.Visible : Visibility.Collapsed;
            buttonRemindLater.Visibility = _autoUpdaterInstance.ShowRemindLaterButton ? Visibility.Visible : Visibility.Collapsed;

            labelProductNameValue.Text = _autoUpdaterInstance.AppTitle;
            lnkDownloadUrlText.Text = getDomainNameFromUri(_args.DownloadURL);
            labelInstalledVersionValue.Text = _args.InstalledVersion.ToString();
            labelCurrentVersionValue.Text = _args.CurrentVersion;

            // Mandatory forced mode sets WindowStyle.None, which removes the title bar and its
            // close button, and hides the update-later button so the user cannot defer.
            if (_autoUpdaterInstance.Mandatory && _autoUpdaterInstance.UpdateMode == Mode.Forced)
            {
                WindowStyle = WindowStyle.None;
                buttonUpdateLater.Visibility = Visibility.Collapsed;
            }
        }

        private static string getDomainNameFromUri(string uri)
        {
            // new Uri needs an absolute URI string and throws if DownloadURL is not one.
            string host = new Uri(uri).Host;

            int index = host.LastIndexOf('.');
            for (int i = 3; index > 0 && index >= i - 3; i = index, index = host.LastIndexOf('.', i - 1)) { }

            return host.Substring(index + 1);
        }

        /// <summary>
        /// Fills every caption from the language resources. Title and the update and warning labels
        /// are format strings that take the app title, and Title also takes the new version.
        /// </summary>
        private void setText()
        {
            Title = string.Format(GetString("UpdateFormWPF.Title"),
                        _autoUpdaterInstance.AppTitle,
                        _args.CurrentVersion);
            labelUpdate.Text = string.Format(GetString("UpdateFormWPF.labelUpdate.Text"),
                        _autoUpdaterInstance.AppTitle);
            // Gives assistive technology the same sentence as the visible update label.
            System.Windows.Automation.AutomationProperties.SetHelpText(this, labelUpdate.Text);
            labelProductName.Text = GetString("UpdateFormWPF.labelProductName.Text");
            labelDownloadUrl.Text = GetString("UpdateFormWPF.labelDownloadUrl.Text");

            labelInstalledVersion.Text = GetString("UpdateFormWPF.labelInstalledVersion.Text");
            labelCurrentVersion.Text = GetString("UpdateFormWPF.labelCurrentVersion.Text");
            labelReleaseNotes.Text = GetString("UpdateFormWPF.labelReleaseNotes.Text");
            lnkReleaseNotesText.Text = GetString("UpdateFormWPF.lnkReleaseNotesText.Text");
            labelUpdateWarning.Text = string.Format(GetString("UpdateFormWPF.labelUpdateWarning.Text"), _autoUpdaterInstance.AppTitle);
            buttonUpdate.Content = GetString("UpdateFormWPF.buttonUpdate.Content");
            buttonRemindLater.Content = GetString("UpdateFormWPF.buttonRemindLater.Content");
            buttonUpdateLater.Content = GetString("UpdateFormWPF.buttonUpdateLater.Content");
            buttonSkip.Content = GetString("UpdateFormWPF.buttonSkip.Content");
            buttonSettings.Content = GetString("UpdateFormWPF.buttonSettings.Content");
        }

        private void UseLatestIE()
        {
        }

        /// <summary>
        /// Runs when the window loads, so it can read Owner, which is set before the window is
        /// shown.
        /// </summary>
        private void UpdateFormLoad(object sender, RoutedEventArgs e)
        {
            // With no changelog URL, both release-notes labels are collapsed. Otherwise the link
            // gets a Uri, which must be absolute or the constructor throws.
            if (string.IsNullOrEmpty(_args.ChangelogURL))
            {
                labelReleaseNotes.Visibility = Visibility.Collapsed;
                labelReleaseNotesValue.Visibility = Visibility.Collapsed;
            }
            else
            {
                labelReleaseNotes.Visibility = Visibility.Visible;
                labelReleaseNotesValue.Visibility = Visibility.Visible;
                lnkReleaseNotes.NavigateUri = new System.Uri(_args.ChangelogURL);
            }

            // The settings button appears only when the prompt has no owner window.
            if (Owner != null)
                buttonSettings.Visibility = Visibility.Collapsed;

            // Setting Topmost and then clearing it after a 300 ms pause raises the window above
            // others without leaving it pinned on top.
            Topmost = true;
            System.Threading.Thread.Sleep(300);
            Topmost = false;
        }

        /// <summary>
        /// Each failed check sets DialogResult to false, which closes the dialog without updating.
        /// </summary>
        private void ButtonUpdateClick(object sender, RoutedEventArgs e)
        {
            LOG.Info("Button Update clicked.");
            // Prerequisite checks run only when the app cast supplied prerequisites.
            if (_args.Prerequisites != null && !checkPrerequsites())
            {
                this.DialogResult = false;
                return;
            }
            if (!checkInstallerArgs(_args.InstallerArgs))
            {
                this.DialogResult = false;
                return;
            }

            // Opening the download page goes through the shell and always counts as success. The
            // built-in download sets DialogResult only when DownloadUpdate returns true, so on
            // false the prompt stays open.
            if (_autoUpdaterInstance.OpenDownloadPage)
            {
                var processStartInfo = new ProcessStartInfo(_args.DownloadURL);

                Process.Start(processStartInfo);

                DialogResult = true;
            }
            else
            {
                if (_autoUpdaterInstance.DownloadUpdate(_args, this))
                    DialogResult = true;
            }
        }

        private void ButtonSkipClick(object sender, RoutedEventArgs e)
        {
            LOG.Info("Button Skip clicked.");
            // new Version parses CurrentVersion and throws if the string is not a valid version.
            _autoUpdaterInstance.PersistenceProvider.SetSkippedVersion(new Version(_args.CurrentVersion));
            DialogResult = false;
        }

        /// <summary>
        /// When the user may choose the delay, the remind-later dialog's result picks one of three
        /// paths. True stores the chosen unit and amount. False is treated as a request to update
        /// now. Null returns with nothing saved and the prompt still open.
        /// </summary>
        private void ButtonRemindLaterClick(object sender, RoutedEventArgs e)
        {
            LOG.Info("Button RemindLater clicked.");
            if (_autoUpdaterInstance.LetUserSelectRemindLater)
            {
                var remindLaterForm = new RemindLaterFormWPF();
                remindLaterForm.Owner = this;
                var result = remindLaterForm.ShowDialog();

                if (result != null && result.Value)
                {
                    _autoUpdaterInstance.RemindLaterTimeSpan = remindLaterForm.RemindLaterFormat;
                    _autoUpdaterInstance.RemindLaterAt = remindLaterForm.RemindLaterAt;
                }
                else if (result != null && !result.Value)
                {
                    ButtonUpdateClick(sender, e);
                    return;
                }
                else
                {
                    return;
                }
            }
            // Clears any earlier skipped version so that the reminder applies to this update.
            _autoUpdaterInstance.PersistenceProvider.SetSkippedVersion(null);
            var remindLater = DateTime.Now;

            // Adds RemindLaterAt in the chosen unit to the current time. For example, Days with 2
            // gives now plus 48 hours. A format that matches no case leaves the reminder at the
            // current time.
            switch (_autoUpdaterInstance.RemindLaterTimeSpan)
            {
                case RemindLaterFormat.Days:
                    remindLater = DateTime.Now + TimeSpan.FromDays(_autoUpdaterInstance.RemindLaterAt);
                    break;

                case RemindLaterFormat.Hours:
                    remindLater = DateTime.Now + TimeSpan.FromHours(_autoUpdaterInstance.RemindLaterAt);
                    break;

                case RemindLaterFormat.Minutes:
                    remindLater = DateTime.Now + TimeSpan.FromMinutes(_autoUpdaterInstance.RemindLaterAt);
                    break;
            }

            _autoUpdaterInstance.PersistenceProvider.SetRemindLater(remindLater);

            // Persists the reminder and arms the in-process timer for the same moment before the
            // dialog closes.
            _autoUpdaterInstance.SetTimer(remindLater);
            DialogResult = false;
        }

        /// <summary>
        /// Only in mandatory forced mode, a close is cancelled if either Alt key or F4 is held at
        /// that moment. Closes made by setting DialogResult go through when those keys are not
        /// down.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_autoUpdaterInstance.Mandatory && _autoUpdaterInstance.UpdateMode == Mode.Forced)
                e.Cancel = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) ||
                    System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt) ||
                    System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.F4);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Runs on every close path, so the updater's Running flag is cleared whichever button
            // ended the dialog.
            _autoUpdaterInstance.Running = false;
        }

        private void ButtonUpdateLater_Click(object sender, RoutedEventArgs e)
        {
            LOG.Info("Button UpdateLater clicked.");
            DialogResult = false;
        }

        /// <summary>
        /// Only an explicit false result from a warning dialog stops the update. True or null lets
        /// the check continue.
        /// </summary>
        private bool checkPrerequsites()
        {
            if (!checkDotNetFramework())
            {
                MessageWithHyperlink win = new MessageWithHyperlink();
                win.Owner = this;
                // A missing .NET Framework release gets a dialog that names the required app and
                // links to its download URL.
                win.MessageText = string.Format(GetString("UpdateFormWPF.Code.DotNetFrameworkRequired"), _args.Prerequisites.DotNetFramework.RequiredAppName);
                win.HyperlinkText = string.Format(GetString("UpdateFormWPF.Code.DotNetFrameworkHyperlinkText"), _args.Prerequisites.DotNetFramework.DownloadAppName);
                win.HyperlinkUrl = _args.Prerequisites.DotNetFramework.DownloadAppUrl;
                var result = win.ShowDialog();
                if (result != null && result == false)
                    return false;
            }

            // Any unknown prerequisite text is logged as an error. The dialog then offers only a
            // cancel choice and links to the update's download URL.
            if (!string.IsNullOrWhiteSpace(_args.Prerequisites.UnknownPrerequisites))
            {
                LOG.Error("AppCast contains unknown prerequisities.");
                MessageWithHyperlink win = new MessageWithHyperlink();
                win.Owner = this;
                win.MessageText = GetString("UpdateFormWPF.Code.UnknownPrerequisitesText");
                win.HyperlinkText = string.Format(GetString("UpdateFormWPF.Code.UnknownPrerequisitesHyperlinkText"), _autoUpdaterInstance.AppTitle);
                win.HyperlinkUrl = _args.DownloadURL;
                win.OnlyCancel = true;
                var result = win.ShowDialog();
                if (result != null && result == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// No required release means the check passes. A value that is not numeric makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private bool checkDotNetFramework()
        {
            if (string.IsNullOrWhiteSpace(_args.Prerequisites.DotNetFramework?.RequiredRelease))
                return true;
            int reqRelease = Convert.ToInt32(_args.Prerequisites.DotNetFramework.RequiredRelease);
            // Requirements at or above the 4.5 release number are compared with the Release value
            // under the 32-bit v4 Full key. A missing key or value fails the check.
            if (reqRelease >= 378389)
            {
                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                    {
                        int release = (int)ndpKey.GetValue("Release");
                        //.NET 4.5 has release 378389
                        //.NET 4.5.1 has release 378675
                        //.NET 4.5.2 has release 379893
                        //.NET 4.6 has release 393295
                        if (release >= reqRelease)
                            return true; //Checking OK
                        else
                        {
                            LOG.Error($"Required .NET Framework release ({reqRelease}) is greater than installed ({release}).");
                            return false;
                        }
                    }
                    else
                    {
                        LOG.Error("Key Release for .NET Framework is not found.");
                        return false;
                    }
                }
            }
            else
            {
                // Requirements below 4.5 pass if either the v4 Full key or the v4 Client key
                // exists.
                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    if (ndpKey != null)
                        return true;
                }
                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client\\"))
                {
                    if (ndpKey != null)
                        return true;
                }
                LOG.Error("Installed .NET Framework version is lower than 4.0.");
                return false;
            }
        }

        private bool checkInstallerArgs(string installerArgs)
        {
            // A case-insensitive substring test, so any argument text containing "passive" skips
            // the license notice. Otherwise only an explicit false result from the notice cancels
            // the update.
            if (!installerArgs.ToLower().Contains("passive"))
            {
                MessageWithHyperlink win = new MessageWithHyperlink();
                win.Owner = this;
                win.MessageText = GetString("UpdateFormWPF.Code.RequiredAcceptLicense");
                win.HyperlinkUrl = null;
                var result = win.ShowDialog();
                if (result != null && result == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the changelog through the shell. Setting Handled stops the Hyperlink from trying
        /// to navigate on its own.
        /// </summary>
        private void LnkReleaseNotes_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var processStartInfo = new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(processStartInfo);
            e.Handled = true;
        }

        private void ButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings window opens modally, owned by this prompt, centred on the screen and
            // kept off the taskbar.
            Window win = new SettingsWindow(false);
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowInTaskbar = false;
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// The link text shows only the shortened domain, while this window gets the app title and
        /// the full download URL.
        /// </summary>
        private void LnkDownloadUrl_Click(object sender, RoutedEventArgs e)
        {
            Window win = new LocationWindow(_autoUpdaterInstance.AppTitle, _args.DownloadURL);
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowInTaskbar = false;
            win.Owner = this;
            win.ShowDialog();
        }
    }
}
