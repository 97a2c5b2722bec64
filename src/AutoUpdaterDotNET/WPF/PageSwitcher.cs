/*
 * Forwards page changes to one shared SettingsWindow, which must be assigned to pageSwitcher
 * before Switch is called.
 */
using System.Windows.Controls;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public static class PageSwitcher
    {
        public static SettingsWindow pageSwitcher;

        public static void Switch(UserControl newPage)
        {
            pageSwitcher.Navigate(newPage);
        }
    }
}
