/*
 * Carries one decoded device reading to event handlers, with every property settable so a handler
 * or later code can overwrite what the constructor put there.
 */
using System;

namespace TelemetryNet
{
    /// <summary>
    /// One reading of a device with its state. Members the constructor does not receive keep their
    /// defaults until set, and arguments that no caller reads are not kept. HighReading and
    /// LowReading start at the reading.
    /// </summary>
    public class DetailedDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// adjValue, adcValue, calibrated, externalTemp, diagnosticsWillBeSent, filtered,
        /// diagnosticFlags, temperature, commandAcknowledge and timeReceived are accepted but not
        /// stored, so nothing passed in them can be read back from this object.
        /// </summary>
        public DetailedDataReceivedEventArgs(ulong senderAddress, double value, double adjValue, double adcValue, byte signalToNoiseRatio, int batteryLevel, double peakVal, DateTime peakTime, bool overLoad, bool logging, bool calibrated, bool externalTemp, bool diagnosticsWillBeSent, bool filtered, DeviceVersion version, double maxValue, bool tared, byte diagnosticFlags, bool temperature, bool commandAcknowledge, DateTime timeReceived)
        {
            SenderAddress = senderAddress;
            Reading = value;
            HighReading = value;
            LowReading = value;
            SignalStrength = signalToNoiseRatio;
            BatteryLevel = batteryLevel;
            // PeakValue and PeakTime are copied as given; nothing ties them to Reading, so a peak
            // below the current reading is kept unchanged.
            PeakValue = peakVal;
            PeakTime = peakTime;
            Overloaded = overLoad;
            Logging = logging;
            Version = version;
            MaxValue = maxValue;
            IsTared = tared;
        }

        public ulong SenderAddress { get; set; }
        public double Reading { get; set; }
        public double HighReading { get; set; }
        public double LowReading { get; set; }
        /// <summary>
        /// SignalStrength holds the signalToNoiseRatio argument unchanged.
        /// </summary>
        public byte SignalStrength { get; set; }
        public int BatteryLevel { get; set; }
        public double PeakValue { get; set; }
        public DateTime PeakTime { get; set; }
        public bool Overloaded { get; set; }
        public bool Logging { get; set; }
        public DeviceVersion Version { get; set; }
        public double MaxValue { get; set; }
        public bool IsTared { get; set; }
        /// <summary>
        /// HazardousArea through SmoothingEnabled have no constructor argument, so they read false
        /// or 0 until a caller sets them.
        /// </summary>
        public bool HazardousArea { get; set; }
        public bool ThreeBatteries { get; set; }
        public bool Adc1251 { get; set; }
        public int TransmitterType { get; set; }
        public bool TransmitsInThousandths { get; set; }
        public bool SmoothingEnabled { get; set; }
    }
}
