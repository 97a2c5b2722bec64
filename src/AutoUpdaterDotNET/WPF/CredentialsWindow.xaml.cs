/*
 * Modal prompt for a user name and password. The caller sets Message before showing it, and the
 * load handler shows that text with localized labels. The OK or Cancel handler then stores the
 * entries or nulls them and sets DialogResult, which ends the dialog, and callers read UserName
 * and Password afterwards.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class CredentialsWindow : Window
    {
        private string message;
        private string userName;
        private string password;
        
        public string Message { get => message; set => message = value; }
        public string UserName { get => userName; set => userName = value; }
        public string Password { get => password; set => password = value; }

        public CredentialsWindow()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// On load the window is kept topmost for 500 ms so it comes to the front, then Topmost is
        /// cleared so it can fall behind other windows again. Message is read only here, so changes
        /// made after load are not shown.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblDescription.Text = message;
            setText();
            Topmost = true;
            Thread.Sleep(500);
            Topmost = false;
        }

        private void setText()
        {
            lblCaption.Text = LanguageReader.GetString("CredentialsWindow.lblCaption.Text");
            AutomationProperties.SetName(this, LanguageReader.GetString("CredentialsWindow.lblCaption.Text"));
            lblUserName.Content = LanguageReader.GetString("CredentialsWindow.lblUserName.Content");
            lblPassword.Content = LanguageReader.GetString("CredentialsWindow.lblPassword.Content");
            btnOK.Content = LanguageReader.GetString("CredentialsWindow.btnOK.Content");
            btnCancel.Content = LanguageReader.GetString("CredentialsWindow.btnCancel.Content");
        }

        /// <summary>
        /// Any key release in a box wired to this handler enables OK, and nothing in this class
        /// disables it again.
        /// </summary>
        private void Tb_KeyUp(object sender, KeyEventArgs e)
        {
            btnOK.IsEnabled = true;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            userName = tbUserName.Text;
            password = tbPassword.Password;
            this.DialogResult = true;
        }

        /// <summary>
        /// Cancel nulls both values, so a caller reading them after a false result gets null rather
        /// than partly typed input.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            userName = null;
            password = null;
            this.DialogResult = false;
        }
    }
}
