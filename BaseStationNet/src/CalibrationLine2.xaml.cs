/*
 * Represents one calibration point as bindable dependency properties. Two change callbacks keep a
 * raw reading and its mV/V equivalent in step, converting with a scale derived from MaxRawValue
 * and Gain. The control binds to itself, so its XAML edits these properties directly. A button
 * fetches the current raw reading in the background through the owning Dialog's telemetry
 * interface and writes it back on the UI thread, which in turn updates MVVValue. ToXmlElement
 * serializes the point's raw, engineering and mV/V values.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace BaseStationNet
{
    /// <summary>
    /// Interaction logic for CalibrationLine2.xaml
    /// </summary>
    public partial class CalibrationLine2 : UserControl
    {

        public static readonly DependencyProperty IndexProperty
            = DependencyProperty.Register("Index", typeof(int), typeof(CalibrationLine2), new UIPropertyMetadata(0));
               
        public int Index
        {
            get { return (int)GetValue(IndexProperty); }
            set { SetValue(IndexProperty, value); }
        }

        /// <summary>
        /// Re-entrancy guard shared by both change callbacks: it is set while one of RawValue or
        /// MVVValue is being updated from the other, so the resulting change does not convert back
        /// again.
        /// </summary>
        private bool SettingValues = false;
        public static readonly DependencyProperty RawValueProperty
            = DependencyProperty.Register("RawValue", typeof(int), typeof(CalibrationLine2), new UIPropertyMetadata(0, new PropertyChangedCallback(RawValueChanged)));

        public int RawValue
        {
            get { return (int)GetValue(RawValueProperty); }
            set { SetValue(RawValueProperty, value); }
        }
        /// <summary>
        /// Fires after RawValue changes, for example from a fetched reading, and recomputes
        /// MVVValue; the guard stops MVVValueChanged from pushing a second conversion back into
        /// RawValue.
        /// </summary>
        public static void RawValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calibrateLine = (CalibrationLine2)d;
            if (!calibrateLine.SettingValues)
            {
                calibrateLine.SettingValues = true;
                calibrateLine.MVVValue = calibrateLine.ConvertRawValuetoMVVValue(calibrateLine.RawValue);
                calibrateLine.SettingValues = false;
            }
        }

        /// <summary>
        /// Mirror of RawValueChanged. Without the guard, an entered mV/V value would come back
        /// through the truncated int raw count and change under the user.
        /// </summary>
        public static void MVVValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var calibrateLine = (CalibrationLine2)d;
            if (!calibrateLine.SettingValues)
            {
                calibrateLine.SettingValues = true;
                calibrateLine.RawValue = calibrateLine.ConvertMVVValueToRawValue(calibrateLine.MVVValue);
                calibrateLine.SettingValues = false;
            }
        }

        public static readonly DependencyProperty GainProperty
            = DependencyProperty.Register("Gain", typeof(Double), typeof(CalibrationLine2), new UIPropertyMetadata(3.123));

        public Double Gain
        {
            get { return (Double)GetValue(GainProperty); }
            set { SetValue(GainProperty, value); }
        }

        public static readonly DependencyProperty MaxRawValueProperty
            = DependencyProperty.Register("MaxRawValue", typeof(int), typeof(CalibrationLine2), new UIPropertyMetadata(8388607));

        public int MaxRawValue
        {
            get { return (int)GetValue(MaxRawValueProperty); }
            set { SetValue(MaxRawValueProperty, value); }
        }

        //Raw Point at 0 mV/V of excitation. 
        public static int RawPointsAtZeroMilliVoltsPerVolt = 0;  

        /// <summary>
        /// Whole raw counts per 1 mV/V, truncated toward zero. With the defaults, (8388607 - 0) /
        /// 3.123 ≈ 2686073.3, which gives 2686073.
        /// </summary>
        public int RawPointsPerMilliVoltsPerVolt
        {
            get { return (int)((MaxRawValue - RawPointsAtZeroMilliVoltsPerVolt) / Gain); }
        }

        internal Double ConvertRawValuetoMVVValue(int rawValue)
        {
            // The cast to double before dividing keeps the fraction; with the default scale a raw
            // value of 1343036 gives about 0.5 mV/V.
            return ((double)(rawValue - RawPointsAtZeroMilliVoltsPerVolt) / this.RawPointsPerMilliVoltsPerVolt);
        }

        internal int ConvertMVVValueToRawValue(Double value)
        {
            // The product is truncated toward zero before the zero offset is added, so 0.5 mV/V
            // gives 1343036 with the defaults, and converting back does not always return the
            // exact input.
            return ((int)(value * RawPointsPerMilliVoltsPerVolt)) + RawPointsAtZeroMilliVoltsPerVolt;
        }

        public static readonly DependencyProperty MVVValueProperty
            = DependencyProperty.Register("MVVValue", typeof(Double), typeof(CalibrationLine2), new UIPropertyMetadata(0.0, new PropertyChangedCallback(MVVValueChanged)));

        public Double MVVValue
        {
            get { return (Double)GetValue(MVVValueProperty); }
            set { SetValue(MVVValueProperty, value); }
        }

        public static readonly DependencyProperty EngValueProperty
            = DependencyProperty.Register("EngValue", typeof(Double), typeof(CalibrationLine2), new UIPropertyMetadata(0.0));

        public Double EngValue
        {
            get { return (Double)GetValue(EngValueProperty); }
            set { SetValue(EngValueProperty, value); }
        }

        public CalibrationLine2()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own dependency properties.
            this.DataContext = this;
        }

        BackgroundWorker ReadingFetcher = null;
        private void SetFromCurrentReadingButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the worker's finally block re-enables it, which
            // prevents overlapping fetches; the null check is a second guard against them.
            SetFromCurrentReadingButton.IsEnabled = false;

            if (ReadingFetcher == null)
            {

                ReadingFetcher = new BackgroundWorker();
                ReadingFetcher.DoWork += new DoWorkEventHandler(ReadingFetcher_DoWork);
                // DoWork runs on a thread-pool thread, so the telemetry call does not block the
                // UI.
                ReadingFetcher.RunWorkerAsync();
            }
        }

        private void ReadingFetcher_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                int newRawValue = Dialog.BaseStation.TelemetryInterface.GetRawValue(Dialog.DeviceDetails.Address, Dialog.DeviceDetails.OriginalSenderAddress);
                // Dependency properties belong to the UI thread, so the new value is posted
                // through the Dispatcher; setting it triggers RawValueChanged and updates
                // MVVValue.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    RawValue = newRawValue;
                }));
            }
            catch (Exception ex)
            {
                BaseStation.ShowMessageBox(Properties.Resources.AnErrorOccurredFetchingTheRawValue + ex.Message, "SmartLoad", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }
            finally
            {
                // Runs on both success and failure; clearing ReadingFetcher on the UI thread lets
                // the next click create a fresh worker.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetFromCurrentReadingButton.IsEnabled = true;
                    ReadingFetcher = null;
                }));
                
            }
        }

        public DeviceDetailsControl DeviceDetails { get; set; }

        internal XElement ToXmlElement()
        {

            // Only MvvValue is formatted explicitly, with five decimals and the invariant culture,
            // so its text is the same under any locale.
            return new XElement("CalibrationPoint",
                new XAttribute("RawValue", RawValue),
                new XAttribute("EngValue", EngValue),
                new XAttribute("MvvValue", MVVValue.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture))
                );
            
        }

        public CalibrationDialog2 Dialog { get; set; }
    }
}
