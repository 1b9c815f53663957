/*
 * Builds 16- and 32-bit values from two or four consecutive bytes; GetNumber shifts each byte in
 * from the most significant end, and the signed readers reinterpret that unsigned result by cast.
 */
namespace TelemetryNet
{
    /// <summary>
    /// Reads numbers from byte arrays in either byte order.
    /// </summary>
    public static class ArrayBytes
    {
        public static ushort GetUInt16FromByteArray(byte[] data, int offset, bool bigEndian)
        {
            return (ushort)GetNumber(data, offset, 2, bigEndian);
        }

        public static short GetInt16FromByteArray(byte[] data, int offset, bool bigEndian)
        {
            return (short)GetNumber(data, offset, 2, bigEndian);
        }

        public static int GetInt32FromByteArray(byte[] data, int offset, bool bigEndian)
        {
            return (int)GetNumber(data, offset, 4, bigEndian);
        }

        private static uint GetNumber(byte[] data, int offset, int count, bool bigEndian)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                // With bigEndian the bytes are taken forward, otherwise backward: bytes 0x12 0x34
                // give 0x1234 big-endian and 0x3412 little-endian.
                value = (value << 8) | data[offset + (bigEndian ? i : count - 1 - i)];
            }
            return value;
        }
    }
}
