/*
 * A WPF tile for a device that has reported in. Each report rebuilds the button's title from the
 * device type, address and channel, makes the button a drag source carrying the sender address,
 * and restarts a 15-second timer. If that timer fires while the tile's channel still equals the
 * configured channel, the tile asks BaseStation.Instance to remove it. Clicking the button asks
 * BaseStation.Instance to add a cell for the tile.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelemetryNet;
using BaseStationNet.Properties;
using Nicenis.Windows;

namespace BaseStationNet {

    public partial class AddableTile : UserControl {

        public DispatcherTimer ContactLostTimer = null;
        private readonly TimeSpan ContactLostInterval = new TimeSpan(0, 0, 15);
        private ReportInReceivedEventArgs data;
        private string DeviceName = "";
        private int deviceChannel;
        public string Title;

	     public AddableTile() {
            InitializeComponent();
            this.DataContext = this;
            // IsEnabled starts the countdown at construction, before any Data has been set.
            ContactLostTimer = new DispatcherTimer(){Interval = ContactLostInterval,IsEnabled = true};
            ContactLostTimer.Tick += new EventHandler(timer_Tick);
        }

	    void timer_Tick(object sender, EventArgs e) {
			ContactLost();
    	}

    	void ContactLost() {
            // Stopping here means the timer fires only once; it runs again only after the next
            // report restarts it.
            ContactLostTimer.Stop();
            if (Properties.Settings.Default.Channel == DeviceChannel)
            	BaseStation.Instance.RemoveAddableTile(this);
    	}

        public int DeviceChannel {
            get { return deviceChannel; }
            set {
                deviceChannel = value;
                UpdateTitle();
            }
        }

        public ReportInReceivedEventArgs Data {
            get { return data; }
            set {
                data = value;
                if (data.Name != null) DeviceName = data.Name;
                DeviceChannel = Properties.Settings.Default.Channel;
                UpdateTitle();
                DragSource.SetData(this.TheButton, data.SenderAddress);
			    ResetContactLostTimer();
            }
        }

        /// <summary>
        /// Requires data to be set; setting DeviceChannel before Data would dereference a null
        /// data.
        /// </summary>
        void UpdateTitle() {
            switch (data.DeviceType) {
                case TelemetryLink.DeviceType.WallMountedDislay:
                    Title = "Wall Mounted Display";
                    break;
                case TelemetryLink.DeviceType.Handheld:
                    Title = Properties.Resources.Handheld;
                    break;
                case TelemetryLink.DeviceType.WADU:
                    Title = "WADU";
                    break;
                default:
                    Title = DeviceName;
                    break;
            }
            
            // The address is masked to its low 32 bits and shown as 8 hex digits, so a Handheld on
            // channel 10 reads "Handheld (0000ABCD) A"; a nonzero OriginalSenderAddress is shown
            // instead and gets "[E]".
            if (data.OriginalSenderAddress == 0) {
                Title += " (" + (data.SenderAddress & 0xFFFFFFFF).ToString("X8") + ") " + DeviceChannel.ToString("X");
            }else{
                Title += " (" + (data.OriginalSenderAddress & 0xFFFFFFFF).ToString("X8") + ") " + DeviceChannel.ToString("X") + "[E]";
            }
            this.TheButton.Content = Title;
        }

	    void ResetContactLostTimer() {
            // Stop then Start restarts the full 15-second interval.
            ContactLostTimer.Stop();
            ContactLostTimer.Start();
        }

        internal void ReadReportInData(ReportInReceivedEventArgs data) {
            Data = data;
        }

        private void TheButton_Click(object sender, RoutedEventArgs e) {
		    BaseStation.Instance.AddCell(this);
        }
    }
}
