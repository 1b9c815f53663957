using System;
using System.IO;
using System.Linq;
using BgApiDriver;
using DeviceStandIns;
using Xunit;

namespace BaseStation.Tests
{
    public class BootloaderTests : IDisposable
    {
        private const ulong TransmitterAddress = 0xC0FFEE000002;

        private readonly Bled112StandIn dongle = new Bled112StandIn();
        private readonly SimulatedTransmitter transmitter = new SimulatedTransmitter { Address = TransmitterAddress, Name = "Boot", InBootloader = true };
        private readonly SmartLoadBgApi api;
        /// <summary>
        /// Stays null until AnnounceResult is called.
        /// </summary>
        private bool? result;
        private string message;

        public BootloaderTests()
        {
            dongle.Transmitters.Add(transmitter);
            api = new SmartLoadBgApi(dongle.PortName);
            api.Open();
            PutDeviceListInCurrentDirectory();
        }

        /// <summary>
        /// The bootloader reads devices.txt at CurrentDirectory + "\devices.txt", a name that on
        /// Linux holds the backslash: put the shipped list there.
        /// </summary>
        internal static void PutDeviceListInCurrentDirectory()
        {
            // Each test gets a new temp directory, and the current directory changes for the whole
            // process.
            string directory = Directory.CreateTempSubdirectory().FullName;
            // On Windows this path is a file inside the directory. On Linux it is a file beside it
            // whose name starts with the directory's name, which is the same string the bootloader
            // builds.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "devices.txt"), directory + "\\devices.txt");
            Environment.CurrentDirectory = directory;
        }

        public void Dispose()
        {
            api.Close();
            dongle.Dispose();
        }

        /// <summary>
        /// An Intel HEX data record of instructions, each written as LL MM HH 00 at byte address
        /// 2 x its PC address.
        /// </summary>
        internal static string DataRecord(uint pcAddress, params uint[] instructions)
        {
            // Trace DataRecord(0xC00, 0x040200, …): three instructions give length 12, and byte
            // address 0x1800 gives the bytes 18 00. The first instruction becomes 00 02 04 00.
            // Only the low 16 bits of the byte address fit, so higher data needs an extended
            // address record first.
            byte[] record = new byte[] { (byte)(instructions.Length * 4), (byte)(pcAddress * 2 >> 8), (byte)(pcAddress * 2), 0 }
                .Concat(instructions.SelectMany(i => new[] { (byte)i, (byte)(i >> 8), (byte)(i >> 16), (byte)0 })).ToArray();
            return ":" + string.Concat(record.Select(b => b.ToString("X2"))) + ((byte)-record.Sum(b => b)).ToString("X2");
        }

        private void Program(params string[] lines)
        {
            string hex = Path.GetTempFileName();
            File.WriteAllLines(hex, lines);
            Program(hex);
        }

        private void Program(string hexFile)
        {
            var bootloader = new BleBootloader(api, TransmitterAddress);
            bootloader.AnnounceResult = (sender, ok, text) => { result = ok; message = text; };
            bootloader.doProgram(hexFile, false);
        }

        [Fact]
        public void HexFileIsWrittenAndVerified()
        {
            // The file holds an extended linear address of 0, three instructions at 0xC00, one at
            // 0x1000, then the end record.
            Program(":020000040000FA", DataRecord(0xC00, 0x040200, 0x000C02, 0xABCDEF), DataRecord(0x1000, 0x123456), ":00000001FF");

            Assert.True(result, message);
            Assert.Equal(0x040200u, transmitter.Flash[0xC00]);
            Assert.Equal(0x000C02u, transmitter.Flash[0xC02]);
            Assert.Equal(0xABCDEFu, transmitter.Flash[0xC04]);
            Assert.Equal(0xFFFFFFu, transmitter.Flash[0xC06]);
            Assert.Equal(0x123456u, transmitter.Flash[0x1000]);
            Assert.False(transmitter.InBootloader);
        }

        [Fact]
        public void UnknownDeviceIsRefused()
        {
            // READ_ID now reports device id 0x1234 with revision 3, which the refusal message must
            // name as "1234/3".
            transmitter.DeviceId = 0x1234;
            Program(DataRecord(0xC00, 0x123456), ":00000001FF");

            Assert.False(result);
            Assert.Contains("1234/3", message);
            Assert.Empty(transmitter.Flash);
        }

        [Fact]
        public void DataInTheBootloaderAreaIsRefused()
        {
            Program(DataRecord(0x300, 0x123456), ":00000001FF");

            Assert.False(result);
            Assert.Contains("clashes with Bootloader", message);
            Assert.Empty(transmitter.Flash);
        }

        [Fact]
        public void MissingHexFileIsReported()
        {
            // A GUID name in the temp folder names a file that does not exist.
            Program(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex"));

            Assert.False(result);
            Assert.StartsWith("Exception while opening file", message);
        }
    }
}
