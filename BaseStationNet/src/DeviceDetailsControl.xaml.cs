/*
 * Holds what BaseStation learns about one cell and draws it on a tile. BaseStation and the link's
 * callbacks set its properties. Setters that change the display queue one background redraw, so a
 * burst of updates is drawn once. A DispatcherTimer marks contact as lost when no new reading time
 * resets it. Download callbacks arrive off the UI thread and move to the dispatcher before
 * touching dialogs or files. Stability samples build up with each StabilityCheck call until
 * ClearStabilityCheckStats, and StabilityCheckResults turns them into one pass-or-fail line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelemetryNet;

namespace BaseStationNet
{
    /// <summary>
    /// The tile of one cell on the main window: its name, reading, peak and state, and the buttons
    /// that start BaseStation's work for it. A stability check passes while the spread of the
    /// sampled readings stays within StabilityMaxDeviationPercent (1 %) of the cell's maximum
    /// and the spread of its battery level within StabilityMaxBatteryDeviationPercent (10 %).
    /// </summary>
    public partial class DeviceDetailsControl : UserControl, iDeviceView
    {
        /// <summary>
        /// Both limits are compared with &lt;=, so a spread exactly at the limit still passes.
        /// </summary>
        private const double StabilityMaxDeviationPercent = 1.0;
        private const double StabilityMaxBatteryDeviationPercent = 10.0;
        private static readonly TimeSpan ContactLostInterval = new TimeSpan(0, 0, 15);

        private readonly BaseStation BaseStation;
        private readonly DispatcherTimer ContactLostTimer;
        /// <summary>
        /// One entry per StabilityCheck call, kept index for index with StabilityBatteryLevels.
        /// </summary>
        private readonly List<double> StabilityReadings = new List<double>();
        private readonly List<int> StabilityBatteryLevels = new List<int>();
        /// <summary>
        /// Stays null until a report-in carries a name, and CellName falls back to the address
        /// meanwhile.
        /// </summary>
        private string name;
        private bool contactLost;
        private DateTime lastReadingTime;
        private DisplayUnit displayUnits = DisplayUnit.GetDisplayUnit();
        /// <summary>
        /// True from the moment a redraw is queued until UpdateDisplay starts, so at most one
        /// redraw waits at a time.
        /// </summary>
        private bool refreshPending;

        public DeviceDetailsControl(BaseStation baseStation, ReportInReceivedEventArgs reportInData)
        {
            InitializeComponent();
            BaseStation = baseStation;
            Address = reportInData.SenderAddress;
            OriginalSenderAddress = reportInData.OriginalSenderAddress;
            // A reading not renewed within 15 seconds marks the contact as lost.
            ContactLostTimer = new DispatcherTimer { Interval = ContactLostInterval, IsEnabled = true };
            // A DispatcherTimer repeats, so after contact is lost each further tick sets
            // ContactLost again and asks for another redraw.
            ContactLostTimer.Tick += (sender, e) => ContactLost = true;
            // The Sync button is shown only when the link does not support group names.
            SyncButton.Visibility = BaseStation.TelemetryInterface.SupportsGroupNames() ? Visibility.Collapsed : Visibility.Visible;
            // Runs after BaseStation is assigned, because the redraw it queues reads
            // BaseStation.TelemetryInterface.
            ReadReportInData(reportInData);
        }

        #region What the cell reports
        /// <summary>
        /// Only the low 32 bits are shown: in CellName, in the stability line and in report file
        /// names.
        /// </summary>
        public ulong Address { get; set; }
        /// <summary>
        /// When non-zero, load alarms match a tile by this address instead of Address. DeleteFile
        /// also passes it along with Address.
        /// </summary>
        public uint OriginalSenderAddress { get; set; }
        public int DeviceChannel { get; set; }
        public ReportInReceivedEventArgs ReportInData { get; private set; }
        public double LastReading { get; set; }
        public double LastReadingHigh { get; set; }
        public double LastReadingLow { get; set; }
        public double PeakReadingValue { get; set; }
        public DateTime PeakReadingDate { get; set; }
        public double MaxValue { get; set; }
        public byte SignalStrength { get; set; }
        public int BatteryLevel { get; set; }
        public DeviceVersion FirmwareVersion { get; set; }
        public bool Overloaded { get; set; }
        public bool HazardousArea { get; set; }
        public bool ThreeBatteries { get; set; }
        public bool Adc1251 { get; set; }
        public bool Logging { get; set; }
        public bool IsTared { get; set; }
        public Device.TransmitterTypes TransmitterType { get; set; }
        public bool TransmitsInThousandths { get; set; }
        public bool SmoothingEnabled { get; set; }
        public bool InBootloader { get; private set; }
        public bool IsHandheld { get; private set; }
        public bool PoweredDownCell { get; private set; }
        public Device.BootloaderType BootloaderType { get; set; }
        /// <summary>
        /// Holds the last value of each config type; a repeated type overwrites the earlier one.
        /// </summary>
        public Dictionary<ConfigValueTypes, int> ConfigValues { get; private set; } = new Dictionary<ConfigValueTypes, int>();
        public string CalibrationInfo { get; private set; }
        public string SelfTestResult { get; private set; }
        public WaduAddressAndLimitsReceivedEventArgs WaduAddressAndLimits { get; private set; }
        public AnalogueOutputSettingsReceivedEventArgs AnalogueOutputSettings { get; private set; }
        public StreamingSettingsReceivedEventArgs StreamingSettings { get; private set; }

        /// <summary>
        /// No link of the program reports network membership, so every cell counts as on it.
        /// </summary>
        public bool OnThisNetwork
        {
            get { return true; }
        }

        /// <summary>
        /// The name the cell reported, else its address as 8 hex digits.
        /// </summary>
        public string CellName
        {
            // For example, an unnamed cell with Address 0x12AB shows as 000012AB.
            get { return name ?? (Address & 0xFFFFFFFF).ToString("X8"); }
        }

        /// <summary>
        /// Set with every reading: restarts the contact-lost countdown.
        /// </summary>
        public DateTime LastReadingTime
        {
            get { return lastReadingTime; }
            set
            {
                lastReadingTime = value;
                // Stop then Start restarts the countdown from the full interval. This setter does
                // not clear ContactLost.
                ContactLostTimer.Stop();
                ContactLostTimer.Start();
                Refresh();
            }
        }

        public bool ContactLost
        {
            get { return contactLost; }
            set
            {
                contactLost = value;
                Refresh();
            }
        }

        public DisplayUnit DisplayUnits
        {
            get { return displayUnits; }
            set
            {
                displayUnits = value;
                Refresh();
            }
        }

        internal void ReadReportInData(ReportInReceivedEventArgs data)
        {
            ReportInData = data;
            // A report-in without a name keeps the name already known.
            if (data.Name != null) name = data.Name;
            InBootloader = data.InBootloader;
            FirmwareVersion = data.Version;
            SignalStrength = data.SignalStrength;
            IsHandheld = data.DeviceType == TelemetryLink.DeviceType.Handheld;
            // BleTelemetryInterface reports a powered-down transmitter as a Gsm device.
            PoweredDownCell = data.DeviceType == TelemetryLink.DeviceType.Gsm;
            Refresh();
        }

        internal void NumericConfigValueReceived(ConfigValueTypes configValueType, int value)
        {
            ConfigValues[configValueType] = value;
            // The firmware update waits for the bootloader type.
            if (configValueType == ConfigValueTypes.ConfigValue_BootloaderType)
            {
                BootloaderType = (Device.BootloaderType)value;
            }
        }

        internal void CalibrationInfoReceived(string calibrationInfo)
        {
            CalibrationInfo = calibrationInfo;
        }

        internal void SelfTestResultReceived(string selfTestResult)
        {
            SelfTestResult = selfTestResult;
        }

        internal void WaduAddressAndLimitsReceived(WaduAddressAndLimitsReceivedEventArgs e)
        {
            WaduAddressAndLimits = e;
        }

        internal void AnalogueOutputSettingsReceived(AnalogueOutputSettingsReceivedEventArgs e)
        {
            AnalogueOutputSettings = e;
        }

        internal void StreamingSettingsReceived(StreamingSettingsReceivedEventArgs e)
        {
            StreamingSettings = e;
        }
        #endregion

        #region Display
        /// <summary>
        /// Redraws once after the current batch of changes, which BaseStation sets together.
        /// </summary>
        private void Refresh()
        {
            if (refreshPending) return;
            refreshPending = true;
            // Background priority runs after input and rendering work, so every property set in
            // the same dispatcher turn is drawn together.
            Dispatcher.BeginInvoke(new Action(UpdateDisplay), DispatcherPriority.Background);
        }

        private void UpdateDisplay()
        {
            // Cleared before drawing, so a change made during or after this redraw queues another
            // one instead of being lost.
            refreshPending = false;
            NameText.Text = CellName;
            ReadingText.Text = DisplayUnits.ValueToString(TransmitterType, LastReading, MaxValue, TransmitsInThousandths);
            PeakText.Text = Properties.Resources.Peak + " " + DisplayUnits.ValueToString(TransmitterType, PeakReadingValue, MaxValue, TransmitsInThousandths) +
                (PeakReadingDate > DateTime.MinValue ? " (" + PeakReadingDate.ToLocalTime().ToString("g") + ")" : "");
            StatusText.Text = "Battery " + BatteryLevel + "%, signal " + SignalStrength + ", firmware " + FirmwareVersion;
            var states = new List<string>();
            if (Overloaded) states.Add(Properties.Resources.Overloaded);
            if (Logging) states.Add("Logging");
            if (IsTared) states.Add("Tared");
            if (InBootloader) states.Add("In bootloader");
            if (ContactLost) states.Add(Properties.Resources.ContactLost);
            StateText.Text = string.Join(", ", states);
            // Checked on every redraw because Adc1251 can change after the tile is built.
            CalibrateButton.Visibility = BaseStation.TelemetryInterface.UsesMk2Calibration(Adc1251) ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region Buttons
        internal void RemoveCell()
        {
            // Stopping the timer first keeps ticks from marking and redrawing a tile that is being
            // removed.
            ContactLostTimer.Stop();
            BaseStation.RemoveCell(this);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveCell();
        }

        private void ResetPeakButton_Click(object sender, RoutedEventArgs e)
        {
            BaseStation.ResetCellPeak(this);
        }

        private void FilesButton_Click(object sender, RoutedEventArgs e)
        {
            BaseStation.TelemetryInterface.GetFileListing(0, 0, Address, true, this);
        }

        private void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            BaseStation.ShowMk2CalibrationDialog(this);
        }

        private void UpdateFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Properties.Resources.PleaseSelectANewFirmwareFileToInstall,
                Filter = "Hex files (*.hex)|*.hex",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == true)
            {
                // The last argument is true only when the cell is not already in its bootloader.
                BaseStation.StartUpdatingFirmware(CellName, Address, dialog.FileName, !InBootloader);
            }
        }

        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            BaseStation.SyncCellToNetwork(this);
        }

        internal void DeleteFile(string fileName)
        {
            // The entry leaves the file dialog only when the delete reports success.
            if (BaseStation.DeleteTransmitterFile(Address, fileName, OriginalSenderAddress))
            {
                BaseStation.RemoveEntryFromFileDialog(fileName, this);
            }
        }
        #endregion

        #region Downloads (called on the link's thread)
        public void DownloadComplete(string tempFileName, string DownloadingFileName, string SaveFileName, bool OpenAfterDownload)
        {
            // Marshalled to the UI thread, because dialogs and this control's dispatcher objects
            // may only be used there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BaseStation.ShowFileDownloadDialog(false, null, null);
                string target = SaveFileName;
                // A workbook, or no save name (View), becomes a report; any other name gets the CSV.
                if (string.IsNullOrEmpty(target) || target.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(target))
                    {
                        // With no save name, a download of LOG001.bin becomes LOG001_ followed by
                        // the local time as yyyyMMddHHmmss, with a .xlsx extension, in the temp
                        // folder.
                        target = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(DownloadingFileName) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx");
                    }
                    string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportTemplate.xlsx");
                    // If the workbook cannot be built, the method returns early and nothing is
                    // opened.
                    if (!new SpreadsheetBuilder().CreateSpreadsheet(template, target, tempFileName, DownloadingFileName, DisplayUnit.GetDisplayUnit(), CellName, (Address & 0xFFFFFFFF).ToString("X8")))
                    {
                        return;
                    }
                }
                else
                {
                    // The true argument overwrites an existing file of the same name.
                    File.Copy(tempFileName, target, true);
                }
                if (OpenAfterDownload)
                {
                    // Opens the file with the application associated with its extension.
                    System.Diagnostics.Process.Start(target);
                }
            }));
        }

        public void DownloadFailed()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BaseStation.ShowFileDownloadDialog(false, null, null);
                BaseStation.ShowMessageBox(Properties.Resources.DownloadFailed, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }));
        }

        public void AnnounceNoFilesOnDevice()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BaseStation.ShowFileDownloadDialog(false, null, null);
                BaseStation.ShowMessageBox(Properties.Resources.NoFilesFoundOnDevice);
            }));
        }
        #endregion

        #region Stability check
        internal void StabilityCheck()
        {
            // Takes one sample per call; the caller decides how often samples are taken.
            StabilityReadings.Add(LastReading);
            StabilityBatteryLevels.Add(BatteryLevel);
        }

        /// <summary>
        /// One line of the final report: name, address, deviation in kg and in % of the maximum,
        /// battery deviation in %, result.
        /// </summary>
        internal bool StabilityCheckResults(out string line)
        {
            // For example, readings 100, 102 and 101 give a deviation of 2. With MaxValue 500 that
            // is 0.4 %, which passes if the battery spread is 10 or less.
            double deviation = StabilityReadings.Count > 0 ? StabilityReadings.Max() - StabilityReadings.Min() : 0;
            // A MaxValue of 0 or less gives 0 %, so the load part of the test cannot fail on
            // deviation.
            double deviationPercent = MaxValue > 0 ? 100.0 * deviation / MaxValue : 0;
            int batteryDeviation = StabilityBatteryLevels.Count > 0 ? StabilityBatteryLevels.Max() - StabilityBatteryLevels.Min() : 0;
            // With no samples both spreads are 0, yet the check fails and the line reads "Fail (no
            // readings)".
            bool pass = StabilityReadings.Count > 0 && deviationPercent <= StabilityMaxDeviationPercent && batteryDeviation <= StabilityMaxBatteryDeviationPercent;
            line = string.Format(CultureInfo.InvariantCulture, "{0}, {1:X8}, {2:0.###}, {3:0.###}, {4}, {5}",
                CellName, Address & 0xFFFFFFFF, deviation, deviationPercent, batteryDeviation, pass ? "Pass" : (StabilityReadings.Count > 0 ? "Fail" : "Fail (no readings)"));
            return pass;
        }

        internal void ClearStabilityCheckStats()
        {
            // Both lists are cleared together so their samples stay paired.
            StabilityReadings.Clear();
            StabilityBatteryLevels.Clear();
        }
        #endregion
    }
}
