using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseStationNet;
using BgApiDriver;
using DeviceStandIns;
using TelemetryNet;
using Xunit;

namespace BaseStation.Tests
{
    /// <summary>
    /// Records what the links tell BaseStation and a cell's tile, which are WPF.
    /// </summary>
    internal class RecordingHost : iTelemetryCallbackInterface, iDeviceView
    {
        /// <summary>
        /// Guarded by a lock on itself, because tests poll it under the same lock while the link
        /// adds to it.
        /// </summary>
        public List<IEnumerable<string>> FileDialogs = new List<IEnumerable<string>>();
        public string DownloadedCsv;
        public string DownloadedName;

        public void ShowFileDownloadDialog(bool p, IEnumerable<string> files, iDeviceView device)
        {
            lock (FileDialogs) FileDialogs.Add(files);
        }

        public void SetFileDownloadProgress(double progress, string message = "")
        {
        }

        public void AnnounceNoFilesOnDevice()
        {
        }

        public void DownloadComplete(string tempFileName, string DownloadingFileName, string SaveFileName, bool OpenAfterDownload)
        {
            DownloadedName = DownloadingFileName;
            // Keeps the text rather than the path, so tests can compare the decoded CSV directly.
            // DownloadedCsv stays null until this runs, and the download test waits on that.
            DownloadedCsv = File.ReadAllText(tempFileName);
        }

        public void DownloadFailed()
        {
        }

        public DateTime LastReadingTime { get; set; }
        public ulong Address { get; set; }
        public bool TransmitsInThousandths { get; set; }
        public uint OriginalSenderAddress { get; set; }
    }

    public class LinkTests : IDisposable
    {
        /// <summary>
        /// Shared by the simulated transmitter, the host's Address and the sender-address
        /// assertions, so all of them agree.
        /// </summary>
        private const ulong TransmitterAddress = 0xC0FFEE000003;

        private readonly Bled112StandIn dongle = new Bled112StandIn();
        private readonly SimulatedTransmitter transmitter = new SimulatedTransmitter
        {
            Address = TransmitterAddress, Name = "Crane 3", Reading = 4321, Peak = 5000, Battery = 64, Overloaded = true, VersionMajor = 2, VersionMinor = 7
        };
        private readonly RecordingHost host = new RecordingHost { Address = TransmitterAddress };
        private readonly BleTelemetryInterface ble;
        /// <summary>
        /// Only the most recent reading is kept; each DataReceived event replaces it.
        /// </summary>
        private DetailedDataReceivedEventArgs data;
        /// <summary>
        /// The HelloFromDevice handler appends to it under its own lock, and tests read it under
        /// that lock.
        /// </summary>
        private readonly List<ReportInReceivedEventArgs> hellos = new List<ReportInReceivedEventArgs>();

        public LinkTests()
        {
            // The transmitter is attached to the dongle before any link is built or opened.
            dongle.Transmitters.Add(transmitter);
            ble = new BleTelemetryInterface(host);
            ble.DataReceived += (s, e) => data = e;
            ble.HelloFromDevice += (s, e) => { lock (hellos) hellos.Add(e); };
        }

        public void Dispose()
        {
            if (ble.bgApi != null)
            {
                ble.Close();
            }
            dongle.Dispose();
        }

        /// <summary>
        /// Opens the link outside xunit's synchronisation context: xunit waits for every
        /// BackgroundWorker started under it before disposing the test, and the driver's
        /// connection worker runs until the link closes.
        /// </summary>
        private bool Open()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            return ble.Open(dongle.PortName);
        }

        /// <summary>
        /// Opens the link and waits until the transmitter's version has been fetched, so that the
        /// fetch does not run beside the test's own commands.
        /// </summary>
        private void OpenWithVersion()
        {
            Assert.True(Open());
            // Version 2.7 matches the transmitter's VersionMajor and VersionMinor, so a reading
            // that carries it shows the fetch has completed.
            BgApiDriverTests.WaitFor(() => data != null && data.Version == new DeviceVersion(2, 7));
        }

        [Fact]
        public void OnABled112TheXBeeLinkFailsAndTheBleLinkOpens()
        {
            var xbee = new XBeeTelemetryInterface(host);
            Assert.False(xbee.Open(dongle.PortName));
            xbee.Close();

            Assert.True(Open());
            Assert.Equal("EF123456", ble.GetSerialNumber());
        }

        [Fact]
        public void OnAnXBeeModuleTheXBeeLinkOpensSetsTheChannelAndScans()
        {
            using (var module = new XBeeStandIn { NoiseLevels = new byte[] { 90, 85, 80, 75, 70, 65, 60, 55, 50, 45, 40, 35 } })
            {
                var xbee = new XBeeTelemetryInterface(host);
                Assert.True(xbee.Open(module.PortName));
                Assert.Equal("40A1B2C3", xbee.GetSerialNumber());
                // Channel 15 is accepted and reaches the module, while 30 is refused.
                Assert.True(xbee.SetChannel(15));
                Assert.Equal(15, module.Channel);
                Assert.False(xbee.SetChannel(30));
                Assert.Equal(new[] { 90, 85, 80, 70, 70, 65, 60, 55, 50, 45, 40, 35 }, xbee.PerformEnergyScan());
                xbee.Close();
            }
        }

        [Fact]
        public void AdvertisingGivesHellosAndReadingsWithTheFetchedVersion()
        {
            // Logging is switched on before opening, so the readings already carry it when they
            // are checked.
            transmitter.Logging = true;
            OpenWithVersion();
            // Changed only after the version fetch; the test then waits for a hello that reports
            // the bootloader state.
            transmitter.InBootloader = true;
            BgApiDriverTests.WaitFor(() => { lock (hellos) return hellos.Any(h => h.InBootloader); });

            // These values match the transmitter's initializer. IsTared is false because the
            // initializer does not set it.
            Assert.Equal(TransmitterAddress, data.SenderAddress);
            Assert.Equal(4321, data.Reading);
            Assert.Equal(5000, data.PeakValue);
            Assert.Equal(64, data.BatteryLevel);
            Assert.True(data.Overloaded);
            Assert.True(data.Logging);
            Assert.False(data.IsTared);
            // The test waits for a hello with the name before it inspects the list. The list must
            // also hold at least one unnamed hello typed as a cell, all of them from the one
            // address.
            BgApiDriverTests.WaitFor(() => { lock (hellos) return hellos.Any(h => h.Name == "Crane 3"); });
            lock (hellos)
            {
                Assert.All(hellos, h => Assert.Equal(TransmitterAddress, h.SenderAddress));
                Assert.Contains(hellos, h => h.Name == null && h.DeviceType == TelemetryLink.DeviceType.Cell);
            }
        }

        [Fact]
        public void LogFilesAreListedDownloadedAndDecoded()
        {
            transmitter.Files["LOG001.BIN"] = new byte[] { 9, 26, 12, 13, 0xE8, 0x03, 1, 10, 2, 0, 0, 0, 0, 100, 0, 0, 0, 0xF6, 0xFF, 0xFF, 0xFF };
            OpenWithVersion();

            // The host passed here is the one that receives the listing dialog.
            Assert.True(ble.GetFileListing(0, 0, TransmitterAddress, true, host));
            // The wait skips null entries, so it ends only once a real listing arrives.
            BgApiDriverTests.WaitFor(() => { lock (host.FileDialogs) return host.FileDialogs.Any(f => f != null); });
            Assert.Equal(new[] { "LOG001.BIN" }, host.FileDialogs.Last());

            // Passes an empty save name and false for opening after download. Completion shows up
            // as DownloadComplete filling DownloadedCsv.
            ble.StartDownloadingFile("LOG001.BIN", "", false, host);
            BgApiDriverTests.WaitFor(() => host.DownloadedCsv != null);
            Assert.Equal("LOG001.BIN", host.DownloadedName);
            // Carriage returns are stripped, so the comparison holds whatever line endings the CSV
            // uses.
            Assert.Equal("13/12/2026 00:00:00.0,100,100,100\n13/12/2026 00:00:01.0,-10,-10,-10\n", host.DownloadedCsv.Replace("\r", ""));
        }

        [Fact]
        public void CalibrationIsSentAndReadBack()
        {
            OpenWithVersion();
            var sent = new CalibrationData();
            // Ten points with raw 200·p and engineering 10·p; for example, p = 9 gives raw 1800
            // and engineering 90.
            for (int p = 0; p < 10; p++)
            {
                sent.Points[p] = new CalibrationData.CalibrationPoint { RawValue = 200 * p, EngineeringValue = 10 * p };
            }

            Assert.True(ble.SendCalibrationData(TransmitterAddress, sent, 0));
            Assert.True(sent.IsEquivalent(ble.GetCalibrationData(TransmitterAddress, 0)));
        }

        [Fact]
        public void FirmwareIsUpdatedAfterTheBootloaderTypeIsAskedForAndTheTransmitterReboots()
        {
            transmitter.BootloaderType = 2;
            OpenWithVersion();
            NumericConfigValueReceivedEventArgs config = null;
            ble.NumericConfigValueReceived += (s, e) => config = e;

            // The assertions follow the call with no wait, so NumericConfigValueReceived must be
            // raised before AskForConfigValue returns.
            Assert.True(ble.AskForConfigValue(TransmitterAddress, (ushort)ConfigValueTypes.ConfigValue_BootloaderType, true, 0));
            Assert.Equal(TransmitterAddress, config.SenderAddress);
            Assert.Equal((ushort)ConfigValueTypes.ConfigValue_BootloaderType, config.ConfigValueType);
            Assert.Equal(2, config.Value);

            Assert.True(ble.PrepareForFirmwareUpdate(TransmitterAddress, true, 0));
            // The transmitter is already in its bootloader once PrepareForFirmwareUpdate returns
            // true.
            Assert.True(transmitter.InBootloader);

            FirmwareUpdateCompleteEventArgs complete = null;
            int progress = 0;
            ble.FirmwareUpdateProgressAnnounced += (s, e) => progress = e.Percentage;
            ble.FirmwareUpdateComplete += (s, e) => complete = e;
            BootloaderTests.PutDeviceListInCurrentDirectory();
            string hex = Path.GetTempFileName();
            // One data record built by BootloaderTests.DataRecord, followed by the standard Intel
            // HEX end-of-file record.
            File.WriteAllLines(hex, new[] { BootloaderTests.DataRecord(0xC00, 0x0A0B0C), ":00000001FF" });

            // Everything is checked right after UpdateFirmware returns, so completion, the final
            // 100 percent progress and the flash write must all happen inside the call.
            ble.UpdateFirmware(TransmitterAddress, hex);
            Assert.True(complete.Result, complete.Message);
            Assert.Equal(100, progress);
            Assert.Equal(0x0A0B0Cu, transmitter.Flash[0xC00]);
        }
    }
}
