namespace BgApiDriver
{
    /// <summary>
    /// A whole BGAPI packet as it goes over the wire, header included.
    /// </summary>
    public class BgApiPacket
    {
        public byte[] Data;
    }
}
