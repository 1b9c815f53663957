/*
 * Shows one channel's reading as a hexadecimal channel label, a numeric signal value and a bar
 * spanning -128 to 0, with a lime green background when marked best. Each property setter stores
 * its value and redraws the whole row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BaseStationNet
{
	/// <summary>
	/// Interaction logic for GraphRow.xaml
	/// </summary>
	public partial class GraphRow : UserControl
	{
		private int channel;
		private int signal;
		private bool isBestChannel;

		public GraphRow()
		{
			InitializeComponent();
		}

		public int Channel
		{
			get
			{
				return channel;
			}
			set
			{
				channel = value;
				UpdateDisplay();
			}
		}

		public void UpdateDisplay()
		{
			// Formats the channel in hexadecimal, e.g. 11 shows as B.
			ChannelLabel.Content = Channel.ToString("X");
			ChannelEnergyLabel.Content = Signal.ToString();
			SignalBar.Value = Signal;
			SignalBar.Maximum = 0;
			SignalBar.Minimum = -128;
			if (IsBestChannel)
				this.Background = Brushes.LimeGreen;
			else
				this.ClearValue(BackgroundProperty);
	}

		public int Signal
		{
			get
			{
				return signal;
			}
			set
			{
				signal = value;
				UpdateDisplay();
			}
		}

		public bool IsBestChannel
		{
			get
			{
				return isBestChannel;
			}
			set
			{
				isBestChannel = value;
				UpdateDisplay();
			}
		}
	}
}
