/*
 * Parses one comma-separated log row into a timestamped reading for spreadsheet output. Column 0
 * is a time, column 1 a whole-number average and later columns decimals; each number is folded by
 * the three subtractors before use, and a column that is missing or fails to parse leaves its
 * property at its default or a computed fallback. The first constructor reads Min and Max from the
 * row. The second instead tracks a running peak through two ref arguments the caller carries from
 * row to row, and fills RollValue, YawValue and PitchValue.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace BaseStationNet
{
    class SpreadsheetDataPoint
    {
        /// <summary>
        /// Fallback timestamp for rows whose first column does not match the expected format, so
        /// every point still has a date. It is a public, mutable static field, so changing it
        /// affects every point created afterwards.
        /// </summary>
        public static DateTime ExcelStartDate = new DateTime(1900, 1, 1);

		/// <summary>
		/// Rows are split on commas only. Empty fields are kept, which holds column positions
		/// steady, but no field can itself contain a comma.
		/// </summary>
		static char[] commaSeps = new char[] { ',' };
		/// <summary>
		/// The three subtractors are applied largest first. Each loop shifts a value down by whole
		/// subtractors while it is above half of one, so large unsigned readings fold into a
		/// signed range.
		/// </summary>
		static long SmallSubtractor = 71582788;
		static long MidSubtractor = 4294967296;
        /// <summary>
        /// Declared ulong, so BigSubtractor / 2 is whole-number division. The double loops compare
        /// against that quotient converted to double, and the BigInteger loops convert it
        /// implicitly.
        /// </summary>
        static ulong BigSubtractor = 9223372036854775807;
        public DateTime TimeStamp
        {
            get;
            set;
        }

        public double AverageValue
        {
            get;
            set;
        }

        public double MinValue
        {
            get;
            set;
        }

        public double MaxValue
        {
            get;
            set;
        }
        public double PitchValue { get; set; }
        public double RollValue { get; set; }
        public double YawValue { get; set; }
        public double ExcelTimeStamp
        {
            get
            {
                // DateTime.ToOADate gives days since 30 December 1899, with the time of day as the
                // fraction, which is the serial form spreadsheets store.
                return TimeStamp.ToOADate();
            }
        }

        public SpreadsheetDataPoint(string rawData, double unitMultiplier, bool rlmMode)
        {
            var CommaSplit = rawData.Split(commaSeps);
            try
            {
                // The pattern needs a day-first date, a 24-hour time and exactly one digit after
                // the seconds' point. A row with two fractional digits or none throws here and is
                // caught below.
                TimeStamp = DateTime.ParseExact(CommaSplit[0], "dd/MM/yyyy HH:mm:ss.f", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                TimeStamp = ExcelStartDate;
            }
			BigInteger TryVal;
			double DoubleVal;
			// Min and Max are read before the average because the fallback at the end uses their
			// midpoint; read afterwards, that fallback would average two zeros.
			if (CommaSplit.Count() > 2 && double.TryParse(CommaSplit[2], NumberStyles.Float, CultureInfo.InvariantCulture, out DoubleVal))
			{
				// Trace through the Small step: 40000000 exceeds 35791394, half of 71582788, so it
				// becomes (40000000 - 71582788) % 71582788 = -31582788. Negative values never
				// enter any loop and pass through unchanged.
				while (DoubleVal > BigSubtractor / 2)
					DoubleVal = (DoubleVal - BigSubtractor) % BigSubtractor;
				while (DoubleVal > MidSubtractor / 2)
					DoubleVal = (DoubleVal - MidSubtractor) % MidSubtractor;
				while (DoubleVal > SmallSubtractor / 2)
					DoubleVal = (DoubleVal - SmallSubtractor) % SmallSubtractor;
				// In rlmMode Min and Max keep their raw units, while the average is multiplied in
				// both modes.
				MinValue = DoubleVal * (rlmMode ?  1d : unitMultiplier);
			}
			if (CommaSplit.Count() > 3 && double.TryParse(CommaSplit[3], NumberStyles.Float, CultureInfo.InvariantCulture, out DoubleVal))
			{
				while (DoubleVal > BigSubtractor / 2)
					DoubleVal = (DoubleVal - BigSubtractor) % BigSubtractor;
				while (DoubleVal > MidSubtractor / 2)
					DoubleVal = (DoubleVal - MidSubtractor) % MidSubtractor;
				while (DoubleVal > SmallSubtractor / 2)
					DoubleVal = (DoubleVal - SmallSubtractor) % SmallSubtractor;

				MaxValue = DoubleVal * (rlmMode ? 1d : unitMultiplier); 
			}
			// Column 1 must be a whole number; a value like 12.5 fails and drops to the midpoint
			// fallback. Trace through the Mid step: 4294967295 exceeds 2147483648, so it becomes
			// (4294967295 - 4294967296) % 4294967296 = -1, giving an average of -unitMultiplier.
			if (CommaSplit.Count() > 1 && BigInteger.TryParse(CommaSplit[1], out TryVal))
			{
				while (TryVal > BigSubtractor/2)
					TryVal = (TryVal - BigSubtractor) % BigSubtractor;
				while (TryVal > MidSubtractor/2)
					TryVal = (TryVal - MidSubtractor) % MidSubtractor;
				while (TryVal > SmallSubtractor/2)
					TryVal = (TryVal - SmallSubtractor) % SmallSubtractor;
				AverageValue = (double)TryVal * unitMultiplier;
			}
			else
				AverageValue = (MinValue + MaxValue) / 2;
        }
        /// <summary>
        /// maxLoad and minLoad are the caller's running extremes. They are read and then written
        /// back, so each row's Max and Min cover every parsed average seen so far.
        /// </summary>
        public SpreadsheetDataPoint(string rawData, double unitMultiplier, ref double maxLoad, ref double minLoad)
        {
            var CommaSplit = rawData.Split(commaSeps);
            try
            {
                TimeStamp = DateTime.ParseExact(CommaSplit[0], "dd/MM/yyyy HH:mm:ss.f", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                TimeStamp = ExcelStartDate;
            }
			BigInteger TryVal;
			double DoubleVal;
			if (CommaSplit.Count() > 1 && BigInteger.TryParse(CommaSplit[1], out TryVal))
			{
				while (TryVal > BigSubtractor/2)
					TryVal = (TryVal - BigSubtractor) % BigSubtractor;
				while (TryVal > MidSubtractor/2)
					TryVal = (TryVal - MidSubtractor) % MidSubtractor;
				while (TryVal > SmallSubtractor/2)
					TryVal = (TryVal - SmallSubtractor) % SmallSubtractor;
				AverageValue = (double)TryVal * unitMultiplier;

                // Example: with maxLoad 10, minLoad 2 and an average of 12, Max becomes 12, Min
                // stays 2, and the refs become 12 and 2 for the next row. With both refs seeded at
                // 0, MinValue never rises above 0.
                MaxValue = Math.Max(AverageValue, maxLoad);
                MinValue = Math.Min(AverageValue, minLoad);

                maxLoad = MaxValue;
                minLoad = MinValue;
			}
			else
			{
				// An unparsed average leaves the refs untouched and reports the running extremes,
				// with their midpoint as the average.
				MaxValue = maxLoad;
				MinValue = minLoad;
				AverageValue = (MinValue + MaxValue) / 2;
			}
			if (CommaSplit.Count() > 2 && double.TryParse(CommaSplit[2], NumberStyles.Float, CultureInfo.InvariantCulture, out DoubleVal))
			{
				while (DoubleVal > BigSubtractor / 2)
					DoubleVal = (DoubleVal - BigSubtractor) % BigSubtractor;
				while (DoubleVal > MidSubtractor / 2)
					DoubleVal = (DoubleVal - MidSubtractor) % MidSubtractor;
				while (DoubleVal > SmallSubtractor / 2)
					DoubleVal = (DoubleVal - SmallSubtractor) % SmallSubtractor;
				// Roll, yaw and pitch are folded but never multiplied by unitMultiplier.
				RollValue = DoubleVal;
			}
			if (CommaSplit.Count() > 3 && double.TryParse(CommaSplit[3], NumberStyles.Float, CultureInfo.InvariantCulture, out DoubleVal))
			{
				while (DoubleVal > BigSubtractor / 2)
					DoubleVal = (DoubleVal - BigSubtractor) % BigSubtractor;
				while (DoubleVal > MidSubtractor / 2)
					DoubleVal = (DoubleVal - MidSubtractor) % MidSubtractor;
				while (DoubleVal > SmallSubtractor / 2)
					DoubleVal = (DoubleVal - SmallSubtractor) % SmallSubtractor;

				YawValue = DoubleVal;
			}
			if (CommaSplit.Count() > 4 && double.TryParse(CommaSplit[4], NumberStyles.Float, CultureInfo.InvariantCulture, out DoubleVal))
			{
				while (DoubleVal > BigSubtractor / 2)
					DoubleVal = (DoubleVal - BigSubtractor) % BigSubtractor;
				while (DoubleVal > MidSubtractor / 2)
					DoubleVal = (DoubleVal - MidSubtractor) % MidSubtractor;
				while (DoubleVal > SmallSubtractor / 2)
					DoubleVal = (DoubleVal - SmallSubtractor) % SmallSubtractor;

				PitchValue = DoubleVal;
			}
        }
    }
}
