/*
 * Names three kinds, Program, EEProm and Configuration, numbered 0 to 2.
 */
namespace TelemetryNet
{
    public enum eType
    {
        Program,
        EEProm,
        Configuration
    }
}
