/*
 * Holds a calibration record: optional dates, a certificate number and up to ten
 * raw-to-engineering point pairs. Points are decoded from bytes and compared pairwise.
 */
using System;
using System.Linq;

namespace BgApiDriver
{
    public class CalibrationData
    {
        public class CalibrationPoint
        {
            public Int32 RawValue;
            public Double EngineeringValue;

            /// <summary>
            /// Reads two big-endian 32-bit integers from the first eight bytes, so data needs at
            /// least eight. The second integer is converted numerically, not reinterpreted as float
            /// bits; e.g. bytes 00 00 01 00 give 256.0.
            /// </summary>
            internal static CalibrationPoint FromByteArray(Byte[] data)
            {
                return new CalibrationPoint
                {
                    RawValue = (data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]),
                    EngineeringValue = (data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7])
                };
            }

            public bool Equals(CalibrationPoint other)
            {
                if (other == null)
                {
                    return false;
                }

                return this.RawValue == other.RawValue &&
                    this.EngineeringValue == other.EngineeringValue;
            }
        }

        public DateTime? CalibrationDate;
        public DateTime? CalibrationExpirationDate;
        public String CalibrationCertificateNumber;
        public CalibrationPoint[] Points = new CalibrationPoint[10];

        public bool IsEquivalent(CalibrationData other)
        {
            if (other == null)
            {
                return false;
            }

            // Zip pairs points by index and stops at the shorter array. Dates and certificate
            // number are ignored. This object's entries are dereferenced, so each must be set,
            // while a null entry in other counts as a mismatch.
            foreach (var pair in this.Points.Zip(other.Points, Tuple.Create))
            {
                if (!pair.Item1.Equals(pair.Item2))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
