/*
 * Read-only window that shows a product name and its location, both passed to the constructor. The
 * values are applied to the labels once the window has loaded, and a button copies the location to
 * the clipboard.
 */
using Lorbenia.Beldebex.DUpdater.Utils;
using System.Windows;
using System.Windows.Automation;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class LocationWindow : Window
    {
        private string productName;
        private string productLocation;

        /// <summary>
        /// The constructor only stores the values; the labels are filled in Window_Loaded together
        /// with the localized captions.
        /// </summary>
        public LocationWindow(string productName, string productLocation)
        {
            InitializeComponent();
            this.productName = productName;
            this.productLocation = productLocation;
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            setText();
            lblProductNameValue.Content = productName;
            lblProductLocationValue.Text = productLocation;
            // The location also becomes the window's automation help text, so assistive tools can
            // read it out.
            AutomationProperties.SetHelpText(this, productLocation);
        }

        private void setText()
        {
            lblCaption.Text = LanguageReader.GetString("LocationWindow.lblCaption.Text");
            AutomationProperties.SetName(this, LanguageReader.GetString("LocationWindow.lblCaption.Text"));
            lblProductName.Content = LanguageReader.GetString("LocationWindow.lblProductName.Content");
            lblProductLocation.Content = LanguageReader.GetString("LocationWindow.lblProductLocation.Content");
            btnCopyLocation.Content = LanguageReader.GetString("LocationWindow.btnCopyLocation.Content");
            btnClose.Content = LanguageReader.GetString("LocationWindow.btnClose.Content");
        }
        
        private void BtnCopyLocation_Click(object sender, RoutedEventArgs e)
        {
            // Copies the value given to the constructor, not the label text.
            Clipboard.SetText(productLocation);
        }
    }
}
