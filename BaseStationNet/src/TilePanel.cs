using System.Windows.Controls;

namespace BaseStationNet
{
    /// <summary>
    /// Holds the cell tiles of the main window, wrapping them into rows.
    /// </summary>
    public class TilePanel : WrapPanel
    {
    }
}
