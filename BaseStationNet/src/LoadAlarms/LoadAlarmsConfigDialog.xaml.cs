/*
 * Builds the rows in code each time it is shown. Thresholds are converted from kg to the current
 * display unit for editing and back to kg on OK. On OK every row is validated before any item is
 * written, so one bad entry leaves all items unchanged and the dialog open. Both buttons hand the
 * same collection back to BaseStation, with a flag that tells whether it was edited.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BaseStationNet.LoadAlarms
{
    /// <summary>
    /// Lists one row per cell: its name and the high and low thresholds, each with its enable box,
    /// in the current display unit.
    /// </summary>
    public partial class LoadAlarmsConfigDialog : UserControl
    {
        /// <summary>
        /// Must be set before either button is clicked, since both call back into it.
        /// </summary>
        public BaseStation baseStation;

        private ICollection<LoadAlarmsConfigItem> configuration;
        private readonly List<Row> rows = new List<Row>();

        private class Row
        {
            public LoadAlarmsConfigItem Item;
            public CheckBox HighEnabled;
            public TextBox High;
            public CheckBox LowEnabled;
            public TextBox Low;
        }

        public LoadAlarmsConfigDialog()
        {
            InitializeComponent();
        }

        public void ShowWithConfiguration(ICollection<LoadAlarmsConfigItem> configuration)
        {
            this.configuration = configuration;
            UnitTextBlock.Text = "Thresholds in " + DisplayUnit.GetDisplayUnit().UnitLabel.Trim();
            // Both are cleared so showing the dialog again does not stack a second set of rows.
            ItemRows.Children.Clear();
            rows.Clear();
            foreach (LoadAlarmsConfigItem item in configuration)
            {
                Row row = new Row
                {
                    Item = item,
                    HighEnabled = new CheckBox { Content = "High", IsChecked = item.HighThresholdEnabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) },
                    High = new TextBox { Text = Threshold(item.HighThreshold), Width = 80 },
                    LowEnabled = new CheckBox { Content = "Low", IsChecked = item.LowThresholdEnabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) },
                    Low = new TextBox { Text = Threshold(item.LowThreshold), Width = 80 }
                };
                StackPanel line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                line.Children.Add(new TextBlock { Text = item.CellName, Width = 160, VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(row.HighEnabled);
                line.Children.Add(row.High);
                line.Children.Add(row.LowEnabled);
                line.Children.Add(row.Low);
                ItemRows.Children.Add(line);
                rows.Add(row);
            }
        }

        private static string Threshold(double valueInKg)
        {
            // Uses the current culture so the text uses the decimal separator that ReadThreshold
            // expects.
            return DisplayUnit.ExactValueInCurrentDisplayUnits(valueInKg).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Marks a threshold that is not a number and keeps the dialog open.
        /// </summary>
        private static bool ReadThreshold(TextBox box, out double valueInKg)
        {
            double value;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no group
            // separators, so "1,000" fails under a culture that uses commas for thousands.
            bool valid = double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            // Setting white on success clears the pink left by an earlier failed attempt.
            box.Background = valid ? Brushes.White : Brushes.LightPink;
            // After a failed parse the value is 0. The converted result is used only when every
            // box parsed.
            valueInKg = DisplayUnit.ExactValueFromCurrentDisplayUnits(value);
            return valid;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            bool valid = true;
            double[] high = new double[rows.Count];
            double[] low = new double[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // The & operator does not short-circuit, so every box is parsed and coloured, not
                // only those before the first bad one.
                valid &= ReadThreshold(rows[i].High, out high[i]);
                valid &= ReadThreshold(rows[i].Low, out low[i]);
            }
            if (!valid)
            {
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // IsChecked is nullable, and comparing with true treats an indeterminate box as
                // off.
                rows[i].Item.HighThresholdEnabled = rows[i].HighEnabled.IsChecked == true;
                rows[i].Item.HighThreshold = high[i];
                rows[i].Item.LowThresholdEnabled = rows[i].LowEnabled.IsChecked == true;
                rows[i].Item.LowThreshold = low[i];
            }
            baseStation.LoadAlarmsConfigClosed(configuration, true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            baseStation.LoadAlarmsConfigClosed(configuration, false);
        }
    }
}
