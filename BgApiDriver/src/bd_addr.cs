/*
 * Holds a six-byte address kept lowest byte first, and converts it to and from a 48-bit integer
 * and an uppercase hex string.
 */
namespace BgApiDriver
{
    public class bd_addr
    {
        public byte[] Address { get; set; }

        public int Length
        {
            get { return 6; }
        }

        public bd_addr()
        {
            Address = new byte[Length];
        }

        public ulong ToUInt64()
        {
            // Address[5] fills bits 40-47 and Address[0] bits 0-7, so bytes 01,02,03,04,05,06 give
            // 0x060504030201.
            ulong ull = ((ulong)Address[5]) << 40;
            ull |= ((ulong)Address[4]) << 32;
            ull |= ((ulong)Address[3]) << 24;
            ull |= ((ulong)Address[2]) << 16;
            ull |= ((ulong)Address[1]) << 8;
            ull |= ((ulong)Address[0]);

            return ull;
        }
        public static bd_addr FromUInt64(ulong addr)
        {
            bd_addr b = new bd_addr();
            // Reverses ToUInt64; bits above 47 are dropped.
            b.Address = new byte[] { (byte)(addr & 0xff), (byte)((addr >> 8) & 0xff), (byte)((addr >> 16) & 0xff), (byte)((addr >> 24) & 0xff),
            (byte)((addr >> 32) & 0xff), (byte)((addr >> 40) & 0xff)};
            return b;
        }

        public override string ToString()
        {
            string s = "";

            // Runs from the last byte down, so the text reads as ToUInt64's value in hex.
            for (int i = Length - 1; i >= 0; i--)
            {
                s += Address[i].ToString("X2");
            }
            return s;
        }
    }
}
