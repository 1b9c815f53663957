/*
 * Checks BinaryFileDecoder on hand-built version 1, 2 and 3 log files, and SpreadsheetDataPoint on
 * lines in the decoded CSV form. Decode hands a BinaryWriter on a temp file to the caller's
 * callback, requires ParseBinaryFileToFile to succeed, and returns the output lines. V3Header
 * writes the shared version-3 header, ending in the file-type byte each test chooses. The last
 * test parses those lines under other cultures and with out-of-range numbers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using BaseStationNet;
using Xunit;

namespace BaseStation.Tests
{
    /// <summary>
    /// BinaryFileDecoder keeps its state in statics, so its tests share one class and run in turn.
    /// </summary>
    public class LogFileTests
    {
        private static string[] Decode(bool thousandths, Action<BinaryWriter> write)
        {
            string input = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            // BinaryWriter is little-endian, so each int, uint, short and ushort below lands in
            // the file low byte first.
            using (BinaryWriter writer = new BinaryWriter(File.Create(input)))
            {
                write(writer);
            }
            // Decode fails the test whenever the decoder returns false; the refusal case calls the
            // decoder directly instead.
            Assert.True(BinaryFileDecoder.ParseBinaryFileToFile(input, output, thousandths));
            return File.ReadAllLines(output);
        }

        private static void V3Header(BinaryWriter w, byte fileType)
        {
            w.Write(new byte[] { 9, 26, 12, 13 });
            w.Write((ushort)250);
            // Tests pass 1 for the standard layout, 2 for RLM and 3 for PRY.
            w.Write(fileType);
        }

        [Fact]
        public void V1ReadingsAreScaledByTheCalibrationPoints()
        {
            string[] lines = Decode(false, w =>
            {
                w.Write(new byte[] { 1, 13, 12, 26 });
                w.Write((ushort)500);
                w.Write(new byte[] { 2, 2 });
                w.Write((ushort)1000); w.Write(0u);
                w.Write((ushort)3000); w.Write(500u);
                w.Write(new byte[] { 3, 2 });
                w.Write(100u);
                w.Write((ushort)2000);
                w.Write((ushort)500);
            });

            // Values carry one decimal place, and the second time stamp is half a second after the
            // first.
            Assert.Equal(new[] { "13/12/2026 00:00:01.0,250.0,250.0,250.0", "13/12/2026 00:00:01.5,0.0,0.0,0.0" }, lines);
        }

        [Fact]
        public void V2LprFileGivesLoadMotionsLines()
        {
            string[] lines = Decode(true, w =>
            {
                w.Write(new byte[] { 7, 26, 12, 13 });
                w.Write((ushort)100);
                w.Write(new byte[] { 8, 1 });
                w.Write(2000u);
                w.Write(12345); w.Write(15); w.Write(-20); w.Write(35);
            });

            // With thousandths set, 12345 becomes 12.345, while 15, -20 and 35 become 1.5, -2.0
            // and 3.5, under a LoadMotions header line.
            Assert.Equal(new[] { "LoadMotions", "13/12/2026 00:00:02.0,12.345,1.5,-2.0,3.5" }, lines);
        }

        [Fact]
        public void V3StandardFileRepeatsTheLoadAndStepsByTheInterval()
        {
            string[] lines = Decode(false, w =>
            {
                V3Header(w, 1);
                w.Write(new byte[] { 10, 2 });
                w.Write(1000u);
                w.Write(150); w.Write(-7);
            });

            // Each load fills all three value columns, and the two time stamps are 0.2 seconds
            // apart.
            Assert.Equal(new[] { "13/12/2026 00:00:01.0,150,150,150", "13/12/2026 00:00:01.2,-7,-7,-7" }, lines);
        }

        [Fact]
        public void V3RlmFileWritesPayoutThenLoadSpeedAndPayout()
        {
            string[] lines = Decode(true, w =>
            {
                V3Header(w, 2);
                w.Write(new byte[] { 11, 1 });
                w.Write(0u);
                w.Write(2500); w.Write(1234); w.Write(5678);
            });

            // With thousandths set, 2500 and 1234 become 2.500 and 1.234, but 5678 becomes 5.68
            // with two decimals, under a Payout header.
            Assert.Equal(new[] { "Payout", "13/12/2026 00:00:00.0,2.500,1.234,5.68" }, lines);
        }

        [Fact]
        public void V3PryFileWritesLoadRollYawPitchAndStopsAtACutRecord()
        {
            string[] lines = Decode(false, w =>
            {
                V3Header(w, 3);
                w.Write(new byte[] { 12, 2 });
                w.Write(500u);
                w.Write(42); w.Write((short)11); w.Write((short)-22); w.Write((short)33);
                w.Write(43); w.Write((short)1);
            });

            // The three shorts come out divided by ten and reordered: -22 first, then 33, then 11.
            // The second record holds only one short, so it is cut and gives no line.
            Assert.Equal(new[] { "LoadMotions", "13/12/2026 00:00:00.5,42,-2.2,3.3,1.1" }, lines);
        }

        [Fact]
        public void V3UnknownSectionStopsTheDecodeAndUnknownFileTypeIsRefused()
        {
            // Assert.Throws needs exactly Exception, not a subtype. The message names the stray
            // byte 0x33 in decimal, as 51.
            var ex = Assert.Throws<Exception>(() => Decode(false, w =>
            {
                V3Header(w, 1);
                w.Write((byte)0x33);
            }));
            Assert.Contains("51", ex.Message);

            string input = Path.GetTempFileName();
            File.WriteAllBytes(input, new byte[] { 0x42, 0, 0 });
            // An unknown leading byte makes the decoder return false rather than throw.
            Assert.False(BinaryFileDecoder.ParseBinaryFileToFile(input, Path.GetTempFileName(), false));
        }

        [Fact]
        public void SpreadsheetDataPointReadsEachDecodedLayout()
        {
            // With factor 2.0, 4294967295 and 4294967290 are read as the 32-bit values -1 and -6
            // and doubled to -2 and -12, while 100 becomes 200.
            var standard = new SpreadsheetDataPoint("13/12/2026 00:00:01.0,4294967295,4294967290,100", 2.0, false);
            Assert.Equal(new DateTime(2026, 12, 13, 0, 0, 1), standard.TimeStamp);
            Assert.Equal(-2.0, standard.AverageValue);
            Assert.Equal(-12.0, standard.MinValue);
            Assert.Equal(200.0, standard.MaxValue);

            // With the RLM flag only the first value is scaled, 2 × 2.0 = 4.0; the other two stay
            // as written.
            var rlm = new SpreadsheetDataPoint("13/12/2026 00:00:00.0,2,1.234,5.68", 2.0, true);
            Assert.Equal(4.0, rlm.AverageValue);
            Assert.Equal(1.234, rlm.MinValue);
            Assert.Equal(5.68, rlm.MaxValue);

            double max = 10, min = 10;
            // An impossible date gives ExcelStartDate. Max rises from 10 to the load of 42 while
            // min stays 10, and roll, yaw and pitch are taken in column order.
            var motion = new SpreadsheetDataPoint("32/13/2026 00:00:00.5,42,-2.2,3.3,1.1", 1.0, ref max, ref min);
            Assert.Equal(SpreadsheetDataPoint.ExcelStartDate, motion.TimeStamp);
            Assert.Equal(42.0, max);
            Assert.Equal(10.0, min);
            Assert.Equal(-2.2, motion.RollValue);
            Assert.Equal(3.3, motion.YawValue);
            Assert.Equal(1.1, motion.PitchValue);

            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Cultures with another decimal separator or calendar must not change how the
                // fixed format is parsed.
                foreach (string name in new[] { "de-DE", "ar-SA" })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(name);
                    var local = new SpreadsheetDataPoint("13/12/2026 00:00:01.0,2,1.5,2.5", 1.0, false);
                    Assert.Equal(new DateTime(2026, 12, 13, 0, 0, 1), local.TimeStamp);
                    Assert.Equal(1.5, local.MinValue);
                    Assert.Equal(2.5, local.MaxValue);
                }
            }
            finally
            {
                // Restored in finally, so a failed assertion still leaves later tests in the
                // original culture.
                CultureInfo.CurrentCulture = culture;
            }

            // Only the time to finish is checked: the constructor must return within five seconds
            // for a 41-digit value and for 1e300.
            var huge = Task.Run(() => new SpreadsheetDataPoint("13/12/2026 00:00:01.0,1" + new string('0', 40) + ",1e300,100", 1.0, false));
            Assert.True(huge.Wait(5000));
        }
    }
}
