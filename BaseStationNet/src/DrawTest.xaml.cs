using System.Windows;
using System.Windows.Controls;

namespace BaseStationNet
{
	/// <summary>
	/// Interaction logic for DrawTest.xaml
	/// </summary>
	public partial class DrawTest : Window
	{

		/// <summary>
		/// Test window whose only content is the TestImage image.
		/// </summary>
		public DrawTest()
		{
			InitializeComponent();
		}
	}
}
