/*
 * Tests the XBee API framing in ZigbeeEncodedSerialInterface, the ordering and formatting of
 * DeviceVersion, and FirmwareFileManager's conversion of Intel HEX files. Framing is checked both
 * on a returned buffer and on bytes written to the slave end of a pseudo-terminal. Received data
 * is fed in through DataReceived.
 */
using System;
using System.IO;
using System.IO.Ports;
using DeviceStandIns;
using TelemetryNet;
using Xunit;

namespace BaseStation.Tests
{
    public class TelemetryNetTests
    {
        [Fact]
        public void ZigbeeifyBufferBuildsHeaderAddressAndChecksum()
        {
            var zigbee = new ZigbeeEncodedSerialInterface(new SerialPort());
            zigbee.DestinationAddress = 0x0013A20040A1B2C3;
            // Payload offset 1 and count 2 take 0x11 and 0x22; the 0xAA before the offset does not
            // appear in the frame.
            byte[] frame = zigbee.ZigbeeifyBuffer(new byte[] { 0xAA, 0x11, 0x22 }, 1, 2);

            // frame[4] is not checked.
            Assert.Equal(new byte[] { 0x7E, 0x00, 0x0F, 0x00 }, frame[..4]);
            Assert.Equal(new byte[] { 0x00, 0x13, 0xA2, 0x00, 0x40, 0xA1, 0xB2, 0xC3 }, frame[5..13]);
            Assert.Equal(new byte[] { 0x00, 0x00, 0xA0, 0x11, 0x22 }, frame[13..18]);
            byte sum = 0;
            // The bytes from index 3 up to and including the checksum at 18 must sum to 0xFF
            // modulo 256.
            for (int i = 3; i <= 18; i++)
            {
                sum += frame[i];
            }
            Assert.Equal(0xFF, sum);
        }

        [Fact]
        public void SetPanIdSendsAnIdAtCommandFrameOfSixBytes()
        {
            using (var pty = new PseudoTerminal())
            using (var port = new SerialPort(pty.SlavePath, 9600))
            {
                port.Open();
                new ZigbeeEncodedSerialInterface(port).SetPanId(0x1234);
                byte[] frame = new byte[16];

                // Nine header and payload bytes plus the checksum make ten; the loop bound 3 + 6 +
                // 1 reaches that checksum.
                Assert.Equal(10, pty.Read(frame, 2000));
                Assert.Equal(new byte[] { 0x7E, 0x00, 0x06, 0x08, 0x01, (byte)'I', (byte)'D', 0x12, 0x34 }, frame[..9]);
                byte sum = 0;
                for (int i = 3; i < 3 + frame[2] + 1; i++)
                {
                    sum += frame[i];
                }
                Assert.Equal(0xFF, sum);
            }
        }

        [Fact]
        public void ReceivedBytesAreReadBackInOrderAndMissingBytesTimeOut()
        {
            var zigbee = new ZigbeeEncodedSerialInterface(new SerialPort());
            zigbee.DataReceived(new byte[] { 1, 2, 3 });
            zigbee.DataReceived(new byte[] { 4 });
            byte[] buffer = new byte[5];

            // Four bytes land from index 1, spanning both DataReceived calls, while index 0 keeps
            // its zero. With the data used up, ReadByte times out.
            zigbee.ReadBootLoaderPackets(buffer, 1, 4);

            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, buffer);
            Assert.Throws<TimeoutException>(() => zigbee.ReadByte());
        }

        [Fact]
        public void DeviceVersionOrdersByMajorThenMinorAndFormatsMinorAsTwoDigits()
        {
            // Major decides first, so minor 200 does not lift 1 above 2.
            Assert.True(new DeviceVersion(1, 200) < new DeviceVersion(2, 0));
            Assert.True(new DeviceVersion(2, 5) > new DeviceVersion(2, 4));
            Assert.Equal(new DeviceVersion(3, 7), new DeviceVersion((byte)3, (byte)7));
            Assert.Equal("1.05", new DeviceVersion(1, 5).ToString());
            Assert.Equal(2.05f, (float)new DeviceVersion(2, 5), 4);
            // Minor 5 gives 2.05 but minor 150 gives 2.15, not 2 + 150/100.
            Assert.Equal(2.15f, (float)new DeviceVersion(2, 150), 4);
            // The int constructor refuses a value that does not fit in a byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => new DeviceVersion(256, 0));
        }

        [Fact]
        public void CompressHexFileWritesRecordsInBinary()
        {
            string hex = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            File.WriteAllLines(hex, new[] { ":020000040000FA", ":04001000AABBCCDDDE", ":00000001FF" });

            Assert.True(FirmwareFileManager.CompressHexFile(hex, output));
            // Each record keeps its type, byte count, two address bytes and data, without the
            // colon or the checksum.
            Assert.Equal(new byte[] { 4, 2, 0, 0, 0, 0, 0, 4, 0, 0x10, 0xAA, 0xBB, 0xCC, 0xDD, 1, 0, 0, 0 }, File.ReadAllBytes(output));
        }

        /// <summary>
        /// Cases: a wrong checksum, no end-of-file record, an unknown record type 06 with a correct
        /// checksum, and a record missing its checksum.
        /// </summary>
        [Theory]
        [InlineData(":04001000AABBCCDDDF\n:00000001FF")]
        [InlineData(":04001000AABBCCDDDE")]
        [InlineData(":04001006AABBCCDDD8\n:00000001FF")]
        [InlineData(":04001000AABBCCDD\n:00000001FF")]
        public void CompressHexFileRejectsBadFilesWithoutWriting(string content)
        {
            string hex = Path.GetTempFileName();
            // A fresh name that does not exist yet, unlike GetTempFileName, so File.Exists shows
            // whether anything was written.
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllText(hex, content);

            Assert.False(FirmwareFileManager.CompressHexFile(hex, output));
            Assert.False(File.Exists(output));
            // A missing input file is refused as well.
            Assert.False(FirmwareFileManager.CompressHexFile(hex + ".missing", output));
        }
    }
}
