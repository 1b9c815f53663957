/*
 * Moves ten calibration points, each a raw reading paired with an engineering value, between the
 * on-screen lines and three stores: the device over the telemetry interface, a packed byte array,
 * and an XML .cal file. Engineering values are kept in kilograms when stored and sent, multiplied
 * by 1000 when the device transmits in thousandths, and converted back to the current display unit
 * on screen. GetCalibration makes sure a backup folder is chosen, then fills the lines from the
 * device. SendCalibration checks the certificate number and date, writes a backup file, and sends
 * the points only after that. Unchecked lines are stored as zero pairs, and every load path
 * rechecks the first two lines.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using BgApiDriver;

namespace BaseStationNet
{
    public partial class CalibrationDialog2 : UserControl
    {
        /// <summary>
        /// Used only as the folder browser's starting path, and only when this folder exists.
        /// </summary>
        const string TdxBackupFolder = @"S:\Production\Calibration\TDX\Smartload Calibration Backups";
        /// <summary>
        /// The panel must hold at least this many children, each a CalibrationLine2, or the casts
        /// below throw; child index i is point i.
        /// </summary>
        const int NUM_CALIBRATION_POINTS = 10;

        public CalibrationDialog2()
        {
            InitializeComponent();

            for (var i = 0; i < NUM_CALIBRATION_POINTS; i++)
            {
                var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                // Gives each line a reference back to this dialog.
                calibrationLine.Dialog = this;
            }
        }

        /// <summary>
        /// Prompts only while the setting is empty. If the user cancels, the setting stays empty,
        /// the prompt returns on the next call, and SaveCalibration writes to the current
        /// directory.
        /// </summary>
        static void CheckBackupFolder()
        {
            if (Properties.Settings.Default.CalibrationFileBackupFolder == "")
            {
                var folderBrowserdialog = new System.Windows.Forms.FolderBrowserDialog
                                          {
                                              Description = "Please select a folder to store calibration backup files in, ideally one that is regularly backed up."
                                          };

                using (folderBrowserdialog)
                {
                    if (System.IO.Directory.Exists(TdxBackupFolder))
                        folderBrowserdialog.SelectedPath = TdxBackupFolder;

                    if (folderBrowserdialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Properties.Settings.Default.CalibrationFileBackupFolder = folderBrowserdialog.SelectedPath;
                        Properties.Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Decodes four bytes, most significant first. For example, 00 00 01 2C gives 300. Because
        /// the first byte is shifted into the sign bit, FF FF FF FF gives -1; offset+3 must be
        /// inside the array.
        /// </summary>
        int Int32FromByteArray(byte[] array, int offset)
        {
            return (array[offset] << 24) | (array[offset + 1] << 16) | (array[offset + 2] << 8) | array[offset + 3];
        }

        /// <summary>
        /// The inverse of Int32FromByteArray: each cast keeps the low eight bits, so -1 writes FF
        /// FF FF FF.
        /// </summary>
        void WriteInt32ToByteArray(byte[] array, int offset, int value)
        {
            array[offset] = (byte)(value >> 24);
            array[offset + 1] = (byte)(value >> 16);
            array[offset + 2] = (byte)(value >> 8);
            array[offset + 3] = (byte)(value);
        }

        public DeviceDetailsControl DeviceDetails { get; set; }

        /// <summary>
        /// The layout is 80 bytes, eight per point: the raw value at i*8 and the engineering value
        /// at i*8+4, both big-endian.
        /// </summary>
        public byte[] CalibrationData
        {
            get
            {
                var result = new byte[NUM_CALIBRATION_POINTS * 8];

                for (var i = 0; i < NUM_CALIBRATION_POINTS; i++)
                {
                    var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                    WriteInt32ToByteArray(result, i * 8, calibrationLine.UsePointCheckBox.IsChecked == true ? calibrationLine.RawValue : 0);
                    // A line reading 2.5 in display units that equal 2.5 kg gives 2500 in
                    // thousandths. Otherwise the (int) cast below truncates it to 2.
                    var val = DeviceDetails.TransmitsInThousandths
                                  ? DisplayUnit.ValueInKg(calibrationLine.EngValue) * 1000
                                  : DisplayUnit.ValueInKg(calibrationLine.EngValue);
                    WriteInt32ToByteArray(result, i * 8 + 4, calibrationLine.UsePointCheckBox.IsChecked == true ? (int)val : 0);
                }
                return result;
            }
            // Needs at least 80 bytes. It reverses the getter: the stored engineering value goes
            // into display units, then is divided by 1000 for thousandths devices.
            set
            {
                for (var i = 0; i < NUM_CALIBRATION_POINTS; i++)
                {
                    var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                    calibrationLine.RawValue = Int32FromByteArray(value, i * 8);
                    var eng = DisplayUnit.ExactValueInCurrentDisplayUnits(Int32FromByteArray(value, i * 8 + 4));
                    calibrationLine.EngValue = DeviceDetails.TransmitsInThousandths ? eng / 1000 : eng;
                    // A point is checked when either value is nonzero; the first two lines are
                    // checked regardless.
                    calibrationLine.UsePointCheckBox.IsChecked = calibrationLine.RawValue != 0 || calibrationLine.EngValue != 0 || i < 2;
                }
            }
        }

        /// <summary>
        /// Only the low 32 bits of the address appear, as eight hex digits; 0x0011223344556677
        /// becomes 44556677. The timestamp keeps repeated saves from sharing a name.
        /// </summary>
        internal bool SaveCalibration(string name, ulong address)
        {
            var filename = "Calibration " + CertificateNumberTextbox.Text + " for " + name + " (" + (address & 0xFFFFFFFF).ToString("X8") + ") " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".cal";
            
            // Characters a file name cannot hold become underscores. With no backup folder set, the
            // bare filename resolves against the process's current directory.
            filename = string.Join("_", filename.Split(System.IO.Path.GetInvalidFileNameChars()));
            if (Properties.Settings.Default.CalibrationFileBackupFolder != "")
            {
                filename = System.IO.Path.Combine(Properties.Settings.Default.CalibrationFileBackupFolder, filename);
            }

            return SaveCalibrationAs(filename);
        }

        /// <summary>
        /// Returns true when the file was written or the user chose not to retry, so a caller can
        /// go on without a backup. Returns false for a missing certificate number or Cancel.
        /// </summary>
        internal bool SaveCalibrationAs(string filename)
        {
            bool retryfilesave;
            if (CertificateNumberTextbox.Text == "")
            {
                MessageBox.Show("Please enter a certificate number!");
                return false;
            }

            var xml = new XElement("Calibration",
                                   new XAttribute("Date", CalibrationDateTextbox.Text),
                                   new XAttribute("CertificateNumber", CertificateNumberTextbox.Text),
                                   new XAttribute("DeviceId", DeviceDetails.Address.ToString("X16"))
                );

            // The first line's conversion turns every point's raw value into mV/V, so all ten
            // points share that line's conversion.
            var cal = (CalibrationLine2)CalibrationLine2Panel.Children[0];
            foreach (var pt in GetCalibrationPointArray())
            {
                // Only the mV/V value is formatted explicitly, with five decimals in the invariant
                // culture.
                xml.Add(new XElement("CalPoint",
                                     new XAttribute("RawValue", pt.RawValue),
                                     new XAttribute("EngValue", pt.EngineeringValue),
                                     new XAttribute("MvvValue", cal.ConvertRawValuetoMVVValue(pt.RawValue).ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture)))
                           );
            }
            bool result;
            do
            {   // Try to save the file.  If it fails, ask if they want to try again.
                retryfilesave = false;
                try
                {
                    xml.Save(filename);
                    result = true;
                }
                catch (Exception exception)
                {
                    // No counts as success and skips the backup. Yes loops and writes again.
                    // Cancel returns false, which stops SendCalibration before anything is sent.
                    switch (MessageBox.Show("Failed to save calibration backup to '" + filename + "'\r\n" +
                                    exception.Message + "\r\n\r\n" + "Try to save again?", "Backup save failed!", MessageBoxButton.YesNoCancel, MessageBoxImage.Error))
                    {
                        case MessageBoxResult.No:
                            result = true;
                            break;
                        case MessageBoxResult.Yes:
                            retryfilesave = true;
                            result = false;
                            break;
                        case MessageBoxResult.Cancel:
                            result = false;
                            break;
                        default:
                            retryfilesave = true;
                            result = false;
                            break;
                    }
                }
            }
            while (retryfilesave);

            return result;
        }

        /// <summary>
        /// The reader prohibits DTDs and has no resolver, so no external entities are fetched. Any
        /// failure, such as a missing attribute, bad number or unreadable file, ends in the message
        /// box. Lines filled before the failure keep their new values.
        /// </summary>
        internal void LoadCalibration(string filename)
        {
            try
            {
                XElement xml;
                using (var reader = System.Xml.XmlReader.Create(filename, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
                    xml = XElement.Load(reader);

                var address = Convert.ToUInt64(xml.Attribute("DeviceId").Value, 16);
                // Only the low 32 bits are compared, matching the ID printed in backup file names.
                // Cancelling leaves the dialog untouched.
                if ((address & 0xFFFFFFFF) != (DeviceDetails.Address & 0xFFFFFFFF))
                {
                    if (MessageBox.Show("Calibration file was from the cell with device ID " + (address & 0xFFFFFFFF).ToString("X8") + ", are you sure you want to load it onto the cell with device ID " + (DeviceDetails.Address & 0xFFFFFFFF).ToString("X8") + "?", "Look out!", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                CalibrationDateTextbox.Text = xml.Attribute("Date").Value;
                CertificateNumberTextbox.Text = xml.Attribute("CertificateNumber").Value;

                var i = 0;
                foreach (var pt in xml.Elements("CalPoint"))
                {
                    // Extra CalPoint elements are ignored. If the file has fewer than ten, the
                    // remaining lines keep their earlier values.
                    if (i >= NUM_CALIBRATION_POINTS)
                        break;

                    var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                    calibrationLine.RawValue = Convert.ToInt32(pt.Attribute("RawValue").Value);
                    // Parsed in the invariant culture so a comma decimal setting cannot misread
                    // the file.
                    var engValue = DisplayUnit.ExactValueInCurrentDisplayUnits(Convert.ToDouble(pt.Attribute("EngValue").Value, System.Globalization.CultureInfo.InvariantCulture));
                    calibrationLine.EngValue = DeviceDetails.TransmitsInThousandths ? engValue / 1000 : engValue;
                    // Unlike the byte-array setter, the engineering value is ignored here; only a
                    // nonzero raw value or the first two positions check a line.
                    calibrationLine.UsePointCheckBox.IsChecked = i < 2 || calibrationLine.RawValue != 0;

                    i++;
                }
            }
            catch (Exception e)
            {
                BaseStation.ShowMessageBox("Error loading calibration - " + e.Message, "SmartLoad", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// The backup is written before sending, so a refused or cancelled save means the device is
        /// never sent the data.
        /// </summary>
        internal bool SendCalibration()
        {
            if (CertificateNumberTextbox.Text == "")
            {
                MessageBox.Show("Please enter a certificate number!");
                return false;
            }

            if (CalibrationDateTextbox.Text == "")
            {
                MessageBox.Show("Please enter a calibration date!");
                return false;
            }

            // The backup is named after the original sender address when one is set, otherwise
            // after the device's own address.
            if (!SaveCalibration(DeviceDetails.CellName, DeviceDetails.OriginalSenderAddress == 0 ? DeviceDetails.Address : DeviceDetails.OriginalSenderAddress))
                return false;

            var calibration = new BgApiDriver.CalibrationData
                              {
                                  Points = GetCalibrationPointArray(),
                                  CalibrationCertificateNumber = null,
                                  CalibrationDate = null
                              };

            // The date text is already known to be non-empty here. TryParse uses the current
            // culture, so a date shown by GetCalibration's ToShortDateString parses back on the
            // same machine.
            if (CalibrationDateTextbox.Text != "")
            {
                DateTime dateResult;
                if (!DateTime.TryParse(CalibrationDateTextbox.Text, out dateResult))
                {
                    MessageBox.Show("Please enter a valid calibration date.");
                    return false;
                }
                calibration.CalibrationDate = dateResult;
            }

            if (CertificateNumberTextbox.Text != "")
            {
                calibration.CalibrationCertificateNumber = CertificateNumberTextbox.Text;
            }
            // The result of the telemetry send becomes this method's result.
            return BaseStation.TelemetryInterface.SendCalibrationData(DeviceDetails.Address, calibration, DeviceDetails.OriginalSenderAddress);
        }

        /// <summary>
        /// Unchecked lines become zero pairs. A checked line of 1.2 kg on a thousandths device
        /// gives EngineeringValue 1200.
        /// </summary>
        private BgApiDriver.CalibrationData.CalibrationPoint[] GetCalibrationPointArray()
        {
            var points = new BgApiDriver.CalibrationData.CalibrationPoint[NUM_CALIBRATION_POINTS];

            var scale = DeviceDetails.TransmitsInThousandths ? 1000d : 1d;

            for (var i = 0; i < NUM_CALIBRATION_POINTS; i++)
            {
                var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                points[i] = new BgApiDriver.CalibrationData.CalibrationPoint
                                {
                                    RawValue = calibrationLine.UsePointCheckBox.IsChecked == true
                                                   ? calibrationLine.RawValue
                                                   : 0,
                                    EngineeringValue = calibrationLine.UsePointCheckBox.IsChecked == true
                                                           ? DisplayUnit.ValueInKg(calibrationLine.EngValue) * scale
                                                           : 0
                                };
            }
            return points;
        }

        public BaseStation BaseStation { get; set; }

        /// <summary>
        /// Calls the folder check first, so the backup folder is settled before a later send. A
        /// null reply is thrown so it shows in the same message box as other errors and returns
        /// false.
        /// </summary>
        internal bool GetCalibration()
        {
            try
            {
                CheckBackupFolder();
                var calibration = BaseStation.TelemetryInterface.GetCalibrationData(DeviceDetails.Address, DeviceDetails.OriginalSenderAddress);

                if (calibration == null)
                {
                    throw new Exception("Unable to retrieve calibration from device.");
                }

                CertificateNumberTextbox.Text = calibration.CalibrationCertificateNumber;
                // With no date from the device, the date box keeps whatever text it already held.
                if(calibration.CalibrationDate.HasValue)
                    CalibrationDateTextbox.Text = calibration.CalibrationDate.Value.ToShortDateString();

                for (var i = 0; i < NUM_CALIBRATION_POINTS; i++)
                {
                    var calibrationLine = (CalibrationLine2)CalibrationLine2Panel.Children[i];
                    // The device data must hold at least ten points, or the index throws and the
                    // error path runs with some lines already updated.
                    calibrationLine.RawValue = calibration.Points[i].RawValue;
                    var engValue = DisplayUnit.ExactValueInCurrentDisplayUnits(calibration.Points[i].EngineeringValue);
                    calibrationLine.EngValue = DeviceDetails.TransmitsInThousandths ? engValue / 1000 : engValue;
                    calibrationLine.UsePointCheckBox.IsChecked = i < 2 || calibration.Points[i].RawValue != 0;
                }
                return true;
            }
            catch (Exception e)
            {
                BaseStation.ShowMessageBox(Properties.Resources.AnErrorOccurredGettingTheCurrentCalibration + e.Message, "SmartLoad", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                return false;
            }
        }
    }
}
