/*
 * Event and response packets share a base whose IsEvent tests the high bit of Data[0]; result
 * starts at zero.
 */
namespace BgApiDriver
{
    public class BgApiEventResponse : BgApiPacket
    {
        public bool IsEvent
        {
            get { return (Data[0] & 0x80) == 0x80; }
        }

        public int result = 0;
    }

    public class BgApiEvent : BgApiEventResponse
    {
    }

    public class BgApiResponse : BgApiEventResponse
    {
    }
}
