/*
 * Shows one log file held on a device and lets the user view, save or delete it. Setting FileName
 * picks the caption from the pattern of the name, and SortDate reads a date from the same pattern
 * for ordering. The buttons pass FileName on to the telemetry interface or to DeviceControl, which
 * must be set before any click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;

namespace BaseStationNet
{
  /// <summary>
  /// Interaction logic for FileDetailsControl.xaml
  /// </summary>
  public partial class FileDetailsControl : UserControl
  {
    public FileDetailsControl()
    {
      InitializeComponent();
    }

    public DeviceDetailsControl DeviceControl { get; set; }

    private string filename;
    public string FileName { 
      get {return filename;} 
      set 
      {
        // Stored before parsing, so FileName and SortDate return the raw name whichever caption
        // branch is taken.
        filename = value;
        try
        {
          DateTime sortDate;
          int fileIndex;
          string ext = System.IO.Path.GetExtension(value).ToLower();
          // The length check skips names with no extension or a bare dot; an extension that parses
          // as an integer marks one part of a split log, and the caption counts from one, so ".0"
          // reads as part 1.
          if (ext.Length > 1 && Int32.TryParse(ext.Substring(1), out fileIndex))
          {
            FileNameTextBlock.Text = string.Format(Properties.Resources.LogFile0Part1, System.IO.Path.GetFileNameWithoutExtension(value), fileIndex + 1);
          }
          else if (value.ToLower().StartsWith("st") && (value.ToLower().EndsWith(".csv") || value.ToLower().EndsWith(".log")) && value.Length == 12 &&
                    DateTime.TryParseExact(value.Substring(2, 6), "yyMMdd", null, System.Globalization.DateTimeStyles.None, out sortDate))
          {
            // Reached for a twelve-character name made of "st", six digits in yyMMdd form and a
            // .csv or .log extension; the caption shows that date in short form.
            FileNameTextBlock.Text = Properties.Resources.LogFile + sortDate.ToShortDateString();
          }
          else if (value.ToLower() == "events.log" || value.ToLower() == "events.csv")
          {
            FileNameTextBlock.Text = Properties.Resources.EventLog;
            // Only this branch sets the delete button, so for other names it keeps whatever
            // visibility it already had.
            DeleteFileButton.Visibility = UserRights.CanDeleteEventLogs ? Visibility.Visible : Visibility.Collapsed;
          }
          else
          {
            FileNameTextBlock.Text = value;
          }
        }
        catch (ArgumentException)
        {
          // Path methods throw ArgumentException for names with characters they reject; the raw
          // name is then shown as it is.
          FileNameTextBlock.Text = value;
        }
      }
    }

    /// <summary>
    /// Dated log names give their date and all other names give DateTime.MaxValue, so in an
    /// ascending sort they come after every dated file.
    /// </summary>
    public DateTime SortDate
    {
      get
      {
        DateTime sortDate = DateTime.MaxValue;
        if (FileName.ToLower().StartsWith("st") && (FileName.ToLower().EndsWith(".csv") || FileName.ToLower().EndsWith(".log")) && FileName.Length == 12 &&
                  DateTime.TryParseExact(FileName.Substring(2, 6), "yyMMdd", null, System.Globalization.DateTimeStyles.None, out sortDate))
        {
          return sortDate;
        }
        return DateTime.MaxValue;
      }
    }

    private void ViewFileButton_Click(object sender, RoutedEventArgs e)
    {
      // Passes no local file name and true, where the download button passes the chosen path and
      // false.
      BaseStation.Instance.TelemetryInterface.StartDownloadingFile(FileName, null, true, DeviceControl);
    }

    private void DownloadFileButton_Click(object sender, RoutedEventArgs e)
    {
      int fileIndex;
      Microsoft.Win32.SaveFileDialog dlg;
      // An extension that does not parse as an integer leads to a CSV offer with the same base
      // name. A numeric extension leads to an Excel workbook named with the base name, the Part
      // text and the part number counted from one in four digits, so ".3" becomes 0004.
      if (System.IO.Path.GetExtension(FileName).Length < 2 || !Int32.TryParse(System.IO.Path.GetExtension(FileName).Substring(1), out fileIndex))
      {
        dlg = new Microsoft.Win32.SaveFileDialog()
        {
          FileName = System.IO.Path.ChangeExtension(FileName, "csv"),
          Filter = Properties.Resources.CommaSeparatedValuesCsvCsv,
          DefaultExt = ".csv",
          Title = Properties.Resources.SaveLogFile,
          CheckPathExists = true
        };
      }
      else
      {
        dlg = new Microsoft.Win32.SaveFileDialog()
        {
          FileName = System.IO.Path.GetFileNameWithoutExtension(FileName) + Properties.Resources.Part + (fileIndex + 1).ToString("0000"),
          Filter = Properties.Resources.ExcelWorkbookXlsxXlsxCommaSeparatedValuesCsvCsv,
          DefaultExt = ".xlsx",
          Title = Properties.Resources.SaveLogFile,
          CheckPathExists = true
        };
      }
      // ShowDialog returns a nullable bool, and cancelling gives false or null, so no download
      // starts.
      if( dlg.ShowDialog() == true )
      {
        BaseStation.Instance.TelemetryInterface.StartDownloadingFile(FileName, dlg.FileName, false, DeviceControl); 
      }
    }

    private void DeleteFileButton_Click(object sender, RoutedEventArgs e)
    {
      // Deletion is left to DeviceControl, so it must be set before this button is used.
      DeviceControl.DeleteFile(FileName);
    }
  }
}
