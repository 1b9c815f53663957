/*
 * Shows a loading state in a cell's settings panel and asks the device for all of its settings
 * over a telemetry link, using the cell control's address and original sender address.
 */
using System.Windows;
using System.Windows.Controls;
using TelemetryNet;

namespace BaseStationNet
{
    /// <summary>
    /// Interaction logic for CellSettingsControl.xaml
    /// </summary>
    public partial class CellSettingsControl : UserControl
    {

        public CellSettingsControl()
        {
            InitializeComponent();
        }

        internal void ShowCellSettings(DeviceDetailsControl cellControl, TelemetryLink link)
        {
            //Show the "Loading Settings" Gui
            CellSettingsProgressScreen.Visibility = System.Windows.Visibility.Visible;
            CellSettingsProgressScreenGroupbox.Header = Properties.Resources.LoadingSettings;

            // The request is only sent here; the method returns without waiting for the device's
            // replies, and the progress screen stays visible after it returns.
            link.SendRequestAllSettings(cellControl.Address, true, cellControl.OriginalSenderAddress);
        }
    }
}
