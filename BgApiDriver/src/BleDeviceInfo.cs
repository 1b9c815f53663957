/*
 * Holds a 64-bit device address with separate write and read tag indexes.
 */
using System;

namespace BgApiDriver
{
    class BleDeviceInfo
    {
        public UInt64 DeviceAddress { get; set; }
        public int WriteTagIndex { get; set; }
        public int ReadTagIndex { get; set; }
    }
}
