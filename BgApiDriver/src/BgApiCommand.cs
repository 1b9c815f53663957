/*
 * Subclass of BgApiPacket that adds no members of its own.
 */
namespace BgApiDriver
{
    public class BgApiCommand : BgApiPacket
    {
    }
}
