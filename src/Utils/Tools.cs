/*
 * Shows a splash window on its own STA thread and closes it from any thread. ShowSplashWpf starts
 * that thread, which creates the window and blocks in ShowDialog. The static thread and window
 * fields are shared between the two methods. CloseSplashWpf waits for the window to exist, then,
 * if called off the window's thread, re-posts itself to the window's dispatcher so the close runs
 * on the thread that owns the window.
 */
using Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF;
using System;
using System.Drawing.Imaging;
using System.Threading;
using DD = System.Diagnostics;


namespace Lorbenia.Beldebex.DUpdater.Utils
{
    internal static class Tools
    {
        #region WPF Splash
        private static Thread thSplash;
        private static frmSplash spWpf;
        public static void ShowSplashWpf()
        {
            thSplash = new Thread(doSplashWpf);
            thSplash.SetApartmentState(ApartmentState.STA);
            thSplash.Start();
            Thread.Sleep(150);
        }

        public static void CloseSplashWpf()
        {
            if (thSplash != null)
            {
                try
                {
                    // Polls once a second for up to ten seconds, because the window is assigned on
                    // the splash thread and may not exist yet.
                    for (int i = 0; i < 10; i++) { if (spWpf != null) break; else System.Threading.Thread.Sleep(1000); }

                    if (!spWpf.Dispatcher.CheckAccess())
                    {
                        // vola sa z ineho threadu...musi ist cez dispacher
                        spWpf.Dispatcher.BeginInvoke(new Action(CloseSplashWpf));
                    }
                    else
                    {
                        spWpf.Visibility = System.Windows.Visibility.Hidden;
                        System.Threading.Thread.Sleep(50);
                        spWpf.Close();
                        System.Threading.Thread.Sleep(300);
                    }
                }
                catch
                {
                }
            }
        }

        private static void doSplashWpf()
        {
            try
            {
                spWpf = new frmSplash();
                spWpf.ShowDialog();
            }
            catch
            {
            }
        }
        #endregion
    }
}
