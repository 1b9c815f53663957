/*
 * Carries one reading with peak and maximum values, two timestamps, flag and battery bytes, an
 * Rssi value and a 64-bit Address.
 */
using System;

namespace BgApiDriver
{
    public class CellDataReceivedEventArgs : EventArgs
    {
        public int Reading { get; set; }
        public int PeakValue { get; set; }
        public DateTime PeakTime { get; set; }
        public int MaxValue { get; set; }
        public DateTime CurrentTime { get; set; }
        public byte Flags { get; set; }
        public byte BatteryLevel { get; set; }
        public int Rssi { get; set; }
        public UInt64 Address { get; set; }
    }
}
