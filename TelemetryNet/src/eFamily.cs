/*
 * Lists the dsPIC and PIC24 device families as values numbered from zero.
 */
namespace TelemetryNet
{
    public enum eFamily
    {
        dsPIC30F,
        dsPIC33F,
        PIC24H,
        PIC24F,
        PIC24FK,
        dsPIC33E,
        PIC24E
    }
}
