/*
 * Numbers the Intel HEX record types by the type code each record carries, 0x00 to 0x05.
 */
namespace TelemetryNet
{
    enum IHexRecordType
    {
        Data = 0x00,
        EndOfFile = 0x01,
        ExtendedSegmentAddress = 0x02,
        StartSegmentAddress = 0x03,
        ExtendedLinearAddress = 0x04,
        StartLinearAddress = 0x05
    }
}
