/*
 * Defines the argument objects that telemetry events hand to their handlers;
 * NumericConfigValueReceivedEventArgs is filled by its constructor and read-only afterwards, while
 * the others are settable bags whose values start at their defaults (0, false or null) until
 * whoever raises the event sets them.
 */
using System;

namespace TelemetryNet
{
    public class NumericConfigValueReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// configValueType is kept as the raw ushort code; nothing here checks it against known
        /// types.
        /// </summary>
        public NumericConfigValueReceivedEventArgs(ulong senderAddress, ushort configValueType, int value)
        {
            SenderAddress = senderAddress;
            ConfigValueType = configValueType;
            Value = value;
        }

        public ulong SenderAddress { get; private set; }
        public ushort ConfigValueType { get; private set; }
        public int Value { get; private set; }
    }

    public class SelfTestResultReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
        public string SelfTestResult { get; set; }
    }

    public class CalibrationInfoReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
        public string CalibrationInfo { get; set; }
    }

    public class FirmwareUpdateProgressAnnouncedEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage is not range-checked, so values outside 0 to 100 pass through as set.
        /// </summary>
        public int Percentage { get; set; }
        public string Message { get; set; }
    }

    public class FirmwareUpdateCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Result defaults to false, so a completion raised without setting it reads as a failure.
        /// </summary>
        public bool Result { get; set; }
        public string Message { get; set; }
    }

    public class SignalStrengthReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
        public byte SignalStrength { get; set; }
    }

    public class WaduAddressAndLimitsReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
    }

    public class AnalogueOutputSettingsReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
    }

    public class StreamingSettingsReceivedEventArgs : EventArgs
    {
        public ulong SenderAddress { get; set; }
    }

    public class FilePacketReceivedEventArgs : EventArgs
    {
    }

    public class FileTransferProgressAnnouncedEventArgs : EventArgs
    {
    }
}
