namespace TelemetryNet
{
    /// <summary>
    /// Byte picking helpers for building frames.
    /// </summary>
    public static class ByteAccess
    {
        public static byte HiByte(ushort value)
        {
            return (byte)(value >> 8);
        }

        public static byte LoByte(ushort value)
        {
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// Index 0 is the least significant byte.
        /// </summary>
        public static byte ByteFromNumber(ulong value, int index)
        {
            return (byte)((value >> (8 * index)) & 0xFF);
        }
    }
}
