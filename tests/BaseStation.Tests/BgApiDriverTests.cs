using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BgApiDriver;
using DeviceStandIns;
using Xunit;

namespace BaseStation.Tests
{
    public class BgApiDriverTests : IDisposable
    {
        private const ulong TransmitterAddress = 0xC0FFEE000001;

        private readonly Bled112StandIn dongle = new Bled112StandIn();
        private readonly SimulatedTransmitter transmitter;
        private readonly SmartLoadBgApi api;

        public BgApiDriverTests()
        {
            // Logging and Overloaded set bits 2 and 4 of the advertisement flags. Reading, Peak,
            // Battery and Name are the values the scan test expects back.
            transmitter = new SimulatedTransmitter { Address = TransmitterAddress, Name = "Crane 1", Reading = 1234, Peak = 2000, Battery = 77, Logging = true, Overloaded = true };
            dongle.Transmitters.Add(transmitter);
            api = new SmartLoadBgApi(dongle.PortName);
            api.Open();
        }

        public void Dispose()
        {
            api.Close();
            dongle.Dispose();
        }

        /// <summary>
        /// Polls condition every 20 ms and fails the assertion once seconds have passed. It is
        /// internal static so other test classes can share it.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void OpenReadsTheDongleAddress()
        {
            Assert.Equal(0xABCDEF123456UL, api.ble_cmd_system_address_get().address.ToUInt64());
        }

        [Fact]
        public void AdvertisingGivesReadingsAndNames()
        {
            CellDataReceivedEventArgs data = null;
            ScanResultReceivedEventArgs name = null;
            api.DataReceived += (s, e) => data = e;
            api.ScanResultReceived += (s, e) => name = e;

            api.StartScanning();
            // Needs both the advertisement (data) and the scan response (name) before the asserts
            // run.
            WaitFor(() => data != null && name != null);

            Assert.Equal(TransmitterAddress, data.Address);
            Assert.Equal(1234, data.Reading);
            Assert.Equal(2000, data.PeakValue);
            Assert.Equal(77, data.BatteryLevel);
            // Trace through Advertisement: PoweredDown 0, Logging 2, Overloaded 4, InBootloader 8
            // off, Tared 16 off, giving 6.
            Assert.Equal(2 | 4, data.Flags);
            Assert.Equal(-60, data.Rssi);
            Assert.Equal("Crane 1", name.Name);
            Assert.Equal(TransmitterAddress, name.Address);
        }

        [Fact]
        public void SetNameChangesTheAdvertisedName()
        {
            var names = new List<string>();
            // The list is locked both where the handler adds and where WaitFor reads, so the two
            // never touch it at once.
            api.ScanResultReceived += (s, e) => { lock (names) names.Add(e.Name); };

            // Setting 0x00 stores the text in Name, and ScanResponse then carries the new name.
            Assert.True(api.SendSetName(TransmitterAddress, "Hoist 7", true));
            WaitFor(() => { lock (names) return names.Contains("Hoist 7"); });
        }

        [Fact]
        public void RawValueAndVersionAreRead()
        {
            // Command 0x08 returns RawValue as four big-endian bytes. Command 0x0F answers with
            // the bytes 2, 15, 4, which should become "2.15" and hardware 4.
            transmitter.RawValue = 123456;
            transmitter.VersionMajor = 2;
            transmitter.VersionMinor = 15;
            transmitter.HardwareVersion = 4;

            Assert.Equal(123456, api.GetRawValue(TransmitterAddress));
            SmartLoadBgApi.VersionInfo version = api.GetTransmitterVersionInfo(TransmitterAddress);
            Assert.Equal("2.15", version.SoftwareVersionString);
            Assert.Equal(4, version.HardwareVersion);
        }

        [Fact]
        public void CalibrationSentIsReadBack()
        {
            var sent = new CalibrationData();
            for (int p = 0; p < 10; p++)
            {
                // Raw values run from -300 to 8700. The transmitter keeps each point as the 8
                // bytes written for its index and returns them unchanged, so IsEquivalent compares
                // the values after a full round trip.
                sent.Points[p] = new CalibrationData.CalibrationPoint { RawValue = 1000 * p - 300, EngineeringValue = 50 * p };
            }

            Assert.True(api.SendCalibrationData(TransmitterAddress, sent));
            Assert.True(sent.IsEquivalent(api.GetCalibrationData(TransmitterAddress)));
        }

        [Fact]
        public void FilesAreListedDownloadedAndDeleted()
        {
            // The 57 bytes leave through next-part commands of at most 20 bytes each (20, 20, 17),
            // so progress must reach 100 over several parts.
            byte[] log = Enumerable.Range(0, 57).Select(i => (byte)(i * 7)).ToArray();
            transmitter.Files["LOG001.BIN"] = log;
            transmitter.Files["LOG002.BIN"] = new byte[] { 1 };
            List<string> files = null;
            byte[] downloaded = null;
            double progress = 0;
            api.FileListDownloadComplete += (s, e) => files = e.files;
            api.FileDownloadComplete += (s, e) => downloaded = e.fileBytes;
            api.AnnounceProgress += (s, e) => progress = Math.Max(progress, e.perc);

            api.GetFileListing(0, 0, TransmitterAddress, true);
            WaitFor(() => files != null);
            // Files is a SortedDictionary, so the names come out in key order. The listing ends
            // when the answer is a single 0 byte.
            Assert.Equal(new[] { "LOG001.BIN", "LOG002.BIN" }, files);

            api.GetFile("LOG001.BIN", TransmitterAddress);
            WaitFor(() => downloaded != null);
            Assert.Equal(log, downloaded);
            Assert.Equal(100, progress);

            Assert.True(api.DeleteFile("LOG002.BIN", TransmitterAddress, true));
            Assert.Equal(new[] { "LOG001.BIN" }, transmitter.Files.Keys);
        }

        [Fact]
        public void TransmitterErrorCodesFailTheCommand()
        {
            Assert.False(api.DeleteFile("MISSING.BIN", TransmitterAddress, true));
            Assert.False(api.SendDeviceCommand(TransmitterAddress, SmartLoadBgApi.BLE_SL_COMMANDS.BLE_SL_CMD_GET_CHECKSUM, true));
            // 0x10 has no case in SimulatedTransmitter.Write, so the write is answered with
            // UNKNOWN_COMMAND (0x84).
            Assert.Equal(SmartLoadBgApi.BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_UNKNOWN_COMMAND,
                api.WriteToRemoteCharacteristic(TransmitterAddress, SmartLoadBgApi.TagHandle.WriteTag, new byte[] { 0x10 }, true));
        }

        [Fact]
        public void ADongleThatNeverAnswersThrows()
        {
            // A bare pseudo-terminal that nothing answers on acts as a dongle that stays silent.
            // The call must throw BgApiException within 5 seconds rather than hang.
            using (var silent = new PseudoTerminal())
            {
                var mute = new SmartLoadBgApi(silent.SlavePath);
                mute.Open();
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Throws<BgApiException>(() => mute.ble_cmd_system_address_get());
                Assert.True(watch.Elapsed.TotalSeconds < 5);
                mute.Close();
            }
        }
    }
}
