using System;
using System.Collections.Generic;

namespace BgApiDriver
{
    /// <summary>
    /// Transport and hex helpers shared by the bootloader and its rows. Bytes go to the
    /// transmitter's WriteTag and come back as indications of its ReadTag.
    /// </summary>
    public class common
    {
        public const UInt32 PM33F_ROW_SIZE_LARGE = 512;
        /// <summary>
        /// Large enough for a command header and the largest row (512 instructions of 3 bytes).
        /// </summary>
        public const int BUFFER_SIZE = (int)PM33F_ROW_SIZE_LARGE * 3 + 4;
        /// <summary>
        /// The application starts here; the bootloader lives below.
        /// </summary>
        public const UInt32 PROGRAM_START = 0xC00;

        /// <summary>
        /// At most this many bytes go in one write to the transmitter.
        /// </summary>
        private const int MAX_WRITE = 20;

        public SmartLoadBgApi bgApi;
        public UInt64 Address;

        /// <summary>
        /// Bytes that came in an indication beyond what the last read asked for.
        /// </summary>
        private readonly List<byte> m_received = new List<byte>();

        public common(SmartLoadBgApi bgApi, UInt64 address)
        {
            this.bgApi = bgApi;
            this.Address = address;
        }

        /// <summary>
        /// Two hex characters to a byte: "3F" gives 0x3F.
        /// </summary>
        public static byte Hex2Tobyte(byte[] p, int i)
        {
            return (byte)(HexDigit(p[i]) << 4 | HexDigit(p[i + 1]));
        }

        /// <summary>
        /// Four hex characters in text order: "1234" gives 0x1234.
        /// </summary>
        public static ushort Hex4ToUInt16(byte[] p, int i)
        {
            return (ushort)(Hex2Tobyte(p, i) << 8 | Hex2Tobyte(p, i + 2));
        }

        /// <summary>
        /// Writes a byte as two upper-case hex characters, high nibble first.
        /// </summary>
        public static void ToAsciiHex(byte value, byte[] p, int i)
        {
            const string digits = "0123456789ABCDEF";
            p[i] = (byte)digits[value >> 4];
            p[i + 1] = (byte)digits[value & 0x0F];
        }

        private static int HexDigit(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            throw new FormatException("Not a hex digit: " + (char)c);
        }

        /// <summary>
        /// Sends the bytes in writes of at most 20 bytes; true only if every write was accepted.
        /// </summary>
        public bool ComWrite(byte[] data, int offset, int count)
        {
            for (int sent = 0; sent < count; sent += MAX_WRITE)
            {
                byte[] chunk = new byte[Math.Min(MAX_WRITE, count - sent)];
                Array.Copy(data, offset + sent, chunk, 0, chunk.Length);
                if (bgApi.WriteToRemoteCharacteristic(Address, SmartLoadBgApi.TagHandle.WriteTag, chunk, false) != SmartLoadBgApi.BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gathers count bytes from the transmitter's indications, keeping any surplus for the next
        /// read; false when the transmitter stops sending.
        /// </summary>
        public bool ComRead(byte[] data, int offset, UInt32 count)
        {
            try
            {
                while (m_received.Count < count)
                {
                    m_received.AddRange(bgApi.AwaitRemoteIndication());
                }
            }
            catch (BLEConnectionException)
            {
                return false;
            }
            m_received.CopyTo(0, data, offset, (int)count);
            m_received.RemoveRange(0, (int)count);
            return true;
        }
    }
}
