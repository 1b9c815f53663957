/*
 * Hosts the calibration header bar control and binds its XAML to the control's own members.
 */
using System.Windows;
using System.Windows.Controls;

namespace BaseStationNet
{
  /// <summary>
  /// Interaction logic for CalibrationHeaderBar.xaml
  /// </summary>
  public partial class CalibrationHeaderBar : UserControl
  {
    public CalibrationHeaderBar()
    {
      InitializeComponent();
      this.DataContext = this;
    }
  }
}
