using System;

namespace TelemetryNet {
    /// <summary>
    /// Immutable major/minor version pair whose equality, hashing and ordering all go through
    /// CombinedVersion, so two versions with the same parts always compare equal.
    /// </summary>
    public struct DeviceVersion : IEquatable<DeviceVersion>, IComparable<DeviceVersion> {
        public static readonly DeviceVersion Zero = new DeviceVersion(0, 0);
        public readonly int Major;
        public readonly int Minor;

        /// <summary>
        /// Packs both parts into one integer, for example 2.07 gives 2007; since Minor stays below
        /// 1000, larger versions always yield larger values.
        /// </summary>
        public int CombinedVersion {
            get { return Major * 1000 + Minor; }
        }

        /// <summary>
        /// Byte arguments need no range check because every byte already lies in 0 to 255.
        /// </summary>
        public DeviceVersion(byte majorVersion, byte minorVersion = 0) {
            Major = majorVersion;
            Minor = minorVersion;
        }

        public DeviceVersion(int majorVersion, int minorVersion = 0) {
            // A cast to byte changes any value outside 0 to 255, so a mismatch signals an
            // out-of-range part, such as 300 or -1.
            if (majorVersion != (byte) majorVersion || minorVersion != (byte) minorVersion) {
                throw new ArgumentOutOfRangeException("DeviceVersion currently only supports versions from 0 to 255.");
            }
            Major = majorVersion;
            Minor = minorVersion;
        }

        public override string ToString() {
            // Pads Minor to two digits, so version 1.5 prints as "1.05".
            return string.Format("{0}.{1:D2}", Major, Minor);
        }

        public static implicit operator float(DeviceVersion v) {
            // Minors above 99 become thousandths, so 1.120 converts to 1.12 plus the small offset,
            // while 1.5 converts to 1.05.
            if (v.Minor > 99) return v.Major + v.Minor/1000f + 1e-06f;
            return v.Major + v.Minor/100f + 1e-06f;
        }

        public bool Equals(DeviceVersion other) {
            return CombinedVersion == other.CombinedVersion;
        }

        public bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            return CombinedVersion == ((DeviceVersion) obj).CombinedVersion;
        }

        public override int GetHashCode() {
            return CombinedVersion;
        }

        public static bool operator ==(DeviceVersion version1, DeviceVersion version2) {
            return version1.Equals(version2);
        }

        public static bool operator !=(DeviceVersion version1, DeviceVersion version2) {
            return !version1.Equals(version2);
        }

        public int CompareTo(DeviceVersion other) {
            // Combined values stay within 0 to 255255, so the difference cannot overflow and its
            // sign gives the order.
            return CombinedVersion - other.CombinedVersion;
        }

        public static bool operator <(DeviceVersion v1, DeviceVersion v2) {
            return v1.CompareTo(v2) < 0;
        }

        public static bool operator >(DeviceVersion v1, DeviceVersion v2) {
            return v1.CompareTo(v2) > 0;
        }

        public static bool operator <=(DeviceVersion v1, DeviceVersion v2) {
            return v1.CompareTo(v2) <= 0;
        }

        public static bool operator >=(DeviceVersion v1, DeviceVersion v2) {
            return v1.CompareTo(v2) >= 0;
        }
    }
}
