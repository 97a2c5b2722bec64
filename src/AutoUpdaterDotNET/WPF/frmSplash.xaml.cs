/*
 * Shows a splash window whose label, title and automation name all use the same localized text,
 * which is set right after InitializeComponent has created the named label.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Lorbenia.Beldebex.DUpdater.Utils;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
  public partial class frmSplash : Window
  {
    public frmSplash()
    {
      InitializeComponent();
      setText();
    }

    private void setText()
    {
      lblInfo.Content = LanguageReader.GetString("frmSplash.lblInfo.Text");
      AutomationProperties.SetName(this, LanguageReader.GetString("frmSplash.lblInfo.Text"));
      this.Title = LanguageReader.GetString("frmSplash.lblInfo.Text");
    }
  }
}
