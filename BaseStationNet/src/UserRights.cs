using System;
using System.Globalization;
using System.Windows;

namespace BaseStationNet
{
    /// <summary>
    /// The licence check. A key is the Base64 text that RSAEncryption.Encrypt makes of a licence
    /// text, which RSAEncryption.Decrypt turns back. The licence text is five fields separated by
    /// '|': the base station serial number, the program's major version, the rights it grants (a
    /// letter each: B basic, A view all, F view all files, S self-test, L load alarms, C
    /// centralised logging, O reset overload, D delete event logs), the device limit (0 = no limit)
    /// and an expiry date as yyyy-MM-dd, or nothing where the key does not expire. Every right is
    /// off until LoadRights grants it.
    /// </summary>
    internal static class UserRights
    {
        public static bool HasBasicRights { get; private set; }
        public static bool CanViewAll { get; private set; }
        public static bool CanViewAllFiles { get; private set; }
        public static bool CanRunSelfTest { get; private set; }
        public static bool CanDoLoadAlarms { get; private set; }
        public static bool CanDoCentralisedLogging { get; private set; }
        public static bool CanResetOverloadRights { get; private set; }
        public static bool CanDeleteEventLogs { get; private set; }
        public static int DeviceLimit { get; private set; }

        private class Licence
        {
            public string Rights;
            public int DeviceLimit;
            public DateTime? Expiry;
        }

        /// <summary>
        /// True when the key decrypts to a licence for this serial number and major version.
        /// </summary>
        public static bool ValidateKey(string key, int majorVersion, string serialNumber)
        {
            return ParseKey(key, majorVersion, serialNumber) != null;
        }

        /// <summary>
        /// Takes the rights of every valid, unexpired key in the settings and answers whether any
        /// right was granted. An expired key grants nothing and, unless suppressed, the user is
        /// told so.
        /// </summary>
        public static bool LoadRights(string serialNumber, bool suppressMessages = false)
        {
            string rights = "";
            int deviceLimit = 0;
            bool expired = false;
            int majorVersion = typeof(UserRights).Assembly.GetName().Version.Major;

            if (Properties.Settings.Default.LicenseKeys != null)
            {
                foreach (string key in Properties.Settings.Default.LicenseKeys)
                {
                    Licence licence = ParseKey(key.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", ""), majorVersion, serialNumber);
                    if (licence == null)
                    {
                        continue;
                    }
                    if (licence.Expiry.HasValue && licence.Expiry.Value < DateTime.Today)
                    {
                        expired = true;
                        continue;
                    }
                    rights += licence.Rights;
                    deviceLimit = Math.Max(deviceLimit, licence.DeviceLimit);
                }
            }

            HasBasicRights = rights.Contains("B");
            CanViewAll = rights.Contains("A");
            CanViewAllFiles = rights.Contains("F");
            CanRunSelfTest = rights.Contains("S");
            CanDoLoadAlarms = rights.Contains("L");
            CanDoCentralisedLogging = rights.Contains("C");
            CanResetOverloadRights = rights.Contains("O");
            CanDeleteEventLogs = rights.Contains("D");
            DeviceLimit = deviceLimit;

            if (expired && !suppressMessages)
            {
                ShowExpiredKeyMessage();
            }
            return rights.Length > 0;
        }

        private static Licence ParseKey(string key, int majorVersion, string serialNumber)
        {
            try
            {
                string[] fields = RSAEncryption.Decrypt(key).Split('|');
                int deviceLimit;
                DateTime expiry;
                if (fields.Length != 5 || fields[0] != serialNumber || fields[1] != majorVersion.ToString(CultureInfo.InvariantCulture) ||
                    !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out deviceLimit))
                {
                    return null;
                }
                if (fields[4] == "")
                {
                    return new Licence { Rights = fields[2], DeviceLimit = deviceLimit };
                }
                if (!DateTime.TryParseExact(fields[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
                {
                    return null;
                }
                return new Licence { Rights = fields[2], DeviceLimit = deviceLimit, Expiry = expiry };
            }
            catch (Exception)
            {
                // Anything that does not decrypt is no key.
                return null;
            }
        }

        private static void ShowExpiredKeyMessage()
        {
            MessageBox.Show(Properties.Resources.ExpiredKey, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
