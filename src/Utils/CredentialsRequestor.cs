/*
 * Shows a modal credentials dialog owned by the given window and returns the user name, password
 * and domain through out parameters. If the dialog is closed without confirming, the method
 * returns false and sets all three to null.
 */
using System;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
    using Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF;
    using System;
    using System.Windows.Interop;


    internal class CredentialsRequestor
        {

        Window owner = null;

        public CredentialsRequestor(Window owner)
        {
            this.owner = owner;
        }

        internal bool RequestCredentials(string message, out string userName, out string password, out string domain)
        {
            CredentialsWindow cw = new CredentialsWindow();
            cw.Message = message;
            cw.Owner = owner;
            bool? ok = cw.ShowDialog();
            if (ok == true)
            {
                if (cw.UserName.IndexOf('\\') > 0)
                {
                    var split = cw.UserName.Split('\\');
                    userName = split[1];
                    password = cw.Password;
                    domain = split[0];
                }
                else
                {
                    userName = cw.UserName;
                    password = cw.Password;
                    domain = null;
                }
                return true;
            }
            else // user cancelled
            {
                userName = null;
                password = null;
                domain = null;
                return false;
            }
        }
    }
}
