/*
 * Window that hosts the settings pages. It registers itself as PageSwitcher's target and then
 * opens the categories page, and Navigate replaces its whole content with the next page.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Windows;
using System.Windows.Controls;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(bool showCheckUpdatesButton = true)
        {            
            InitializeComponent();
            // This must come before the switch below, since the categories page uses
            // PageSwitcher.pageSwitcher in its constructor.
            PageSwitcher.pageSwitcher = this;
            PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
        }

        public void Navigate(UserControl nextPage)
        {
            this.Content = nextPage;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A window opened with an owner cannot be resized.
            if (Owner != null)
                ResizeMode = ResizeMode.NoResize;
        }
    }
}
