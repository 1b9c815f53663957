namespace TelemetryNet
{
    public class TelemetryLink
    {
        public enum DeviceType
        {
            All,
            Cell,
            Gsm,
            Handheld,
            WallMountedDislay,
            WADU
        }

        /// <summary>
        /// Set while a firmware update runs (TelemetryInterface.FirmwareUpdateInProgress).
        /// </summary>
        public static bool IgnoreConnectedAddresses = false;
    }
}
