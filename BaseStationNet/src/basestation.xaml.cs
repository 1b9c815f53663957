/*
 * Main window of the base station: it opens a radio link through a TelemetryInterface, turns the
 * link's events into updates on device tiles, and drives licensing, options, firmware updates,
 * file downloads, stability tests and channel tools. Devices that report in appear as AddableTile
 * entries in AddableCellList; adding one moves it into CellList and the Cells collection, and
 * removing a still-live one puts it back. Interface events reach handlers that marshal onto the
 * dispatcher and find the matching tile by Address, while long jobs run on BackgroundWorker
 * threads that report back through the dispatcher or ShowMessageBox. Data requests are paused with
 * StopRequestingData during firmware updates and file downloads and resumed when those finish.
 * Rights from UserRights decide which controls show and are reapplied whenever a key is stored or
 * the link is reopened.
 */
using BaseStationNet.LoadAlarms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelemetryNet;

namespace BaseStationNet
{
	public partial class BaseStation : Window, iTelemetryCallbackInterface
	{
		/// <summary>
		/// Created in the constructor with the path from settings, fed one entry per detailed
		/// reading in telemetryInterface_DataReceived, and stopped when the window closes.
		/// </summary>
		private readonly CentralisedLogger.CentralisedLogManager centralisedLogManager;
		/// <summary>
		/// Holds the load-alarm configuration; LoadAlarmsConfigButton_Click reads it to fill the
		/// dialog and LoadAlarmsConfigClosed replaces it when the dialog is saved.
		/// </summary>
		private readonly LoadAlarmsManager loadAlarmsManager;
		/// <summary>
		/// Replaced by each OpenTelemetryLink call and null until the first one, so SaveOptions
		/// checks for null before using it.
		/// </summary>
		private TelemetryInterface telemetryInterface = null;
		private DispatcherTimer StabilityTestTimer;
		/// <summary>
		/// Snapshot of Cells taken when a test starts, so tiles added or removed during the test do
		/// not change the report's columns.
		/// </summary>
		private List<DeviceDetailsControl> StabilityTestTransmitters;
		/// <summary>
		/// The raw CSV report; the final report is written beside it with the extension changed to
		/// ".final.csv".
		/// </summary>
		private string StabilityTestReportFilename;
		private DateTime StabilityTestEndTime;

		public TelemetryInterface TelemetryInterface => telemetryInterface;
		/// <summary>
		/// Kept in step with CellList.Children by AddCell and RemoveCell; every lookup of a tile by
		/// sender address goes through this collection.
		/// </summary>
		public ObservableCollection<DeviceDetailsControl> Cells = new ObservableCollection<DeviceDetailsControl>();
		/// <summary>
		/// Latest hello report per sender address, written on the event's own thread without going
		/// through the dispatcher, so GetCellReportByAddress can poll it while sleeping on another
		/// thread.
		/// </summary>
		private ConcurrentDictionary<ulong, ReportInReceivedEventArgs> RecentReports = new ConcurrentDictionary<ulong, ReportInReceivedEventArgs>();

		/// <summary>
		/// True when HintText2 is the block currently faded in; SetHintText writes the new hint
		/// into the other block and flips this flag.
		/// </summary>
		public bool ShowingHint2 = false;

		/// <summary>
		/// Set every time ShowFileDownloadDialog runs, including to null when it is called to hide
		/// the dialog, which is why DownloadingCancelButton_Click checks for null.
		/// </summary>
		private DeviceDetailsControl downloadingDevice = null;
		/// <summary>
		/// A lazily evaluated sequence of file names; RemoveEntryFromFileDialog wraps it in a
		/// further filter rather than copying it.
		/// </summary>
		private IEnumerable<string> DisplayedFiles = null;

		private bool StabilityTestInProgress = false;

		/// <summary>
		/// Attached property that any control can set in XAML; its change callback hooks the mouse
		/// handlers that push the text into the hint area.
		/// </summary>
		public static readonly DependencyProperty HintTextProperty = DependencyProperty.RegisterAttached("HintText", typeof(string), typeof(BaseStation), new UIPropertyMetadata("", new PropertyChangedCallback(HintTextChangedCallback)));
		/// <summary>
		/// Set in the constructor; the static hint helpers do nothing while it is null.
		/// </summary>
		public static BaseStation Instance { get; set; }

		public bool SelectCellsMode = true;

		/// <summary>
		/// Builds the window, wires handlers, creates the log and load-alarm managers, then applies
		/// the current rights; the telemetry link is not opened here but in Window_Loaded.
		/// </summary>
		public BaseStation()
		{
			InitializeComponent();

			// sort out our icon.
			System.Drawing.Icon appIcon = Properties.Resources.ApplicationIcon;
			Bitmap bitmap = appIcon.ToBitmap();
			// GetHbitmap returns a GDI handle that the garbage collector does not free, so it is
			// released with DeleteObject once the BitmapSource has been created from it.
			IntPtr hBitmap = bitmap.GetHbitmap();
			Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			DeleteObject(hBitmap);
			bitmap.Dispose();
			// Pack URI into this assembly's Images folder; the file name comes from a resource
			// string.
			image1.Source = new BitmapImage(new Uri("pack://application:,,,/BaseStationNet;component/Images/" + Properties.Resources.LogoFilename));

			// Set before any code that may call the static SetHintText, which silently does
			// nothing while Instance is null.
			Instance = this;
			OptionsDialog.Visibility = Visibility.Collapsed;
			OptionsEnterKeyButton.IsEnabled = false;
			UpdatingFirmwareScreen.Visibility = Visibility.Collapsed;

			// Routes pastes into the key box through OnPaste so a pasted block is cut down to just
			// the key.
			DataObject.AddPastingHandler(EnterKeyTextbox, this.OnPaste);

			Version exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

			// Minor is padded to two digits and Build is not, so version 2.5.17 shows as
			// "v2.05.17".
			this.Title = Properties.Resources.GarrivexSmartLoadBaseStation + " v" + exeVersion.Major.ToString() + "." + exeVersion.Minor.ToString("00") + "." + exeVersion.Build.ToString();

			(this.Resources["FadeOutOptionsStoryboard"] as Storyboard).Completed += new EventHandler(FadeOutOptions_Completed);
			(this.Resources["FadeOutLoadAlarmsConfigStoryboard"] as Storyboard).Completed += new EventHandler(FadeOutLoadAlarmsConfig_Completed);
			DebugMarker.Visibility = Visibility.Collapsed;

			// Must exist before ApplyRights below, because SetCentralisedLoggingState calls into
			// this manager.
			centralisedLogManager = new CentralisedLogger.CentralisedLogManager(Properties.Settings.Default.CentralisedLoggingPath, false);
			// An empty, missing or unreadable stored config yields an empty list rather than an
			// exception.
			loadAlarmsManager = new LoadAlarmsManager(this, DeserializeLoadAlarmsConfig(Properties.Settings.Default.LoadAlarmsConfig));
			// Gives the load alarms dialog a way back to LoadAlarmsConfigClosed.
			LoadAlarmsDialog.baseStation = this;

			ApplyRights();

			this.Closing += WindowClosing;
		}

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Stops the central log manager as the window starts closing.
		/// </summary>
		private void WindowClosing(object sender, CancelEventArgs e)
		{
			centralisedLogManager.Stop();
		}

		/// <summary>
		/// Cross-fades between two text blocks: the new hint goes into whichever block is hidden,
		/// which then fades in while the other fades out. A null text shows the welcome resource.
		/// If the visible block already holds the hint nothing happens, so moving the mouse over
		/// controls with the same hint does not restart the fade.
		/// </summary>
		public static void SetHintText(string text)
		{
			if (Instance != null)
			{
				string hint = text ?? Properties.Resources.WelcomeToSmartLoad;

				if (Instance.ShowingHint2)
				{
					if (Instance.HintText2.Text != hint)
					{
						Instance.HintText1.Text = hint;
						Instance.HintText1.FadeIn();
						Instance.HintText2.FadeOut();
						Instance.ShowingHint2 = false;
					}
				}
				else
				{
					if (Instance.HintText1.Text != hint)
					{
						Instance.HintText2.Text = hint;
						Instance.HintText2.FadeIn();
						Instance.HintText1.FadeOut();
						Instance.ShowingHint2 = true;
					}
				}
			}
		}

		/// <summary>
		/// Left Ctrl+left Shift+S saves a screenshot; left Ctrl+both Shift keys+K, after
		/// confirmation, clears all stored licence keys and the COM port and saves settings.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.S && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftCtrl))
			{
				String filename = TakeHighResScreenshot();

				// The file name is relative, so the message reports where in the working directory
				// the screenshot went.
				ShowMessageBox(Properties.Resources.Written + filename + "'.", "SmartLoad");
			}

			if (e.Key == Key.K && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.RightShift))
			{
				// EXTREME DANGER
				if (ShowMessageBox("Really delete all stored keys?", "delete keys", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
				{
					// With keys and port cleared, the next start finds an empty COM port and opens
					// the options dialog from Window_Loaded.
					Properties.Settings.Default.LicenseKeys.Clear();
					Properties.Settings.Default.ComPort = "";
					Properties.Settings.Default.Save();
				}
			}

			// Passing the event on keeps normal key handling for every other key.
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Shows or hides rights-gated controls and re-evaluates central logging; called after
		/// every change of rights so the UI matches the current key.
		/// </summary>
		private void ApplyRights()
		{
			ScanAllButton.Visibility = UserRights.CanViewAll ? Visibility.Visible : Visibility.Collapsed;

			StabilityTestDurationTextBox.Visibility = UserRights.CanRunSelfTest ? Visibility.Visible : Visibility.Collapsed;
			BeginStabilityTestButton.Visibility = UserRights.CanRunSelfTest ? Visibility.Visible : Visibility.Collapsed;

			LoadAlarmsConfigButton.Visibility = UserRights.CanDoLoadAlarms ? Visibility.Visible : Visibility.Collapsed;

			CentralisedLoggingGroupBox.IsEnabled = UserRights.CanDoCentralisedLogging;
			SetCentralisedLoggingState();
		}

		private void SetCentralisedLoggingState()
		{
			// Logging runs only when the licence allows it and the user has switched it on in
			// options.
			bool loggingEnabled = UserRights.CanDoCentralisedLogging && Properties.Settings.Default.CentralisedLoggingEnabled;
			centralisedLogManager.SetLoggingEnabled(loggingEnabled);
		}

		/// <summary>
		/// Runs when the fade-out storyboard ends, so the dialog is collapsed only after the
		/// animation has finished.
		/// </summary>
		void FadeOutOptions_Completed(object sender, EventArgs e)
		{
			OptionsDialog.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// On first show, a missing COM port or network name sends the user to options; otherwise
		/// the link is opened with rights messages suppressed.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (Properties.Settings.Default.ComPort == "" || Properties.Settings.Default.NetworkName == "")
			{
				ShowOptionsDialog();
			}
			else
            {
                // False means either the link could not be opened or it opened without valid
                // rights; an empty serial number separates the first case from the second.
                if (!OpenTelemetryLink(true))
                {
                    if (TelemetryInterface.GetSerialNumber() == "")
                    {
                        ShowOptionsDialog();
                        ShowMessageBox(Properties.Resources.CouldnTConnectToXStickPleaseMakeSureTheDeviceIsConnected, "SmartLoad");
                    }
                    else
					{
						// The dongle answered but no stored key grants rights, so the user is
						// asked to activate.
						ShowActivationDialog();
					}
                }
			}
		}

		/// <summary>
		/// Resets the key dialog to an empty, unvalidated state and shows the dongle serial number
		/// that keys are checked against.
		/// </summary>
		private void ShowEnterKeyDialog()
		{
			EnterKeyInvalidPanel.Visibility = Visibility.Collapsed;
			EnterKeyValidPanel.Visibility = Visibility.Collapsed;
			EnterKeySerialNumberRun.Text = TelemetryInterface.GetSerialNumber();
			EnterKeyTextbox.Text = "";
			EnterKeyOKButton.IsEnabled = false;
			EnterKeyDialog.Visibility = Visibility.Visible;
		}

		private void EnterKeyHyperlink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Opens the default mail handler with the dongle serial number in the subject line.
			System.Diagnostics.Process.Start("mailto:enquiries@supplier.example?subject=Activation key for Base Station serial number " + TelemetryInterface.GetSerialNumber());
		}

		private void EnterKeySerialNumber_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Lets the user copy the serial number with a double click.
			Clipboard.SetText(EnterKeySerialNumberRun.Text);
		}

		/// <summary>
		/// Non-text pastes fall through to the default handler; text pastes are replaced by the
		/// extracted key.
		/// </summary>
		private void OnPaste(object sender, DataObjectPastingEventArgs e)
		{
			bool isText = e.SourceDataObject.GetDataPresent(DataFormats.Text, true);
			if (!isText) return;

			string text = e.SourceDataObject.GetData(DataFormats.Text) as string;
			ParsePastedString(text);

			// Cancelling stops the text box from also inserting the raw clipboard text after
			// ParsePastedString has set it.
			e.CancelCommand();
		}

		private void EnterKeyPasteButton_Click(object sender, RoutedEventArgs e)
		{
			if (Clipboard.ContainsText())
			{
				string text = Clipboard.GetText();
				ParsePastedString(text);
			}
		}

		/// <summary>
		/// Takes the text between the begin and end markers, or the whole string if there is no
		/// begin marker. For "x&lt;Begin Key&gt;\r\nAB12CD\r\n&lt;End Key&gt;y" the result is
		/// "AB12CD" once the surrounding whitespace is trimmed.
		/// </summary>
		private void ParsePastedString(string raw)
		{
			// is everything between Begin Key and End Key strings?
			String BeginKeyString = "<Begin Key>";
			String EndKeyString = "<End Key>";

			int beginPos = raw.IndexOf(BeginKeyString);
			String parsed;
			if (beginPos < 0)
				parsed = raw;
			else
			{
				beginPos += BeginKeyString.Length;
				// The search for the end marker starts after the begin marker, so an end marker
				// placed before it is ignored.
				var endPos = raw.IndexOf(EndKeyString, beginPos);
				if (endPos < 0)
				{
					// Without an end marker, everything after the begin marker is kept.
					parsed = raw.Substring(beginPos);
				}
				else
				{
					parsed = raw.Substring(beginPos, endPos - beginPos);
				}
			}

			// Trims spaces, CR, LF, tab, '|' and '>' from both ends only; whitespace inside the
			// key is removed later by the TextChanged validation.
			EnterKeyTextbox.Text = parsed.Trim(" \r\n\t|>".ToCharArray());
		}

		private void EnterKeyTextbox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Every CR, LF, tab and space is stripped before validation, so a key split across
			// several lines still validates.
			string normalisedKey = EnterKeyTextbox.Text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
			// The key is checked against the major version of the entry assembly and the dongle
			// serial number, so a key for another version or dongle shows the invalid panel.
			if (UserRights.ValidateKey(normalisedKey, System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major, TelemetryInterface.GetSerialNumber()))
			{
				EnterKeyInvalidPanel.Visibility = Visibility.Collapsed;
				EnterKeyValidPanel.Visibility = Visibility.Visible;
				EnterKeyOKButton.IsEnabled = true;
			}
			else
			{
				EnterKeyInvalidPanel.Visibility = Visibility.Visible;
				EnterKeyValidPanel.Visibility = Visibility.Collapsed;
				EnterKeyOKButton.IsEnabled = false;
			}
		}

		private void EnterKeyCancelButton_Click(object sender, RoutedEventArgs e)
		{
			EnterKeyDialog.Visibility = Visibility.Collapsed;
		}

		private void EnterKeyOKButton_Click(object sender, RoutedEventArgs e)
		{
			// The text box contents are stored as they stand; the dialog closes only if rights
			// then load for this dongle, and rights are reapplied in either case.
			AddKeyToStore(EnterKeyTextbox.Text);
			if (UserRights.LoadRights(TelemetryInterface.GetSerialNumber())) EnterKeyDialog.Visibility = Visibility.Collapsed;
			ApplyRights();
		}

		private void AddKeyToStore(string key)
		{
			// Creates the collection on first use, and saves only when the key is new, so
			// duplicates are neither stored nor saved again.
			if (Properties.Settings.Default.LicenseKeys == null) Properties.Settings.Default.LicenseKeys = new System.Collections.Specialized.StringCollection();
			if (!Properties.Settings.Default.LicenseKeys.Contains(key))
			{
				Properties.Settings.Default.LicenseKeys.Add(key);
				Properties.Settings.Default.Save();
			}
		}

		/// <summary>
		/// Only the message text is shown; the exception argument is not used.
		/// </summary>
		private void ShowError(string message, IOException err)
		{
			ShowMessageBox(message, Properties.Resources.AnErrorHasOccurred, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		private void FakeStuff()
		{
		}

		/// <summary>
		/// The Completed handler of this storyboard collapses the dialog once the fade ends.
		/// </summary>
		private void OptionsCancelButton_Click(object sender, RoutedEventArgs e)
		{
			(this.Resources["FadeOutOptionsStoryboard"] as Storyboard).Begin();
		}

		private void OptionsOKButton_Click(object sender, RoutedEventArgs e)
		{
			// The dialog closes only when the settings were saved and the dongle reports a serial
			// number; otherwise it stays open with a connection message.
			if (SaveOptions() && TelemetryInterface.GetSerialNumber() != "")
			{
				(this.Resources["FadeOutOptionsStoryboard"] as Storyboard).Begin();
				// A connected dongle without valid rights goes straight on to activation.
				if (!UserRights.LoadRights(TelemetryInterface.GetSerialNumber()))
				{
					ShowActivationDialog();
				}
			}
			else
			{
				ShowMessageBox(Properties.Resources.CouldnTConnectToXStickPleaseMakeSureTheDeviceIsConnected, "SmartLoad");
			}
		}


		/// <summary>
		/// Fills the dialog with one entry per tile. Existing entries get the current tile names,
		/// and tiles without an entry get a new one, so the dialog lists every configured address
		/// plus every displayed tile.
		/// </summary>
		private void LoadAlarmsConfigButton_Click(object sender, RoutedEventArgs e)
		{
			// ensure that there are entries in the config dialog for all cells
			List<UInt64> missingCells = new List<ulong>();

			Dictionary<UInt64, string> cellNames = new Dictionary<ulong, string>();
			var configuration = loadAlarmsManager.GetConfiguration();

			foreach (DeviceDetailsControl cell in Cells)
			{
				// A tile's effective address is OriginalSenderAddress when that is non-zero, else
				// Address; a tile with Address 0x10 and OriginalSenderAddress 0 is keyed as 0x10.
				UInt64 cellAddress = cell.OriginalSenderAddress == 0 ? cell.Address : cell.OriginalSenderAddress;
				// Dictionary.Add throws if two tiles share the same effective address.
				cellNames.Add(cellAddress, cell.CellName);
			}

			foreach (LoadAlarmsConfigItem configItem in configuration)
			{
				missingCells.Add(configItem.CellAddress);
				if (cellNames.ContainsKey(configItem.CellAddress))
				{
					// Entries for addresses with no current tile keep their stored names.
					configItem.CellName = cellNames[configItem.CellAddress];
				}
			}

			foreach (DeviceDetailsControl cell in Cells)
			{
				UInt64 cellAddress = cell.OriginalSenderAddress == 0 ? cell.Address : cell.OriginalSenderAddress;
				// Only tiles with no existing entry are appended, so opening the dialog twice does
				// not duplicate entries.
				if (!missingCells.Contains(cellAddress))
				{
					// add to the configuration
					var newConfigItem = new LoadAlarmsConfigItem(cellAddress, cell.CellName);
					configuration.Add(newConfigItem);
				}
			}

			LoadAlarmsDialog.ShowWithConfiguration(configuration);
			(this.Resources["FadeInLoadAlarmsConfigStoryboard"] as Storyboard).Begin();
			LoadAlarmsConfigDialogWrapper.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Returns an empty list for null, empty or unreadable JSON, so callers always get a usable
		/// collection.
		/// </summary>
		public ICollection<LoadAlarmsConfigItem> DeserializeLoadAlarmsConfig(string serialized)
		{
			List<LoadAlarmsConfigItem> deserialized = new List<LoadAlarmsConfigItem>();

			if (serialized != null && serialized != "")
			{
				var serializer = new JavaScriptSerializer();
				try
				{
					deserialized = serializer.Deserialize<List<LoadAlarmsConfigItem>>(serialized);
				}
				catch (Exception e)
				{
					// The failure is written to the console only and an empty list is returned.
					Console.WriteLine("Failed to deserialize load alarms config: {0}", e.ToString());
				}
			}

			return deserialized;
		}

		/// <summary>
		/// With save false the changes are dropped and only the fade-out runs.
		/// </summary>
		public void LoadAlarmsConfigClosed(ICollection<LoadAlarmsConfigItem> config, bool save)
		{
			if (save)
			{
				var serializer = new JavaScriptSerializer();
				try
				{
					// The manager takes the new configuration before serialising, so if
					// serialisation fails the manager still runs the new config while settings
					// keep the old one.
					loadAlarmsManager.SetConfiguration(config);
					var serialized = serializer.Serialize(config);
					Properties.Settings.Default.LoadAlarmsConfig = serialized;
					Properties.Settings.Default.Save();
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to serialize load alarms config: {0}", e.ToString());
				}
			}
			(this.Resources["FadeOutLoadAlarmsConfigStoryboard"] as Storyboard).Begin();
		}

		void FadeOutLoadAlarmsConfig_Completed(object sender, EventArgs e)
		{
			LoadAlarmsConfigDialogWrapper.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Only updates the text box; the path is stored and applied when SaveOptions runs on OK.
		/// </summary>
		private void OptionsCentralisedLoggingBrowseButton_Click(object sender, RoutedEventArgs e)
		{
			var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			folderBrowserDialog.Description = "Select the directory in which to save logs.";
			folderBrowserDialog.ShowNewFolderButton = true;
			// The dialog starts in the saved folder only if it still exists.
			if (Directory.Exists(Properties.Settings.Default.CentralisedLoggingPath))
			{
				folderBrowserDialog.SelectedPath = Properties.Settings.Default.CentralisedLoggingPath;
			}

			var dialogResult = folderBrowserDialog.ShowDialog();
			if (dialogResult == System.Windows.Forms.DialogResult.OK)
			{
				CentralisedLoggingPath.Text = folderBrowserDialog.SelectedPath;
			}
		}

		/// <summary>
		/// Shape of the request sent for online activation; its property names match the six fields
		/// built in AttemptOnlineActivation.
		/// </summary>
		public class ClientDetails
		{
			public string DeviceID { get; set; }
			public string Name { get; set; }
			public string EmailAddress { get; set; }
			public string CompanyName { get; set; }
			public string TelephoneNumber { get; set; }
			public bool RequestingTrial { get; set; }
		}

		/// <summary>
		/// Posts the dongle ID and contact details as JSON to the key server, pulls a key out of
		/// the reply, stores it and reloads rights. Every failure, including a reply with no key,
		/// surfaces as one exception whose message starts "Error downloading activation key:",
		/// which the activation dialog displays.
		/// </summary>
		private void AttemptOnlineActivation(string deviceId, string name, string companyName, string email, string telephone, bool generateTrialKey)
		{
			try
			{
				Uri APIUri = new Uri("http://keyserver.example/api/KeyRequest");
				// Null strings are sent as empty strings, and the trial flag is sent as the text
				// "True" or "False".
				var requestFields = new Dictionary<string, object>
				{
					{ "DeviceID", deviceId ?? "" },
					{ "Name", name ?? "" },
					{ "CompanyName", companyName ?? "" },
					{ "EmailAddress", email ?? "" },
					{ "TelephoneNumber", telephone ?? "" },
					{ "RequestingTrial", generateTrialKey.ToString() }
				};
				var requestContent = new JavaScriptSerializer().Serialize(requestFields);
				HttpWebRequest requestHttp = HttpWebRequest.Create(APIUri) as HttpWebRequest;
				requestHttp.KeepAlive = false;
				requestHttp.Method = "POST";
				// Content length is taken from the encoded bytes, not from the string length.
				byte[] sentData = Encoding.ASCII.GetBytes(requestContent);
				requestHttp.ContentLength = sentData.Length;
				requestHttp.ContentType = "application/json; charset=utf-8";
				Stream sendStream = requestHttp.GetRequestStream();
				sendStream.Write(sentData, 0, sentData.Length);
				sendStream.Close();

				// GetResponse throws for a non-success HTTP status, which ends up in the catch
				// below.
				HttpWebResponse responseHttp = requestHttp.GetResponse() as HttpWebResponse;

				// The reply is decoded with Windows code page 1252.
				var encoding = Encoding.GetEncoding(1252);
				StreamReader loResponseStream = new StreamReader(responseHttp.GetResponseStream(), encoding);

				string text = loResponseStream.ReadToEnd();
				// A light split rather than a JSON parse: braces and whitespace are trimmed, then
				// the text is split on commas. A reply of {"Key":"AB12","ErrorMessage":""} yields
				// the pairs "Key":"AB12" and "ErrorMessage":"".
				string[] kvPairs = text.Trim("{}\r\n \t".ToCharArray()).Split(",".ToCharArray());
				string key = "";
				string errorMessage = "";
				foreach (string kv in kvPairs)
				{
					string[] kkvv = kv.Split(":".ToCharArray());
					// A pair counts only when it splits on ':' into exactly two parts; names are
					// compared case-insensitively after stripping quotes.
					if (kkvv.Count() == 2 && kkvv[0].ToUpper().Trim("\"".ToCharArray()) == "KEY") key = kkvv[1].Trim("\"".ToCharArray());
					if (kkvv.Count() == 2 && kkvv[0].ToUpper().Trim("\"".ToCharArray()) == "ERRORMESSAGE") errorMessage = kkvv[1].Trim("\"".ToCharArray());
				}
				loResponseStream.Close();
				responseHttp.Close();

				if (key != "")
				{
					AddKeyToStore(key);
					// The stored key is checked against this dongle; a key for another version
					// leaves rights unchanged and shows a message instead.
					if (UserRights.LoadRights(telemetryInterface.GetSerialNumber()))
					{
						Properties.Settings.Default.Save();
						ApplyRights();
					}
					else
					{
						ShowMessageBox("No valid key for this version!", "SmartLoad");
					}
				}
				else
				{
					// This exception is caught by the catch below and wrapped again, so the user
					// sees both prefixes followed by the server's error message.
					throw new Exception("Couldn't download activation key: " + errorMessage);
				}
			}
			catch (Exception e)
			{
				throw new Exception("Error downloading activation key: " + e.Message);
			}
		}


		private void OptionsButton_Click(object sender, RoutedEventArgs e)
		{
			ShowOptionsDialog();
		}

		/// <summary>
		/// Renders the whole window at four times its size and saves it as PNG in the working
		/// directory under the first free name.
		/// </summary>
		private String TakeHighResScreenshot()
		{
			int scalingFactor = 4;
			String filename;
			int idx = 0;
			do
			{
				// Names run screen0000.png, screen0001.png and so on; the first one that does not
				// exist is used.
				filename = "screen" + idx.ToString("0000") + ".png";
				idx++;
			} while (File.Exists(filename));

			System.Windows.Size targetSize = new System.Windows.Size(this.Width, this.Height);
			this.Measure(targetSize);
			// Pixel size and DPI are both scaled by 4, so an 800 by 600 window becomes a 3200 by
			// 2400 image at 384 DPI and keeps its layout.
			RenderTargetBitmap rtb = new RenderTargetBitmap((int)this.Width * scalingFactor, (int)this.Height * scalingFactor, 96 * scalingFactor, 96 * scalingFactor, PixelFormats.Pbgra32);
			rtb.Render(this);
			SaveRTBAsPNG(rtb, filename);

			return filename;
		}

		private static void SaveRTBAsPNG(RenderTargetBitmap bmp, string filename)
		{
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(bmp));

			using (var stm = File.Create(filename))
			{
				enc.Save(stm);
			}
		}

		/// <summary>
		/// Refreshes the fields from settings and the port list each time the dialog opens, then
		/// fades it in.
		/// </summary>
		private void ShowOptionsDialog()
		{
			PopulateOptionsDialog();
			(this.Resources["FadeInOptionsStoryboard"] as Storyboard).Begin();
			OptionsDialog.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Asks WMI for every Plug and Play device and keeps the captions that mention a COM port,
		/// such as a caption ending "(COM5)".
		/// </summary>
		private IEnumerable<string> GetLongPortNames()
		{
			var results = new List<string>();

			var connectionScope = new ManagementScope(@"\\.\root\CIMV2");
			var portQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity");
			using (var searcher = new ManagementObjectSearcher(connectionScope, portQuery))
			{
				foreach (ManagementObject item in searcher.Get())
				{
					if (item["Caption"] != null && item["Caption"].ToString().Contains("(COM"))
					{
						results.Add(item["Caption"].ToString());
					}
				}
			}
			return results;
		}

		private void PopulateOptionsDialog()
		{
			// A "none" entry is put first, so index 0 always means no port.
			var ports = GetLongPortNames().ToList();
			ports.Insert(0, Properties.Resources.NoneSelected);
			ComPortComboBox.ItemsSource = ports;
			// Matches the stored port by its bracketed form, so "COM5" selects a caption
			// containing "(COM5)"; no match or no stored port selects "none".
			string selectedPort = ports.FirstOrDefault(i => Properties.Settings.Default.ComPort != "" && i.Contains("(" + Properties.Settings.Default.ComPort + ")"));
			if (selectedPort != null)
			{
				ComPortComboBox.SelectedItem = selectedPort;
			}
			else
			{
				ComPortComboBox.SelectedIndex = 0;
			}

			NetworkNameTextbox.Text = Properties.Settings.Default.NetworkName;
			if (NetworkNameTextbox.Text == "")
			{
				NetworkNameTextbox.Text = "Default";
			}

			UnitComboBox.ItemsSource = DisplayUnit.DisplayUnits;
			UnitComboBox.SelectedItem = DisplayUnit.GetDisplayUnit();
			// Channels 12 to 0x17 map to indices 0 to 11, so channel 15 selects index 3.
			ChannelComboBox.SelectedIndex = Properties.Settings.Default.Channel - 12; // channels go from 12-0x17 inclusive

			CentralisedLoggingEnabled.IsChecked = Properties.Settings.Default.CentralisedLoggingEnabled;
			CentralisedLoggingPath.Text = Properties.Settings.Default.CentralisedLoggingPath;
		}

		/// <summary>
		/// Writes every option to settings, reopens the link if the port changed and retunes if the
		/// channel changed. Returns true only when a link exists and its dongle reports a serial
		/// number.
		/// </summary>
		private bool SaveOptions()
		{
			Properties.Settings.Default.NetworkName = NetworkNameTextbox.Text;
			DisplayUnit.SetDisplayUnit(((DisplayUnit)UnitComboBox.SelectedItem).Index);
			foreach (var cell in Cells)
			{
				// Each existing tile is switched to the new unit straight away.
				cell.DisplayUnits = DisplayUnit.GetDisplayUnit();
			}
			// Takes the text between the brackets: "USB Serial Port (COM5)" splits into "USB
			// Serial Port ", "COM5" and "", and item 1 is "COM5".
			string newPort = ComPortComboBox.SelectedIndex == 0 ? "" : ComPortComboBox.SelectedItem.ToString().Split(new char[] { '(', ')' })[1]; // extract the (COMx)
			if (newPort != Properties.Settings.Default.ComPort)
			{
				Properties.Settings.Default.ComPort = newPort;
				// Rights messages are not suppressed here, so the user sees the outcome of opening
				// the new port.
				OpenTelemetryLink(false);
			}
			int newChannel = ChannelComboBox.SelectedIndex + 12; // channels go from 12-0x17 inclusive
			if (newChannel != Properties.Settings.Default.Channel)
			{
				// The stored channel is updated even when there is no link yet, so the next link
				// picks it up.
				if (telemetryInterface != null) telemetryInterface.SetChannel(newChannel);
				Properties.Settings.Default.Channel = newChannel;
			}

			// An indeterminate checkbox counts as unchecked.
			Properties.Settings.Default.CentralisedLoggingEnabled = CentralisedLoggingEnabled.IsChecked.HasValue && CentralisedLoggingEnabled.IsChecked.Value;
			Properties.Settings.Default.CentralisedLoggingPath = CentralisedLoggingPath.Text;
			// The directory is set before the enabled state is re-evaluated.
			centralisedLogManager.SetLoggingDirectory(Properties.Settings.Default.CentralisedLoggingPath);
			SetCentralisedLoggingState();

			Properties.Settings.Default.Save();

			return ((telemetryInterface != null) && (telemetryInterface.GetSerialNumber() != ""));
		}

		/// <summary>
		/// Replaces any current link: it tries XBeeTelemetryInterface first and falls back to
		/// BleTelemetryInterface on the same port. On success it hooks events, loads rights and
		/// reapplies them, returning whether rights loaded. Every exception is shown in a message
		/// box and returns false.
		/// </summary>
		private bool OpenTelemetryLink(bool suppressMessages = false)
		{
            try
            {
                // The old interface is closed so the port is released before the new one opens it.
                if (telemetryInterface != null) telemetryInterface.Close();
                telemetryInterface = new XBeeTelemetryInterface(this);
                if (!telemetryInterface.Open(Properties.Settings.Default.ComPort))
                {
                    telemetryInterface.Close();
                    Thread.Sleep(500); // might be too soon to try re-opening with the BLE interface, it needs to shut down the serial port gracefully first.
                    telemetryInterface = new BleTelemetryInterface(this);
                    if (!telemetryInterface.Open(Properties.Settings.Default.ComPort))
                    {
                        return false;
                    }

                    // Only the fallback interface is told the stored channel at open time.
                    telemetryInterface.SetChannel(Properties.Settings.Default.Channel);
                }

                // Handlers are attached to the new instance; the closed one is not unhooked.
                HookInterfaceEvents();

                // suppressMessages lets startup avoid rights pop-ups.
                bool rights = UserRights.LoadRights(telemetryInterface.GetSerialNumber(), suppressMessages);
                ApplyRights();
                // Entering a key needs a serial number to check against, so the button is enabled
                // only after a successful open.
                OptionsEnterKeyButton.IsEnabled = true;
                return rights;
            }
            catch (IOException)
            {
                // An IOException reports that the dongle was not found or the port setting is
                // wrong.
                MessageBox.Show("Couldn't connect to XStick - please make sure the device is connected and the com port has been set correctly.", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;

            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException usually means another program holds the port.
                MessageBox.Show("Couldn't access Com port " + Properties.Settings.Default.ComPort + ", is it currently in use?", "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            catch (Exception err)
            {
                MessageBox.Show("An error occurred accessing Com port " + Properties.Settings.Default.ComPort + "!\r\n" + err.Message, "Failed to connect", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
        }

		/// <summary>
		/// Connects every interface event to its handler on this window; must be called once for
		/// each newly created interface.
		/// </summary>
		private void HookInterfaceEvents()
		{
			telemetryInterface.HelloFromDevice += new EventHandler<ReportInReceivedEventArgs>(telemetryInterface_HelloFromDevice);
			telemetryInterface.DataReceived += new EventHandler<DetailedDataReceivedEventArgs>(telemetryInterface_DataReceived);
			telemetryInterface.SelfTestResultReceived += new EventHandler<SelfTestResultReceivedEventArgs>(telemetryInterface_SelfTestResultReceived);
			telemetryInterface.CalibrationInfoReceived += new EventHandler<CalibrationInfoReceivedEventArgs>(telemetryInterface_CalibrationInfoReceived);
			telemetryInterface.NumericConfigValueReceived += new EventHandler<NumericConfigValueReceivedEventArgs>(telemetryInterface_NumericConfigValueReceived);
			telemetryInterface.FirmwareUpdateComplete += new EventHandler<FirmwareUpdateCompleteEventArgs>(telemetryInterface_FirmwareUpdateComplete);
			telemetryInterface.FirmwareUpdateProgressAnnounced += new EventHandler<FirmwareUpdateProgressAnnouncedEventArgs>(telemetryInterface_FirmwareUpdateProgressAnnounced);
			telemetryInterface.SignalStrengthReceived += new EventHandler<SignalStrengthReceivedEventArgs>(telemetryInterface_SignalStrengthReceived);
			telemetryInterface.WaduAddressAndLimitsReceived += new EventHandler<WaduAddressAndLimitsReceivedEventArgs>(telemetryInterface_WaduAddressAndLimitsReceived);
			telemetryInterface.AnalogueOutputSettingsReceived += new EventHandler<AnalogueOutputSettingsReceivedEventArgs>(telemetryInterface_AnalogueOutputSettingsReceived);
			telemetryInterface.StreamingSettingsReceived += new EventHandler<StreamingSettingsReceivedEventArgs>(telemetryInterface_StreamingSettingsReceived);
		}

		/// <summary>
		/// Each device-specific handler follows the same pattern: queue the work on the dispatcher
		/// so Cells and the tiles are touched only on the UI thread, find the tile whose Address
		/// equals the sender, and ignore messages from senders with no tile.
		/// </summary>
		void telemetryInterface_AnalogueOutputSettingsReceived(object sender, AnalogueOutputSettingsReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					cell.AnalogueOutputSettingsReceived(e);
				}
			}));
		}

		void telemetryInterface_StreamingSettingsReceived(object sender, StreamingSettingsReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					cell.StreamingSettingsReceived(e);
				}
			}));
		}

		void telemetryInterface_WaduAddressAndLimitsReceived(object sender, WaduAddressAndLimitsReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					cell.WaduAddressAndLimitsReceived(e);
				}
			}));
		}

		void telemetryInterface_SignalStrengthReceived(object sender, SignalStrengthReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					// Signal strength is set directly on the tile; no other field changes.
					cell.SignalStrength = e.SignalStrength;
				}
			}));
		}

		/// <summary>
		/// Progress is only shown here; the update itself runs on the firmware worker.
		/// </summary>
		void telemetryInterface_FirmwareUpdateProgressAnnounced(object sender, FirmwareUpdateProgressAnnouncedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The caption shows the message with the percentage appended, such as "Writing
				// (42%)".
				UpdatingFirmwareProgress.Value = e.Percentage;
				UpdatingFirmwareCaption.Text = e.Message + " (" + e.Percentage.ToString() + "%)";
			}));
		}

		/// <summary>
		/// Ends the firmware screen for success or failure: a failed result gets an error box, the
		/// OK button appears, and data requests that StartUpdatingFirmware paused are restarted.
		/// </summary>
		void telemetryInterface_FirmwareUpdateComplete(object sender, FirmwareUpdateCompleteEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (!e.Result)
				{
					ShowMessageBox(string.Format(Properties.Resources.AnErrorOccurredUpdatingTheFirmware0PleaseTryAgainIf, e.Message, Environment.NewLine), Properties.Resources.FirmwareUpdateError, MessageBoxButton.OK, MessageBoxImage.Error);
				}
				UpdatingFirmwareCaption.Text = e.Message;
				UpdatingFirmwareOKButton.Visibility = Visibility.Visible;
				telemetryInterface.StartRequestingData();
			}));
		}

		void telemetryInterface_NumericConfigValueReceived(object sender, NumericConfigValueReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					// The raw type number is cast to ConfigValueTypes; this is how a queried
					// bootloader type reaches the tile that GetBootloaderType polls.
					cell.NumericConfigValueReceived((ConfigValueTypes)e.ConfigValueType, e.Value);
				}
			}));
		}

		void telemetryInterface_CalibrationInfoReceived(object sender, CalibrationInfoReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					cell.CalibrationInfoReceived(e.CalibrationInfo);
				}
			}));
		}

		void telemetryInterface_SelfTestResultReceived(object sender, SelfTestResultReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				if (cell != null)
				{
					cell.SelfTestResultReceived(e.SelfTestResult);
				}
			}));
		}

		/// <summary>
		/// Copies one detailed reading onto its tile and marks the tile as in contact, then logs
		/// the reading centrally.
		/// </summary>
		void telemetryInterface_DataReceived(object sender, DetailedDataReceivedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var cell = (from DeviceDetailsControl c in Cells where (c.Address == e.SenderAddress) select c).FirstOrDefault();
				// A reading equal to 0x00FFFFFF leaves the tile untouched but is still passed to
				// the central log below.
				if (cell != null && e.Reading != 0x00FFFFFF)
				{
					cell.PeakReadingValue = e.PeakValue;
					cell.LastReading = e.Reading;
					cell.LastReadingHigh = e.HighReading;
					cell.LastReadingLow = e.LowReading;
					cell.SignalStrength = e.SignalStrength;
					// The timestamp is taken on arrival in UTC, not from the message.
					cell.LastReadingTime = DateTime.UtcNow;
					cell.BatteryLevel = e.BatteryLevel;
					cell.FirmwareVersion = e.Version;
					cell.PeakReadingDate = e.PeakTime;
					cell.Overloaded = e.Overloaded;
					cell.HazardousArea = e.HazardousArea;
					cell.ThreeBatteries = e.ThreeBatteries;
					cell.Adc1251 = e.Adc1251;
					cell.MaxValue = e.MaxValue;
					cell.Logging = e.Logging;
					cell.ContactLost = false;
					cell.IsTared = e.IsTared;
					cell.TransmitterType = (Device.TransmitterTypes)e.TransmitterType;
					// The channel recorded is the base station's current setting, not a value from
					// the reading.
					cell.DeviceChannel = Properties.Settings.Default.Channel;
					cell.TransmitsInThousandths = e.TransmitsInThousandths;
					cell.SmoothingEnabled = e.SmoothingEnabled;
				}

				// Readings from unknown senders are logged too, with an empty cell name.
				centralisedLogManager.LogDetailedReading(e, cell != null ? cell.CellName : "");
			}));
		}

		/// <summary>
		/// Keeps the latest report per sender for GetCellReportByAddress, then updates the tile
		/// lists on the UI thread.
		/// </summary>
		void telemetryInterface_HelloFromDevice(object sender, ReportInReceivedEventArgs e)
		{
			RecentReports[e.SenderAddress] = e;
			Dispatcher.BeginInvoke(new Action(() =>
			{
				UpdateAddableTiles(e, Properties.Settings.Default.Channel);
			}));
		}

		/// <summary>
		/// Must be called on the UI thread. Pauses data requests, shows the firmware screen and
		/// starts a worker with the address, file and reboot flag packed in a Tuple.
		/// </summary>
		public void StartUpdatingFirmware(string deviceName, ulong address, string filename, bool needsRebootingToBootloader)
		{
			telemetryInterface.StopRequestingData();
			UpdatingFirmwareScreen.Visibility = Visibility.Visible;
			UpdatingFirmwareProgress.Value = 0;
			UpdatingFirmwareTitle.Text = Properties.Resources.UpdatingFirmwareForDevice + deviceName;
			UpdatingFirmwareCaption.Text = Properties.Resources.Initialising;
			UpdatingFirmwareOKButton.Visibility = Visibility.Collapsed;

			BackgroundWorker firmwareUpdateWorker = new BackgroundWorker();
			firmwareUpdateWorker.DoWork += new DoWorkEventHandler(firmwareUpdateWorker_DoWork);
			// An exception thrown by the update ends it like a failed update.
			firmwareUpdateWorker.RunWorkerCompleted += (s, args) =>
			{
				// A worker exception ends the screen the same way as a failed update, which also
				// restarts data requests.
				if (args.Error != null) telemetryInterface_FirmwareUpdateComplete(this, new FirmwareUpdateCompleteEventArgs { Result = false, Message = args.Error.Message });
			};
			firmwareUpdateWorker.RunWorkerAsync(new Tuple<ulong, string, bool>(address, filename, needsRebootingToBootloader));
		}

		/// <summary>
		/// Safe to call from the worker thread: the message and the OK button are queued on the
		/// dispatcher. Data requests are not restarted here.
		/// </summary>
		private void UpdatingFirmwareFail(string message)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				ShowMessageBox(message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				UpdatingFirmwareOKButton.Visibility = Visibility.Visible;
			}));
		}

		/// <summary>
		/// Asks the device for its bootloader type up to five times until the tile's BootloaderType
		/// is no longer Unchecked. Returns Unknown if a query was sent but no type arrived, and
		/// Unchecked if no query could be sent at all, which the caller treats as no contact.
		/// </summary>
		private Device.BootloaderType GetBootloaderType(ulong Address, uint originalSenderAddress)
		{
			var cell = (from DeviceDetailsControl c in Cells where (c.Address == Address) select c).FirstOrDefault();
			if (cell == null)
			{
				throw new ArgumentException("Address does not match any device: " + Address.ToString());
			}
			bool gotResponse = false;
			// The loop also stops early if the type is already known from an earlier query.
			for (int i = 0; i < 5 && cell.BootloaderType == Device.BootloaderType.Unchecked; i++)
			{
				var queried = telemetryInterface.AskForConfigValue(Address, (ushort)ConfigValueTypes.ConfigValue_BootloaderType, true, originalSenderAddress);
				if (queried)
				{
					gotResponse = true;
					// Sleeps 200 ms to let the reply arrive and be applied to the tile by
					// telemetryInterface_NumericConfigValueReceived.
					Thread.Sleep(200);
					if (cell.BootloaderType != Device.BootloaderType.Unchecked)
					{
						break;
					}
				}
			}

			if (cell.BootloaderType == Device.BootloaderType.Unchecked && gotResponse)
			{
				return Device.BootloaderType.Unknown;
			}

			return cell.BootloaderType;
		}

		/// <summary>
		/// Runs on the worker thread. After a 2 s pause it picks a path: devices that need a reboot
		/// are first asked for their bootloader type, an SD hex reader gets a compressed file to
		/// apply itself, and every other accepted type gets a direct update.
		/// </summary>
		void firmwareUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			Tuple<ulong, string, bool> args = e.Argument as Tuple<ulong, string, bool>;
			ulong address = args.Item1;
			string filename = args.Item2;
			bool needsRebootingToBootloader = args.Item3;

			bool hexReaderUpdate = false;
			Thread.Sleep(2000);

			if (needsRebootingToBootloader)
			{
				Device.BootloaderType bootloaderType;
				try
				{
					// The original sender address is passed as 0 here.
					bootloaderType = GetBootloaderType(address, 0);
				}
				catch (NotImplementedException)
				{
					// An interface that cannot query the bootloader type is treated as Unknown and
					// gets a direct update.
					bootloaderType = Device.BootloaderType.Unknown;
				}

				switch (bootloaderType)
				{
					case Device.BootloaderType.Unchecked:
						{
							// no response
							UpdatingFirmwareFail(
								Properties.Resources.CouldnTCommunicateWithDeviceToInstallFirmware
								);
							return;
						}
					case Device.BootloaderType.SDHexReader:
						hexReaderUpdate = true;
						break;
					case Device.BootloaderType.XBeeDirect:
					case Device.BootloaderType.BluetoothDirect:
					// An Unknown bootloader is handled like XBeeDirect and BluetoothDirect, with a
					// direct update after the reboot request.
					case Device.BootloaderType.Unknown:
						hexReaderUpdate = false;
						break;
					case Device.BootloaderType.Missing:
						UpdatingFirmwareFail("The device does not have a bootloader installed. Remote update not possible.");
						return;

					default:
						UpdatingFirmwareFail("Was not able to ascertain bootloader version on device.");
						return;
				}
			}

			// Without a reboot request hexReaderUpdate stays false, so the direct path is taken
			// with no prepare step.
			if (hexReaderUpdate)
			{
				// SD card hex reader, transfer the file and get it to do the update
				System.Diagnostics.Debug.WriteLine("Transferring file for firmware update: " + filename);

				// compress the file, then send it to the transmitter
				string tempFile = Path.GetTempFileName();
				// GetTempFileName already creates the file; opening and closing it again just
				// leaves it empty for the compressor.
				File.Create(tempFile).Close();
				// CompressHexFile returns false for a file it cannot read as a valid firmware
				// file.
				if (FirmwareFileManager.CompressHexFile(filename, tempFile))
				{
					try
					{
						// If this throws anything but NotImplementedException, the temp file is
						// not deleted and the error reaches the worker's completed handler.
						telemetryInterface.UpdateFirmwareBuffered(address, tempFile);
					}
					catch (NotImplementedException)
					{
						UpdatingFirmwareFail("SD buffered bootloading not available with this communications interface.");
					}
				}
				else
				{
					UpdatingFirmwareFail("The selected firmware file is invalid or corrupted.");
				}

				// The compressed copy is deleted once it has been sent or rejected.
				File.Delete(tempFile);
			}
			else
			{
				// just do a straight firmware update
				if (needsRebootingToBootloader)
				{
					// Asks the device to reboot into its bootloader; a false result means no
					// contact, and the update is abandoned.
					if (!telemetryInterface.PrepareForFirmwareUpdate(address, true, 0))
					{
						UpdatingFirmwareFail(
							Properties.Resources.CouldnTCommunicateWithDeviceToInstallFirmware
						);
						return;
					}
					// Waits 10 s for the device to restart into the bootloader before sending the
					// image.
					Thread.Sleep(10000);
				}

				telemetryInterface.UpdateFirmware(address, filename);
			}
		}

		private void UpdatingFirmwareOKButton_Click(object sender, RoutedEventArgs e)
		{
			UpdatingFirmwareScreen.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Removes the tile from both lists. A tile that is still live, in contact and not
		/// handheld, in the bootloader or powered down, goes back to the addable list with its last
		/// report and channel.
		/// </summary>
		internal void RemoveCell(DeviceDetailsControl deviceDetailsControl)
		{
			CellList.Children.Remove(deviceDetailsControl);
			Cells.Remove(deviceDetailsControl);
			if (!deviceDetailsControl.ContactLost && !deviceDetailsControl.IsHandheld && !deviceDetailsControl.InBootloader && !deviceDetailsControl.PoweredDownCell)
				UpdateAddableTiles(deviceDetailsControl.ReportInData, deviceDetailsControl.DeviceChannel);

			// On interfaces that keep per-device connections, the connection is dropped only if it
			// is still open.
			if (telemetryInterface.RequiresConnectionsForData() && telemetryInterface.AddressIsConnected(deviceDetailsControl.Address))
				telemetryInterface.RemoveConnectedAddress(deviceDetailsControl.Address);
		}

		internal bool SyncCellToNetwork(DeviceDetailsControl deviceDetailsControl)
		{
			// Sends this base station's network name to the device and returns whether it was
			// sent.
			return telemetryInterface.SendSetNetworkName(deviceDetailsControl.Address, Properties.Settings.Default.NetworkName, true, deviceDetailsControl.OriginalSenderAddress);
		}

		internal void ResetCellPeak(DeviceDetailsControl deviceDetailsControl)
		{
			// Whether the overload flag may be reset as well comes from the user's rights.
			telemetryInterface.SendResetPeak(deviceDetailsControl.Address, UserRights.CanResetOverloadRights, true, deviceDetailsControl.OriginalSenderAddress);
		}

		/// <summary>
		/// Can be called from any thread; the update is queued on the dispatcher. A progress of -1
		/// means indeterminate with an empty percentage, and 42.37 shows as "42.4%" with the bar at
		/// 42.
		/// </summary>
		public void SetFileDownloadProgress(double progress, string message = "")
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				DownloadingProgress.IsIndeterminate = (progress == -1);
				DownloadingProgress.Maximum = 100;
				DownloadingProgress.Value = (uint)progress;
				DownloadingFilesProgressText.Text = (progress == -1) ? "" : progress.ToString("0.0") + "%";
				if (message != "")
				{
					DownloadingFilesCaption.Text = message;
				}
			}));
		}

		/// <summary>
		/// With show true it opens the download screen and pauses data requests; files null shows
		/// only progress, otherwise a file list. With show false it hides the screen and resumes
		/// data requests.
		/// </summary>
		public void ShowFileDownloadDialog(bool show, IEnumerable<string> files, iDeviceView device)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				downloadingDevice = (DeviceDetailsControl)device;
				if (show)
				{
					DownloadFilesScreen.Visibility = Visibility.Visible;
					SetFileDownloadProgress(-1);
					if (files == null)
					{
						DownLoadFileListGrid.Visibility = Visibility.Collapsed;
						telemetryInterface.StopRequestingData();
					}
					else
					{
						DownLoadFileListGrid.Visibility = Visibility.Visible;
						try
						{
							if (UserRights.CanViewAllFiles)
							{
								DisplayedFiles = files;
							}
							else
							{
								// Without the view-all right only .csv and .log files, or files
								// whose extension is all digits, are listed; "data.001" is kept
								// and "notes.txt" is dropped.
								DisplayedFiles = files.Where(f => f.ToLower().EndsWith(".csv") || f.ToLower().EndsWith(".log") || (Path.GetExtension(f).Length > 1 && int.TryParse(Path.GetExtension(f).Substring(1), out var i)));
							}

							// An ArgumentOutOfRangeException while building the list leaves it as
							// it was, and data requests are still paused below.
							UpdateDisplayedFilesList(downloadingDevice);
						}
						catch (ArgumentOutOfRangeException) { }

						telemetryInterface.StopRequestingData();
					}
				}
				else
				{
					DownloadFilesScreen.Visibility = Visibility.Collapsed;
					telemetryInterface.StartRequestingData();
				}
			}));
		}

		private void UpdateDisplayedFilesList(DeviceDetailsControl device)
		{
			// Newest files come first, by each FileDetailsControl's SortDate.
			DownloadFileList.ItemsSource = (from f in DisplayedFiles select new FileDetailsControl { FileName = f, DeviceControl = device }).OrderByDescending(f => f.SortDate);
		}

		private void DownloadFileCancelButton_Click(object sender, RoutedEventArgs e)
		{
			ShowFileDownloadDialog(false, null, null);
		}

		private void FakeCellsButton_Click(object sender, RoutedEventArgs e)
		{
			FakeStuff();
		}

		private void DownloadingCancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (downloadingDevice != null)
			{
				// Asks the device to stop the transfer, then hides the screen, which also resumes
				// data requests.
				telemetryInterface.CancelDownload(downloadingDevice.Address, 0);
				ShowFileDownloadDialog(false, null, null);
			}
		}

		internal bool DeleteTransmitterFile(ulong Address, string FileName, uint originalSenderAddress)
		{
			// A false result means the device did not confirm the deletion; the user is told and
			// the file stays in the list.
			if (!telemetryInterface.DeleteFile(FileName, Address, true, originalSenderAddress))
			{
				ShowMessageBox(Properties.Resources.FailedToDeleteFile, Properties.Resources.NoConfirmationOfFileDeletion, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			return true;
		}

		internal void RemoveEntryFromFileDialog(string FileName, DeviceDetailsControl device)
		{
			// Filters the name out of the list the user sees and rebuilds it.
			DisplayedFiles = DisplayedFiles.Where(d => d != FileName);
			UpdateDisplayedFilesList(device);
		}

		private void ScanAllButton_Click(object sender, RoutedEventArgs e)
		{
			telemetryInterface.StartScanning(12, Properties.Settings.Default.NetworkName);
		}

		private void RemoveUnconnectedDevicesButton_Click(object sender, RoutedEventArgs e)
		{
			// Removes every tile that is out of contact, handheld, in the bootloader, powered down
			// or not on this network, one per pass from a background worker so the UI stays
			// responsive.
			BackgroundWorker BGW = new BackgroundWorker();
			BGW.DoWork += delegate (object o1, DoWorkEventArgs e1)
							{
								// The worker checks Cells on the UI thread and queues one removal
								// per pass, 25 ms apart. It loops until no contact-lost, handheld,
								// bootloader, powered-down or off-network tile remains.
								while ((bool)Dispatcher.Invoke(new Func<bool>(() => Cells.Any(c => (c.ContactLost || c.IsHandheld || c.InBootloader || c.PoweredDownCell || (!c.OnThisNetwork))))))
								{
									Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // The tile is looked up again when the removal runs, so it
                                    // removes whatever matches at that moment.
                                    var device = (from DeviceDetailsControl c in Cells where (c.ContactLost || c.IsHandheld || c.InBootloader || c.PoweredDownCell || (!c.OnThisNetwork)) select c).FirstOrDefault();
                                    if (device != null) device.RemoveCell();
                                }));
									Thread.Sleep(25);
								}
							};
			BGW.RunWorkerAsync();
		}

		private void OptionsEnterKeyButton_Click(object sender, RoutedEventArgs e)
		{
			ShowActivationDialog();
		}

		/// <summary>
		/// Needs a dongle serial number; without one the user is sent to options instead. Otherwise
		/// the dialog opens on the online option, with wording that depends on whether rights
		/// already load.
		/// </summary>
		private void ShowActivationDialog()
		{
			if (this.TelemetryInterface.GetSerialNumber() == "" || this.TelemetryInterface.GetSerialNumber() == null)
			{
				// Not plugged in
				ShowOptionsDialog();
				ShowMessageBox("Base station dongle not detected - please ensure that your dongle is inserted and that you have selected the correct COM port.", "SmartLoad");
			}
			else
			{
				ActivationDialog.Visibility = Visibility.Visible;
				OnlineActivationDetailsPanel.Visibility = Visibility.Visible;
				ActivateBasestationOnlineRadioButton.IsChecked = true;
				if (UserRights.LoadRights(this.TelemetryInterface.GetSerialNumber()))
				{
					ActivateBaseStationInstructionLine.Text = "This base station has already been activated, to activate an upgrade or new subscription please select an option:";
				}
				else
				{
					ActivateBaseStationInstructionLine.Text = "You need to activate your base station to continue. Please select from one of the following options:";
				}
			}
		}

		/// <summary>
		/// Toggles the stability test. Starting asks for a duration, a confirmation and a report
		/// file, writes the CSV header and starts a one-second timer; stopping after confirmation
		/// halts the timer, keeps the raw report and writes no final report.
		/// </summary>
		private void BeginStabilityTestButton_Click(object sender, RoutedEventArgs e)
		{
			if (StabilityTestInProgress)
			{
				if (ShowMessageBox(Properties.Resources.ThisWillCancelTheStabilityTestBeforeItSCompleteAreYou, Properties.Resources.Really, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
				{
					StabilityTestTimer.Stop();
					StabilityTestInProgress = false;
					BeginStabilityTestButton.Content = "Begin Stability Test";
				}
			}
			else
			{
				TimeSpan duration;
				// Accepts TimeSpan text such as "3.00:00" for three days or "6:00" for six hours.
				if (!TimeSpan.TryParse(StabilityTestDurationTextBox.Text, out duration))
				{
					ShowMessageBox(Properties.Resources.PleaseEnterADurationSuchAs30003DaysOr6006Hours, "SmartLoad");
				}
				else
				{
					// Handheld devices and devices in the bootloader are left out of the test.
					StabilityTestTransmitters = Cells.Where(d => !d.IsHandheld && !d.InBootloader).ToList();

					if (ShowMessageBox(Properties.Resources.BeginStabilityTestingFor + StabilityTestTransmitters.Count.ToString() + Properties.Resources.Transmitters,
													Properties.Resources.Really, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						var savefile = new Microsoft.Win32.SaveFileDialog
						{
							FileName = "StabilityTest.csv",
							Filter = Properties.Resources.CommaSeparatedValuesCsvCsv,
							DefaultExt = ".csv",
							Title = Properties.Resources.SaveReportFile,
							CheckPathExists = true
						};
						if (savefile.ShowDialog() == true)
						{
							StabilityTestReportFilename = savefile.FileName;
							using (var sw = new StreamWriter(StabilityTestReportFilename, false))
							{
								// The raw file is overwritten, so choosing an existing file
								// discards its old contents.
								sw.WriteLine("Base station Stability Test Raw Data - test started " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
								sw.WriteLine("");
								sw.Write("Date/Time");
								foreach (var t in StabilityTestTransmitters)
								{
									// Columns are named by address in eight hex digits: address
									// 0x1A2B gives "Reading 00001A2B", and the battery columns
									// follow in the same order.
									sw.Write(", Reading " + t.Address.ToString("X8"));
									// Stats are cleared at the start so results cover only this
									// test.
									t.ClearStabilityCheckStats();
								}
								foreach (var t in StabilityTestTransmitters)
								{
									sw.Write(", Battery " + t.Address.ToString("X8"));
								}
								sw.WriteLine();
							}
							// The timer is enabled as it is created; its first tick comes one
							// second later, after the Tick handler below is attached.
							StabilityTestTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1), IsEnabled = true }; // one reading a second
							StabilityTestTimer.Tick += StabilityTestTimer_Tick;

							StabilityTestInProgress = true;

							// The end time uses local time, matching the comparison in the tick
							// handler.
							StabilityTestEndTime = DateTime.Now + duration;
						}
					}
				}
			}
		}

		/// <summary>
		/// Before the end time each tick appends one row of readings and battery levels and updates
		/// each transmitter's stability stats; at the end time it stops the timer, writes the final
		/// report and reports how many transmitters failed.
		/// </summary>
		private void StabilityTestTimer_Tick(object sender, EventArgs e)
		{
			if (DateTime.Now > StabilityTestEndTime)
			{
				BeginStabilityTestButton.Content = "Begin Stability Test";
				StabilityTestInProgress = false;

				StabilityTestTimer.Stop(); // kill the timer

				int failCount = 0;
				// "StabilityTest.csv" becomes "StabilityTest.final.csv" in the same folder.
				string finalFilename = Path.ChangeExtension(StabilityTestReportFilename, ".final.csv");
				using (var sw = new StreamWriter(finalFilename, false))
				{
					sw.WriteLine("Base station Stability Test Final Report - test completed " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
					sw.WriteLine("");
					sw.WriteLine("Name, Address, Deviation (Kg), Deviation (%), Battery Deviation (%), Result");
					foreach (var t in StabilityTestTransmitters)
					{
						string results;
						// Each transmitter supplies its own result line and pass flag; its stats
						// are then cleared.
						var pass = t.StabilityCheckResults(out results);
						if (!pass) failCount++;
						sw.WriteLine(results);
						t.ClearStabilityCheckStats();
					}
				}

				if (failCount == 0) ShowMessageBox("Stability test complete, all transmitters passed.", "SmartLoad");
				else ShowMessageBox("Stability test complete, " + failCount.ToString() + " / " + StabilityTestTransmitters.Count.ToString() + " transmitters failed testing!", "SmartLoad");

			}
			else
			{
				// The remaining time is shown as days.hours:minutes:seconds, so one day, 2 h, 3
				// min and 4 s shows as "01.02:03:04".
				BeginStabilityTestButton.Content = "Stability test in progress (" + (StabilityTestEndTime - DateTime.Now).ToString("dd\\.hh\\:mm\\:ss") + " remaining)";

				using (var sw = new StreamWriter(StabilityTestReportFilename, true))
				{
					// The short time has no seconds, so the rows written within the same minute
					// share a timestamp.
					sw.Write(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
					foreach (var t in StabilityTestTransmitters)
					{
						sw.Write(", " + t.LastReading.ToString());
					}
					foreach (var t in StabilityTestTransmitters)
					{
						sw.Write(", " + t.BatteryLevel.ToString());
					}
					foreach (var t in StabilityTestTransmitters)
					{
						// Stats are updated after the row is written, using the same readings that
						// went into the file.
						t.StabilityCheck();
					}
					sw.WriteLine();
				}
			}
		}

		public static string GetHintText(DependencyObject obj)
		{
			return (string)obj.GetValue(HintTextProperty);
		}

		public static void SetHintText(DependencyObject obj, string value)
		{
			obj.SetValue(HintTextProperty, value);
		}

		/// <summary>
		/// Removing each handler before adding it keeps one subscription per control, however many
		/// times its hint text changes.
		/// </summary>
		public static void HintTextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			Control control = d as Control;
			if(control != null) {
				control.MouseEnter -= hintControl_MouseEnter;
				control.MouseEnter += hintControl_MouseEnter;
				control.MouseLeave -= hintControl_MouseLeave;
				control.MouseLeave += hintControl_MouseLeave;
			}
		}

		private static void hintControl_MouseEnter(object sender, MouseEventArgs e)
		{
			// Shows the hovered control's own hint.
			SetHintText(GetHintText((DependencyObject)sender));
		}

		private static void hintControl_MouseLeave(object sender, MouseEventArgs e)
		{
			// Leaving a control brings back the welcome text.
			SetHintText(null);
		}

		private static Control LastHintControl;

		private static void HintControl_MouseMove(object sender, MouseEventArgs e)
		{
			var control = sender as Control;
			if (control != LastHintControl && Instance != null)
			{
				LastHintControl = control;
				var hintText = GetHintText(control);
			}
		}

		/// <summary>
		/// Clears the recent reports, starts a scan on the "Default" network and checks once a
		/// second for a report from the address. Returns true and stops scanning as soon as it is
		/// found; with the default of 12 this means at most 12 checks, about 12 s.
		/// </summary>
		private bool GetCellReportByAddress(ulong address, int timeoutInSeconds = 12)
		{
			RecentReports.Clear();
			telemetryInterface.StartScanning(timeoutInSeconds, "Default");
			for (int i = 0; i < timeoutInSeconds; i++)
			{
				if (RecentReports.ContainsKey(address))
				{
					telemetryInterface.StopScanning();
					return true;
				}
				Thread.Sleep(1000);
			}
			return false;
		}

		/// <summary>
		/// Walks the addable list from the end and skips children that are not AddableTile; returns
		/// null if no tile has the address.
		/// </summary>
		private AddableTile FindAddableCellByAddress(ulong address)
		{
			for (int i = AddableCellList.Children.Count - 1; i >= 0; i--)
			{
				var cell = AddableCellList.Children[i] as AddableTile;
				if (cell != null && cell.Data.SenderAddress == address)
				{
					return cell;
				}
			}
			return null;
		}

		/// <summary>
		/// Only with basic rights: an address already in the addable list or in Cells refreshes
		/// that tile from the report, and an unseen address gets a new addable tile that fades in.
		/// </summary>
		private void UpdateAddableTiles(ReportInReceivedEventArgs data, int? channel)
		{
			if (UserRights.HasBasicRights)
			{
				var existingcell = FindAddableCellByAddress(data.SenderAddress);
				if (existingcell == null)
				{
					var existingdevicecell = (from DeviceDetailsControl d in Cells where (d.Address == data.SenderAddress) select d).FirstOrDefault();
					if (existingdevicecell == null)
					{
						var newCell = new AddableTile
						{
							Data = data,
							HorizontalAlignment = HorizontalAlignment.Stretch
						};
						// A null channel leaves the new tile's default channel in place.
						if(channel.HasValue) newCell.DeviceChannel = channel.Value;
						newCell.FadeIn();
						AddableCellList.Children.Add(newCell);
					}
					else
					{
						existingdevicecell.ReadReportInData(data);
					}
				}
				else
				{
					existingcell.ReadReportInData(data);
				}
			}
		}

		public void RemoveAddableTile(AddableTile tile)
		{
			// The tile removes itself once its fade-out ends.
			tile.FadeOutAndRemove();
		}

		/// <summary>
		/// The drag payload is the device address as a ulong; drops carrying anything else are
		/// ignored.
		/// </summary>
		private void TileHolderBorder_Drop(object sender, DragEventArgs e)
		{
			var data = e.Data.GetData(typeof(ulong));
			if (data != null)
			{
				var deviceSerial = (ulong)data;
				var addableCell = FindAddableCellByAddress(deviceSerial);
				if (addableCell != null)
				{
					AddCell(addableCell);
				}
			}
		}

		/// <summary>
		/// Turns an addable tile into a device tile unless that address is already shown. A
		/// DeviceLimit of 0 means no limit; otherwise the count of tiles already in CellList must
		/// be below it, so a limit of 3 refuses the fourth tile.
		/// </summary>
		internal void AddCell(AddableTile addableTile)
		{
			if (!Cells.Any(c => (c.Address == addableTile.Data.SenderAddress)))
			{
				if (UserRights.DeviceLimit == 0 || CellList.Children.Count < UserRights.DeviceLimit)
				{
					var newDeviceControl = new DeviceDetailsControl(this, addableTile.Data);
					newDeviceControl.DeviceChannel = addableTile.DeviceChannel;
					CellList.Children.Add(newDeviceControl);
					Cells.Add(newDeviceControl);

					// The interface is told to keep a connection to the new device, and the
					// addable tile fades out.
					telemetryInterface.AddConnectedAddress(addableTile.Data.SenderAddress);
					RemoveAddableTile(addableTile);
				}
				else
				{
					// The second format argument adds a plural "s" for any limit other than 1.
					ShowMessageBox(String.Format(Properties.Resources.TheLicenseForThisBaseStationOnlyAllowsYouToDisplay0, UserRights.DeviceLimit, (UserRights.DeviceLimit == 1 ? "" : "s")), "SmartLoad");
				}
			}
		}

		private void HideDeviceListButton_Click(object sender, RoutedEventArgs e)
		{
			// The column toggles between hidden and 220 wide; any width under 15 counts as hidden.
			if (AddDeviceColumn.Width.Value < 15)
				AddDeviceColumn.Width = new GridLength(220);
			else
				AddDeviceColumn.Width = new GridLength(0);
		}

		public void ShowMk2CalibrationDialog(DeviceDetailsControl deviceDetails)
		{
			CalibrationDialog.DeviceDetails = deviceDetails;
			CalibrationDialog.BaseStation = this;
			// The screen opens only if the calibration could be read from the device.
			if (CalibrationDialog.GetCalibration())
				CalibrateMk2Screen.Visibility = Visibility.Visible;
		}

		private void CalibrateCellCancelButton_Click(object sender, RoutedEventArgs e)
		{
			CalibrateMk2Screen.Visibility = Visibility.Collapsed;
		}

		private void CalibrateCellOkButton_Click(object sender, RoutedEventArgs e)
		{
			// The screen closes only after the calibration has been sent; on failure it stays open
			// so the user can retry.
			if (CalibrationDialog.SendCalibration())
			{
				CalibrateMk2Screen.Visibility = Visibility.Collapsed;
				ShowMessageBox("Calibration successful!", "SmartLoad");
			}
			else
			{
				ShowMessageBox("Failed to send calibration. Please check connection and try again.", "SmartLoad");
			}
		}

		private void ActivationDialogOKButton_Click(object sender, RoutedEventArgs e)
		{
			// Online activation and trial requests both need a name, company and email; the
			// telephone number is optional.
			if (ActivateBasestationOnlineRadioButton.IsChecked == true || ActivateBasestationRequestTrialKeyRadioButton.IsChecked == true)
			{
				try
				{
					if (ActivationNameTextbox.Text == "")
					{
						ShowMessageBox("Please enter your name", "SmartLoad");
						return;
					}
					if (ActivationCompanyNameTextbox.Text == "")
					{
						ShowMessageBox("Please enter your company name", "SmartLoad");
						return;
					}
					if (ActivationEmailTextbox.Text == "")
					{
						ShowMessageBox("Please enter your email address", "SmartLoad");
						return;
					}
					AttemptOnlineActivation(TelemetryInterface.GetSerialNumber(),
							ActivationNameTextbox.Text,
							ActivationCompanyNameTextbox.Text,
							ActivationEmailTextbox.Text,
							ActivationTelephoneTextbox.Text,
							ActivateBasestationRequestTrialKeyRadioButton.IsChecked == true);
					// Reached only if AttemptOnlineActivation did not throw; after any error the
					// dialog stays open with the message shown.
					ActivationDialog.Visibility = Visibility.Collapsed;
				}
				catch (Exception err)
				{
					ShowMessageBox("An error occurred during online activation:\n\n" + err.Message, "SmartLoad");
				}
			}
			else if (ActivateBasestationOfflineActivationRadioButton.IsChecked == true)
			{
				ShowMessageBox("Please contact your supplier and quote your device ID '" + TelemetryInterface.GetSerialNumber() + "'.", "SmartLoad");
			}
			else if (ActivateBasestationEnterActivationKeyRadioButton.IsChecked == true)
			{
				ShowEnterKeyDialog();
				ActivationDialog.Visibility = Visibility.Collapsed;
			}
		}

		private void ActivationDialogCancelButton_Click(object sender, RoutedEventArgs e)
		{
			ActivationDialog.Visibility = Visibility.Collapsed;
		}

		private void ActivateBasestationOnlineRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			OfflineActivationDetailsTextbox.Visibility = Visibility.Collapsed;
			OnlineActivationDetailsPanel.Visibility = Visibility.Visible;
			EnterDetailsInstructionTextBlock.Text = "Please enter your details carefully to activate your base station.";
		}

		private void ActivateBasestationOfflineActivationRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			OfflineActivationDetailsTextbox.Visibility = Visibility.Visible;
			OnlineActivationDetailsPanel.Visibility = Visibility.Collapsed;
			// The serial number is built into the text each time this option is chosen.
			OfflineActivationDetailsTextbox.Text = "Please contact your supplier and quote your device ID '" + TelemetryInterface.GetSerialNumber() + "'.";
		}

		private void ActivateBasestationRequestTrialKeyRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			OfflineActivationDetailsTextbox.Visibility = Visibility.Collapsed;
			OnlineActivationDetailsPanel.Visibility = Visibility.Visible;
			EnterDetailsInstructionTextBlock.Text = "Please enter your details carefully to request a 30 day trial license for the \"Logging\" version of Base station.";
		}

		private void ActivateBasestationEnterActivationKeyRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			OfflineActivationDetailsTextbox.Visibility = Visibility.Visible;
			OnlineActivationDetailsPanel.Visibility = Visibility.Collapsed;
			OfflineActivationDetailsTextbox.Text = "Click OK to load your activation key file.";
		}

		private void LoadKeyFileButton_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog();

			// Set filter for file extension and default file extension 
			openFileDlg.CheckFileExists = true;
			openFileDlg.DefaultExt = ".key";
			openFileDlg.Filter = "Smartload key files (*.txt)|*.txt";
			openFileDlg.Title = "Please select your key file...";

			Nullable<bool> result = openFileDlg.ShowDialog();
			if (result == true)
			{
				using (StreamReader reader = new StreamReader(openFileDlg.FileName))
				{
					// Setting the text fires TextChanged, which validates the key at once.
					EnterKeyTextbox.Text = reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Can be called from any thread: with an application running, the box is shown
		/// synchronously on its dispatcher and owned by the main window when there is one. The
		/// result stays Cancel only if the box is never shown.
		/// </summary>
		public static MessageBoxResult ShowMessageBox(string message, string caption = "SmartLoad", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
		{
			MessageBoxResult result = MessageBoxResult.Cancel;
			if (Application.Current == null)
			{
				result = MessageBox.Show(message, caption, button, icon, defaultResult);
			}
			else
			{
				Application.Current.Dispatcher.Invoke(
					DispatcherPriority.Normal,
					(Action)delegate ()
					{
						if (Application.Current.MainWindow == null)
							result = MessageBox.Show(message, caption, button, icon, defaultResult);
						else
							result = MessageBox.Show(Application.Current.MainWindow, message, caption, button, icon, defaultResult);
					});
			}
			return result;
		}

		/// <summary>
		/// Starts the energy scan on a worker, then clears old graph rows and shows the progress
		/// panel with Close disabled. The clearing still runs before new rows arrive, because the
		/// worker's rows are queued on the dispatcher and cannot run until this handler returns.
		/// </summary>
		private void ChannelEnergyScannerButton_Click(object sender, RoutedEventArgs e)
		{
			BackgroundWorker energyScanWorker = new BackgroundWorker();
			energyScanWorker.DoWork += new DoWorkEventHandler(energyScanWorker_DoWork);
			energyScanWorker.RunWorkerCompleted += (s, args) =>
			{
				if (args.Error != null)
				{
					ShowMessageBox(args.Error.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					EnergyScannerScanProgressStackPanel.Visibility = Visibility.Collapsed;
					// On failure the progress panel is hidden and Close is enabled again so the
					// screen can be dismissed.
					EnergyScannerCancelButton.IsEnabled = true;
				}
			};
			energyScanWorker.RunWorkerAsync();

			// remove any existing graph bars
			for (int i = EnergyScannerGraphHolderPanel.Children.Count - 1; i >= 0; i--)
			{
				if (EnergyScannerGraphHolderPanel.Children[i] is GraphRow) EnergyScannerGraphHolderPanel.Children.RemoveAt(i);
			}
			EnergyScannerGraphHolderPanel.Visibility = Visibility.Collapsed;
			EnergyScannerScanProgressStackPanel.Visibility = Visibility.Visible;
			EnergyScannerScreen.Visibility = Visibility.Visible;
			EnergyScannerCancelButton.IsEnabled = false;
		}

		/// <summary>
		/// Gets one value per channel from the interface, then on the UI thread adds one graph row
		/// per channel starting at channel 12 and marks the quietest as best.
		/// </summary>
		void energyScanWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			int NextChannel = 12;
			int minActivity = int.MaxValue;
			GraphRow minChannel = null;

			var results = telemetryInterface.PerformEnergyScan();
			Dispatcher.BeginInvoke(new Action(() =>
			{
				foreach (int rssi in results)
				{
					// Values are negated for display, so a result of 85 is drawn as -85.
					int rssiDbm = -(rssi);
					var graphRow = new GraphRow
					{
						Channel = NextChannel,
						Signal = rssiDbm,
						Width = 400
					};

					// The lowest displayed value wins, so between -80 and -95 the -95 channel is
					// marked best; on a tie the earlier channel is kept.
					if (rssiDbm < minActivity)
					{
						minActivity = rssiDbm;
						minChannel = graphRow;
					}

					EnergyScannerGraphHolderPanel.Children.Add(graphRow);
					NextChannel++;
					// No more than twelve rows are drawn, for channels 12 to 23, whatever the
					// length of the results.
					if (NextChannel > 23)
					{
						break;
					}
				}

				if (minChannel != null) minChannel.IsBestChannel = true;
				EnergyScannerScanProgressStackPanel.Visibility = Visibility.Collapsed;
				EnergyScannerGraphHolderPanel.Visibility = Visibility.Visible;
				EnergyScannerCancelButton.IsEnabled = true;
			}));
		}

		private void EnergyScannerCancelButton_Click(object sender, RoutedEventArgs e)
		{
			EnergyScannerScreen.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Steps through every channel while scanning: it starts on channel 12, advances one
		/// channel every 10 s and stops after 120 s, restoring the channel in use before the
		/// search.
		/// </summary>
		private void SearchAllChannelsButton_Click(object sender, RoutedEventArgs e)
		{
			OptionsDialog.Visibility = Visibility.Collapsed;
			ChannelSearchOverlay.Visibility = Visibility.Visible;
			// Saved so StopChannelSearch can return to it whether the search ends or is cancelled.
			ChannelSearchInitialChannel = Properties.Settings.Default.Channel;
			ChannelSearchSetChannel(12);
			ChannelSearchTimer = new DispatcherTimer();
			ChannelSearchTimer.Interval = new TimeSpan(0, 0, 1);
			ChannelSearchTimer.Tick += ChannelSearchTimer_Tick;
			ChannelSearchTimer.Start();
			// The scan is started for the full 120 s the timer counts down.
			telemetryInterface.StartScanning(120, Properties.Settings.Default.NetworkName);
			ChannelSearchNumSecondsElapsed = 0;
			UpdateChannelSearchOverlay();

		}

		/// <summary>
		/// Retunes the link and updates the in-memory setting, which the other code reads as the
		/// current channel.
		/// </summary>
		private void ChannelSearchSetChannel(int newChannel)
		{
			telemetryInterface.SetChannel(newChannel);
			Properties.Settings.Default.Channel = newChannel;
		}

		private int ChannelSearchNumSecondsElapsed;

		private void ChannelSearchTimer_Tick(object sender, EventArgs e)
		{
			ChannelSearchNumSecondsElapsed++;
			if (ChannelSearchNumSecondsElapsed >= 120)
			{
				StopChannelSearch();
				ShowMessageBox("Channel Search Complete!", "SmartLoad");
			}
			else
			{
				// Retuning every tenth second gives 12 at 0 s, 13 at 10 s and 23 at 110 s; the
				// search ends at 120 s before going past 23.
				if ((ChannelSearchNumSecondsElapsed % 10) == 0) ChannelSearchSetChannel(Properties.Settings.Default.Channel + 1);
				UpdateChannelSearchOverlay();
			}
		}

		private DispatcherTimer ChannelSearchTimer;
		private int ChannelSearchInitialChannel;

		private void StopChannelSearch()
		{
			ChannelSearchOverlay.Visibility = Visibility.Collapsed;
			if (ChannelSearchTimer != null) ChannelSearchTimer.Stop();
			ChannelSearchTimer = null;
			// The initial channel is restored after the timer stops, so no further tick can
			// retune.
			telemetryInterface.StartScanning(0, Properties.Settings.Default.NetworkName);
			ChannelSearchSetChannel(ChannelSearchInitialChannel);
		}

		private void UpdateChannelSearchOverlay()
		{
			// The channel is shown in hex, so channel 12 reads "C"; the progress bar counts
			// elapsed seconds up to 120.
			ChannelSearchProgressLabel.Content = "Searching Channel " + Properties.Settings.Default.Channel.ToString("X") + ", " + (120-ChannelSearchNumSecondsElapsed).ToString() + " seconds remaining...";
			ChannelSearchProgressBar.Value = ChannelSearchNumSecondsElapsed;
		}

		private void ChannelSearchCancelButton_Click(object sender, RoutedEventArgs e)
		{
			StopChannelSearch();
			ShowMessageBox("Channel Search Cancelled!", "SmartLoad");
		}
		/// <summary>
		/// Saves the calibration in the dialog to a .cal file, starting in the backup folder from
		/// settings.
		/// </summary>
		private void CalibrateCellSaveCalibrationButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.SaveFileDialog
			{
				DefaultExt = ".cal",
				OverwritePrompt = true,
				InitialDirectory = Properties.Settings.Default.CalibrationFileBackupFolder,
				CheckPathExists = true,
				AddExtension = true,
				Filter = "Calibration files(*.cal)|*.cal"
			};

			var dialogResult = dialog.ShowDialog(this);
			if (dialogResult == true)
				CalibrationDialog.SaveCalibrationAs(dialog.FileName);
		}

		/// <summary>
		/// Loads a .cal file into the calibration dialog; nothing is sent to the device until OK is
		/// pressed.
		/// </summary>
		private void CalibrateCellLoadCalibrationButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				AddExtension = true,
				CheckFileExists = true,
				DefaultExt = ".cal",
				InitialDirectory = Properties.Settings.Default.CalibrationFileBackupFolder,
				Filter = "Calibration files(*.cal)|*.cal",
				Multiselect = false
			};

			var dialogResult = dialog.ShowDialog(this);
			if (dialogResult == true)
				CalibrationDialog.LoadCalibration(dialog.FileName);

		}
	}
}
