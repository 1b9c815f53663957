/*
 * Keeps its own list of alarm items and polls it on a DispatcherTimer started in the constructor,
 * so checks and message boxes run on the UI thread. GetConfiguration hands out a deep copy made by
 * a JSON round trip. SetConfiguration swaps in a new list. The private raisedAlarm field is not
 * serialised, so items that come back from the dialog carry no raised alarm. A cell still beyond a
 * threshold therefore alarms again on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace BaseStationNet.LoadAlarms
{
    /// <summary>
    /// While the licence grants load alarms, checks once a second each configured cell's last
    /// reading against its thresholds and shows the alarms that are raised.
    /// </summary>
    internal class LoadAlarmsManager
    {
        private readonly BaseStation baseStation;
        private List<LoadAlarmsConfigItem> configuration;
        private readonly DispatcherTimer timer;

        public LoadAlarmsManager(BaseStation baseStation, ICollection<LoadAlarmsConfigItem> configuration)
        {
            this.baseStation = baseStation;
            // ToList copies the collection, so later changes to the caller's collection do not
            // alter the list being polled.
            this.configuration = configuration.ToList();
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// A copy that the configuration dialog may edit and add to.
        /// </summary>
        public ICollection<LoadAlarmsConfigItem> GetConfiguration()
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Deserialize<List<LoadAlarmsConfigItem>>(serializer.Serialize(configuration));
        }

        public void SetConfiguration(ICollection<LoadAlarmsConfigItem> configuration)
        {
            this.configuration = configuration.ToList();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Checked on every tick, so a change in rights takes effect without restarting the
            // timer.
            if (!UserRights.CanDoLoadAlarms)
            {
                return;
            }
            foreach (LoadAlarmsConfigItem item in configuration)
            {
                // Matched as BaseStation matches alarm settings to tiles.
                DeviceDetailsControl cell = baseStation.Cells.FirstOrDefault(c => (c.OriginalSenderAddress == 0 ? c.Address : c.OriginalSenderAddress) == item.CellAddress);
                // A configured cell with no tile is skipped, and its raised-alarm state stays as
                // it was.
                if (cell == null)
                {
                    continue;
                }
                LoadAlarmType alarm = item.CheckReading(cell.LastReading);
                if (alarm != LoadAlarmType.None)
                {
                    // The threshold is shown converted into the current display unit.
                    double threshold = alarm == LoadAlarmType.High ? item.HighThreshold : item.LowThreshold;
                    DisplayUnit unit = DisplayUnit.GetDisplayUnit();
                    BaseStation.ShowMessageBox(
                        string.Format("{0}: {1} load alarm, threshold {2}{3}", cell.CellName, alarm, unit.KilosToString(threshold), unit.UnitLabel),
                        icon: MessageBoxImage.Warning);
                }
            }
        }
    }
}
