/*
 * Keeps the connection state of one transmitter: an address fixed at construction, and a handle,
 * an in-use flag and parameters that stay settable from outside.
 */
using System;
using System.Threading;

namespace BgApiDriver
{
    /// <summary>
    /// A transmitter the dongle connects to. ConnectionHandle is -1 while there is no connection.
    /// </summary>
    class SmartloadBleRemoteDevice
    {
        public UInt64 Address { get; private set; }
        public int ConnectionHandle { get; set; }
        public bool ConnectionInUse { get; set; }
        public ManualResetEvent ConnectionWaitEvent { get; private set; }
        public BleConnectionParameters Parameters { get; set; }

        public bool IsConnected
        {
            get { return ConnectionHandle != -1; }
        }

        public SmartloadBleRemoteDevice(UInt64 address, int connectionHandle)
        {
            Address = address;
            ConnectionHandle = connectionHandle;
            // Starts unsignalled; being manual-reset, once set it releases every waiter until it
            // is reset.
            ConnectionWaitEvent = new ManualResetEvent(false);
        }
    }
}
