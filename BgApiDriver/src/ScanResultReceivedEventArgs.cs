using System;

namespace BgApiDriver
{
    /// <summary>
    /// A transmitter's name from its scan response.
    /// </summary>
    public class ScanResultReceivedEventArgs : EventArgs
    {
        public string Name { get; set; }
        public int Rssi { get; set; }
        public UInt64 Address { get; set; }
    }
}
