/*
 * Carries a device's announcement to event handlers; the constructor sets the report fields, which
 * are read-only afterwards, and CurrentTime alone has a public setter.
 */
using System;

namespace TelemetryNet
{
    /// <summary>
    /// A device announcing itself: its address, type, version and name.
    /// </summary>
    public class ReportInReceivedEventArgs : EventArgs
    {
        public ReportInReceivedEventArgs(ulong senderAddress, TelemetryLink.DeviceType deviceType, bool inBootloader, DeviceVersion version, byte signalStrength, bool negotiateBaud, bool updateChannel, string name)
        {
            SenderAddress = senderAddress;
            DeviceType = deviceType;
            InBootloader = inBootloader;
            Version = version;
            SignalStrength = signalStrength;
            NegotiateBaud = negotiateBaud;
            UpdateChannel = updateChannel;
            // Name is stored as passed, null included.
            Name = name;
        }

        public ulong SenderAddress { get; private set; }
        public TelemetryLink.DeviceType DeviceType { get; private set; }
        public bool InBootloader { get; private set; }
        public DeviceVersion Version { get; private set; }
        public byte SignalStrength { get; private set; }
        public bool NegotiateBaud { get; private set; }
        public bool UpdateChannel { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// 0 when the device itself sent the report.
        /// </summary>
        public uint OriginalSenderAddress { get; private set; }

        /// <summary>
        /// Null until a caller sets it, since the constructor takes no time.
        /// </summary>
        public DateTime? CurrentTime { get; set; }
    }
}
