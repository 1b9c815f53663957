/*
 * Covers licence-key checks in UserRights, the daily CSV file of CentralisedLogManager, and the
 * edge-triggered alarms of LoadAlarmsConfigItem. The rights test writes the LicenseKeys setting,
 * and the logging test writes into a fresh temp directory.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using BaseStationNet;
using BaseStationNet.CentralisedLogger;
using BaseStationNet.LoadAlarms;
using TelemetryNet;
using Xunit;

namespace BaseStation.Tests
{
    public class RightsLoggingAlarmsTests
    {
        [Fact]
        public void KeysThatDoNotDecryptGrantNoRights()
        {
            // Valid Base64 of 128 bytes, so the refusal cannot come from a Base64 format error
            // alone.
            string wellFormed = Convert.ToBase64String(new byte[128]);
            Assert.False(UserRights.ValidateKey("not a key", 1, "0123ABCD"));
            Assert.False(UserRights.ValidateKey(wellFormed, 1, "0123ABCD"));

            BaseStationNet.Properties.Settings.Default.LicenseKeys = new StringCollection { "not a key", wellFormed };
            // Both stored keys fail, so LoadRights returns false, every right stays off and the
            // device limit is zero.
            Assert.False(UserRights.LoadRights("0123ABCD", true));
            Assert.False(UserRights.HasBasicRights || UserRights.CanViewAll || UserRights.CanViewAllFiles || UserRights.CanRunSelfTest ||
                UserRights.CanDoLoadAlarms || UserRights.CanDoCentralisedLogging || UserRights.CanResetOverloadRights || UserRights.CanDeleteEventLogs);
            Assert.Equal(0, UserRights.DeviceLimit);
        }

        private static DetailedDataReceivedEventArgs Reading(double value)
        {
            // In the CSV, 40, 87 and 12.5 show up as Signal Strength, Battery and Peak. The
            // address prints as its low 32 bits in hex, 22334455.
            return new DetailedDataReceivedEventArgs(0x1122334455, value, value, value, 40, 87, 12.5, DateTime.UtcNow, false, false,
                false, false, true, false, new DeviceVersion(1, 2), 1000, false, 0, false, false, DateTime.UtcNow);
        }

        [Fact]
        public void CentralisedLogWritesADayFileWhileEnabledOnly()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            var log = new CentralisedLogManager(directory, false);
            log.LogDetailedReading(Reading(1), "Off");
            // The manager was constructed with logging off, so nothing is written.
            Assert.Empty(Directory.GetFiles(directory));

            log.SetLoggingEnabled(true);
            log.LogDetailedReading(Reading(10.5), "Crane A");
            log.LogDetailedReading(Reading(11), "Crane A");
            log.Stop();
            // After Stop this reading is dropped, leaving the header and two lines.
            log.LogDetailedReading(Reading(12), "Crane A");

            // The file is named by the local date, as yyyy-MM-dd.csv.
            string[] lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(directory, DateTime.Now.ToString("yyyy-MM-dd") + ".csv")));
            Assert.Equal(3, lines.Length);
            Assert.Equal("Time,Cell Name,Address,Reading,Peak,Battery,Signal Strength", lines[0]);
            Assert.EndsWith(",Crane A,22334455,10.5,12.5,87,40", lines[1]);
            Assert.EndsWith(",11,12.5,87,40", lines[2]);

            var elsewhere = new CentralisedLogManager(Path.Combine(directory, "missing"), true);
            elsewhere.LogDetailedReading(Reading(1), "Nowhere");
            // With an absent directory the manager neither creates it nor throws.
            Assert.False(Directory.Exists(Path.Combine(directory, "missing")));
        }

        [Fact]
        public void LoadAlarmIsRaisedOnceAndRearmsInsideTheThresholds()
        {
            var item = new LoadAlarmsConfigItem(1, "Crane") { HighThresholdEnabled = true, HighThreshold = 100, LowThresholdEnabled = true, LowThreshold = 10 };

            Assert.Equal(LoadAlarmType.None, item.CheckReading(50));
            // 101 is above 100 and raises High; 150 raises nothing while that alarm stands.
            Assert.Equal(LoadAlarmType.High, item.CheckReading(101));
            Assert.Equal(LoadAlarmType.None, item.CheckReading(150));
            // Going straight from high to 5 raises Low, and a second 5 does not.
            Assert.Equal(LoadAlarmType.Low, item.CheckReading(5));
            Assert.Equal(LoadAlarmType.None, item.CheckReading(5));
            // 100 is not above the high threshold, so it rearms the alarm, and 120 then raises
            // High again.
            Assert.Equal(LoadAlarmType.None, item.CheckReading(100));
            Assert.Equal(LoadAlarmType.High, item.CheckReading(120));

            var disabled = new LoadAlarmsConfigItem(2, "Hoist") { HighThreshold = 100, LowThreshold = 10 };
            // Thresholds left disabled never alarm, even at 500 or -5.
            Assert.Equal(LoadAlarmType.None, disabled.CheckReading(500));
            Assert.Equal(LoadAlarmType.None, disabled.CheckReading(-5));
        }
    }
}
