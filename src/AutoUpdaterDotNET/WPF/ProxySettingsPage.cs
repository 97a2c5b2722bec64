/*
 * Lets the user choose a proxy mode: autodetect, direct, a manual server with port and bypass
 * list, or a PAC file location. On load it fills the controls from the ProxySettings it was given,
 * if any, then loads localized labels and validates. Choosing a mode shows the matching input
 * group, and typing re-validates and enables Save. Save validates the form, builds a ProxySettings
 * from the controls, stores it in NetworkSettings and persists it, then either closes the hosting
 * dialog or returns to the settings categories page. Any exception during save is shown in an
 * error message dialog and the page stays open.
 */
using Lorbenia.Commons.Configuration;
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class ProxySettingsPage : UserControl
    {
        /// <summary>
        /// When true, Save and Cancel close the hosting window by setting DialogResult on
        /// PageSwitcher.pageSwitcher; when false, they switch it to a new SettingsCategories page.
        /// </summary>
        public bool IsSingleWindow = true;
        private String destinationUrl;
        /// <summary>
        /// Set only by the internal constructor; when it is null, setFormByProxySettings leaves the
        /// controls at their declared defaults.
        /// </summary>
        private ProxySettings proxySettings;
        private bool showCheckUpdatesButton;
        /// <summary>
        /// Stays false while setFormByProxySettings sets the radio buttons and calls
        /// changeProxyType, so filling the form from saved settings does not enable Save; only
        /// later edits do.
        /// </summary>
        private bool formLoaded;

        public ProxySettingsPage(String destinationUrl, bool showCheckUpdatesButton)
        {
            InitializeComponent();
            this.destinationUrl = destinationUrl;
            this.showCheckUpdatesButton = showCheckUpdatesButton;
        }

        public ProxySettingsPage(bool showCheckUpdatesButton)
        {
            InitializeComponent();
            this.showCheckUpdatesButton = showCheckUpdatesButton;
        }

        internal ProxySettingsPage(String destinationUrl, ProxySettings proxySettings, bool showCheckUpdatesButton)
        {
            InitializeComponent();
            this.destinationUrl = destinationUrl;
            this.showCheckUpdatesButton = showCheckUpdatesButton;
            this.proxySettings = proxySettings;
        }

        /// <summary>
        /// The order matters: the controls are filled before formLoaded is set so loading doesn't
        /// enable Save, and checkForm runs last so error labels reflect the initial values.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setFormByProxySettings();
            formLoaded = true;
            setText();
            checkForm();
        }

        /// <summary>
        /// Converts the current control values into a new ProxySettings; Autodetect and Direct
        /// carry only the type. It throws on an empty or malformed server or PAC URL, and
        /// Convert.ToInt32 throws on a non-numeric port.
        /// </summary>
        internal ProxySettings GetProxySettings()
        {
            var tmpProxy = new ProxySettings();
            tmpProxy.ProxyType = getProxyTypeFromForm();

            switch (tmpProxy.ProxyType)
            {
                case ProxySettings.ProxyTypes.Manual:
                    if (!String.IsNullOrWhiteSpace(tbNoProxy.Text))
                    {
                        tmpProxy.Bypass = new List<String>();
                        // Splits on commas or semicolons, and RemoveEmptyEntries drops empty
                        // pieces; a piece of only spaces still survives and becomes empty after
                        // trimming, so "a, ,b" gives "a", "" and "b".
                        tmpProxy.Bypass.AddRange(tbNoProxy.Text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                        for (int i = 0; i < tmpProxy.Bypass.Count; i++)
                            tmpProxy.Bypass[i] = tmpProxy.Bypass[i].Trim();
                    }
                    if (String.IsNullOrWhiteSpace(tbProxyUrl.Text))
                        throw new Exception("Empty URL.");
                    // RelativeOrAbsolute also accepts relative strings, so a value without a
                    // scheme can pass this check.
                    if (!Uri.IsWellFormedUriString(tbProxyUrl.Text, UriKind.RelativeOrAbsolute))
                        throw new Exception("Invalid proxy URL.");
                    tmpProxy.Server = tbProxyUrl.Text;

                    // An empty port box is stored as 0.
                    tmpProxy.Port = String.IsNullOrWhiteSpace(nudPort.Text) ? 0 : Convert.ToInt32(nudPort.Text);
                    break;
                case ProxySettings.ProxyTypes.Wpad:
                    if (String.IsNullOrWhiteSpace(tbPacLocation.Text))
                        throw new Exception("Empty URL.");
                    if (!Uri.IsWellFormedUriString(tbPacLocation.Text, UriKind.RelativeOrAbsolute))
                        throw new Exception("Invalid proxy URL.");
                    tmpProxy.PacUrl = tbPacLocation.Text;
                    break;
                case ProxySettings.ProxyTypes.Direct:
                    break;
                case ProxySettings.ProxyTypes.Autodetect:
                    break;
                default:
                    break;
            }

            return tmpProxy;
        }

        /// <summary>
        /// Does nothing until the control reports IsLoaded. Otherwise it shows gManualSettings only
        /// for Manual and gPAC only for Wpad, and hides both for Autodetect and Direct.
        /// </summary>
        private void changeProxyType(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                switch (getProxyTypeFromForm())
                {
                    case ProxySettings.ProxyTypes.Autodetect:
                        gManualSettings.Visibility = Visibility.Hidden;
                        gPAC.Visibility = Visibility.Hidden;
                        break;
                    case ProxySettings.ProxyTypes.Direct:
                        gManualSettings.Visibility = Visibility.Hidden;
                        gPAC.Visibility = Visibility.Hidden;
                        break;
                    case ProxySettings.ProxyTypes.Manual:
                        gManualSettings.Visibility = Visibility.Visible;
                        gPAC.Visibility = Visibility.Hidden;
                        break;
                    case ProxySettings.ProxyTypes.Wpad:
                        gManualSettings.Visibility = Visibility.Hidden;
                        gPAC.Visibility = Visibility.Visible;
                        break;
                    default:
                        break;
                }

                // Only a change made after the initial fill marks the form as changed.
                if (formLoaded)
                    btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks the buttons in a fixed order: PAC, then no proxy, then manual; anything else,
        /// including no button checked, counts as Autodetect.
        /// </summary>
        private ProxySettings.ProxyTypes getProxyTypeFromForm()
        {
            if (rbPAC.IsChecked == true)
                return ProxySettings.ProxyTypes.Wpad;
            if (rbNoProxy.IsChecked == true)
                return ProxySettings.ProxyTypes.Direct;
            if (rbManualSettings.IsChecked == true)
                return ProxySettings.ProxyTypes.Manual;
            else
                return ProxySettings.ProxyTypes.Autodetect;
        }

        /// <summary>
        /// Shows the saved settings in the controls. Bypass entries are joined with ", ", which
        /// GetProxySettings splits back apart. It calls changeProxyType directly so the visible
        /// group matches the restored mode.
        /// </summary>
        private void setFormByProxySettings()
        {
            if (proxySettings == null)
                return;

            switch (proxySettings.ProxyType)
            {
                case ProxySettings.ProxyTypes.Autodetect:
                    rbAutodetect.IsChecked = true;
                    break;
                case ProxySettings.ProxyTypes.Direct:
                    rbNoProxy.IsChecked = true;
                    break;
                case ProxySettings.ProxyTypes.Manual:
                    rbManualSettings.IsChecked = true;
                    if (proxySettings.Bypass != null && proxySettings.Bypass.Count > 0)
                        tbNoProxy.Text = String.Join(", ", proxySettings.Bypass);
                    tbProxyUrl.Text = proxySettings.Server;
                    nudPort.Text = proxySettings.Port.ToString();
                    break;
                case ProxySettings.ProxyTypes.Wpad:
                    rbPAC.IsChecked = true;
                    tbPacLocation.Text = proxySettings.PacUrl;
                    break;
            }

            changeProxyType(null, null);
        }

        private void btnRemoveCredentials_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Loads every caption from LanguageReader and also sets the automation name of the hosting
        /// window. Label strings have their colons removed, so "Port:" becomes "Port".
        /// </summary>
        private void setText()
        {
            lblConnectionSettingsHeader.Text = LanguageReader.GetString("ProxySettingsForm.lblConnectionSettingsHeader.Text");
            AutomationProperties.SetName(PageSwitcher.pageSwitcher, LanguageReader.GetString("ProxySettingsForm.lblConnectionSettingsHeader.Text"));
            lblConnectionSettingsHeader2.Content = LanguageReader.GetString("ProxySettingsForm.gbProxySettings.Text");
            rbPAC.Content = LanguageReader.GetString("ProxySettingsForm.rbWPAD.Text");
            lblPort.Content = LanguageReader.GetString("ProxySettingsForm.lblPort.Text").Replace(":", "");
            lblPacLocation.Content = LanguageReader.GetString("ProxySettingsForm.lblPacLocation.Text").Replace(":", "");
            lblNoProxy.Content = LanguageReader.GetString("ProxySettingsForm.lblNoProxy.Text").Replace(":", "");
            lblProxyUrl.Content = LanguageReader.GetString("ProxySettingsForm.lblProxyUrl.Text").Replace(":", "");
            rbManualSettings.Content = LanguageReader.GetString("ProxySettingsForm.rbManualSettings.Text");
            rbNoProxy.Content = LanguageReader.GetString("ProxySettingsForm.rbNoProxy.Text");
            rbAutodetect.Content = LanguageReader.GetString("ProxySettingsForm.rbAutodetect.Text");
            btnCancel.Content = LanguageReader.GetString("ProxySettingsForm.btnCancel.Text");
            btnSave.Content = LanguageReader.GetString("ProxySettingsForm.btnSave.Text");
            lblIncorrectProxyUrl.Content = LanguageReader.GetString("ProxySettingsForm.Code.InvalidUri");
            lblIncorrectPort.Content = LanguageReader.GetString("ProxySettingsForm.Code.InvalidPort");
            lblIncorrectPacLocation.Content = LanguageReader.GetString("ProxySettingsForm.Code.InvalidWpadFileLocation");
        }

        /// <summary>
        /// If checkForm fails, the method returns and the page stays open with its error labels
        /// showing. Any exception from GetProxySettings or SaveProxy is shown in a Message error
        /// dialog owned by pageSwitcher, with ex.ToString() as the detail.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try {
                if(!checkForm())
                    return;

                NetworkSettings.Proxy = GetProxySettings();
                NetworkSettings.SaveProxy();

                if (IsSingleWindow)
                    PageSwitcher.pageSwitcher.DialogResult = true;
                else
                    PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
            }
            catch (Exception ex) {
                var dialog = new Message(Message.MessageType.Error);
                dialog.MessageDescription = LanguageReader.GetString("ProxySettingsForm.Code.UnexpectedError");
                dialog.MessageDetail = ex.ToString();
                dialog.Owner = PageSwitcher.pageSwitcher;
                dialog.ShowDialog();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (IsSingleWindow)
                PageSwitcher.pageSwitcher.DialogResult = false;
            else
                PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
        }

        /// <summary>
        /// Any key released in a text box marks the form as changed once it has loaded, then
        /// re-runs validation so the error labels follow the typing.
        /// </summary>
        private void Tb_KeyUp(object sender, KeyEventArgs e)
        {
            if (formLoaded)
                btnSave.IsEnabled = true;
            checkForm();
        }

        private void nudPort_KeyDown(object sender, KeyEventArgs e)
        {
            // Only digit keys reach the box; other keys are swallowed except navigation, modifier,
            // Escape, Tab, Delete and Backspace keys. Return is always consumed.
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            {
                // On Return, the text must fit in a UInt16 (0 to 65535); otherwise, as with
                // "70000", the box is cleared and the form re-validated.
                if (e.Key == Key.Return)
                {
                    if (!String.IsNullOrWhiteSpace(nudPort.Text))
                        try
                        {
                            Convert.ToUInt16(nudPort.Text);
                        }
                        catch
                        {
                            nudPort.Text = String.Empty;
                            checkForm();
                        }
                    e.Handled = true;
                }
                else if (e.Key != Key.Escape && e.Key != Key.Tab && e.Key != Key.CapsLock && e.Key != Key.LeftShift && e.Key != Key.LeftCtrl && e.Key != Key.LWin &&
                    e.Key != Key.LeftAlt && e.Key != Key.RightAlt && e.Key != Key.RightCtrl && e.Key != Key.RightShift && e.Key != Key.Left && e.Key != Key.Up &&
                    e.Key != Key.Down && e.Key != Key.Right && e.Key != Key.Return && e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.System)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Hides all three error labels, then shows again only those that fail for the selected
        /// mode, returning false if any fail. An empty port is allowed, and a filled port must
        /// parse to a number from 0 to IPEndPoint.MaxPort (65535). Autodetect and Direct always
        /// pass.
        /// </summary>
        private bool checkForm()
        {
            bool ret = true;
            lblIncorrectProxyUrl.Visibility = Visibility.Hidden;
            lblIncorrectPort.Visibility = Visibility.Hidden;
            lblIncorrectPacLocation.Visibility = Visibility.Hidden;

            if (getProxyTypeFromForm() == ProxySettings.ProxyTypes.Manual)
            {
                if (!String.IsNullOrWhiteSpace(nudPort.Text))
                    try
                    {
                        Int32 port = Convert.ToInt32(nudPort.Text);
                        if (port < 0 || port > System.Net.IPEndPoint.MaxPort)
                        {
                            lblIncorrectPort.Visibility = Visibility.Visible;
                            ret = false;
                        }
                    }
                    catch
                    {
                        lblIncorrectPort.Visibility = Visibility.Visible;
                        ret = false;
                    }

                if (String.IsNullOrWhiteSpace(tbProxyUrl.Text) || !Uri.IsWellFormedUriString(tbProxyUrl.Text, UriKind.RelativeOrAbsolute))
                {
                    lblIncorrectProxyUrl.Visibility = Visibility.Visible;
                    ret = false;
                }
            }
            else if (getProxyTypeFromForm() == ProxySettings.ProxyTypes.Wpad)
            {
                if (String.IsNullOrWhiteSpace(tbPacLocation.Text) || !Uri.IsWellFormedUriString(tbPacLocation.Text, UriKind.RelativeOrAbsolute))
                {
                    lblIncorrectPacLocation.Visibility = Visibility.Visible;
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Moves focus through the four mode buttons in a fixed order: Down goes to the next button
        /// and Up to the previous one. At either end focus stays where it is. Focus alone does not
        /// check a button. The key is always marked handled, so the default arrow-key behaviour of
        /// the radio buttons does not run.
        /// </summary>
        private void RadioButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            List<RadioButton> radioButtons = new List<RadioButton> { rbAutodetect, rbNoProxy, rbManualSettings, rbPAC };

            if (e.Key == Key.Down)
            {
                for (int i = 0; i < radioButtons.Count; i++)
                    if (radioButtons[i].IsFocused && (i + 1) < radioButtons.Count)
                    {
                        radioButtons[i + 1].Focus();
                        break;
                    }

                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                for (int i = 0; i < radioButtons.Count; i++)
                    if (radioButtons[i].IsFocused && i > 0)
                    {
                        radioButtons[i - 1].Focus();
                        break;
                    }

                e.Handled = true;
            }
        }
    }
}
