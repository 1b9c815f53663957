using System;

namespace BaseStationNet.LoadAlarms
{
    public enum LoadAlarmType
    {
        None,
        High,
        Low
    }

    /// <summary>
    /// The load alarm settings of one cell, saved as JSON in the LoadAlarmsConfig setting.
    /// Thresholds are in kg, as readings are.
    /// </summary>
    public class LoadAlarmsConfigItem
    {
        /// <summary>
        /// The alarm last raised; None once a reading is back inside the thresholds. Not saved.
        /// </summary>
        private LoadAlarmType raisedAlarm = LoadAlarmType.None;

        public UInt64 CellAddress { get; set; }
        public string CellName { get; set; }
        public bool HighThresholdEnabled { get; set; }
        public double HighThreshold { get; set; }
        public bool LowThresholdEnabled { get; set; }
        public double LowThreshold { get; set; }

        public LoadAlarmsConfigItem()
        {
        }

        public LoadAlarmsConfigItem(UInt64 cellAddress, string cellName)
        {
            CellAddress = cellAddress;
            CellName = cellName;
        }

        /// <summary>
        /// The alarm a reading raises: High above an enabled high threshold, Low below an enabled
        /// low threshold. Each is raised once, and again only after a reading back inside the
        /// thresholds; otherwise None.
        /// </summary>
        public LoadAlarmType CheckReading(double readingInKg)
        {
            LoadAlarmType alarm = LoadAlarmType.None;
            if (HighThresholdEnabled && readingInKg > HighThreshold)
            {
                alarm = LoadAlarmType.High;
            }
            else if (LowThresholdEnabled && readingInKg < LowThreshold)
            {
                alarm = LoadAlarmType.Low;
            }

            if (alarm == raisedAlarm)
            {
                return LoadAlarmType.None;
            }
            raisedAlarm = alarm;
            return alarm;
        }
    }
}
