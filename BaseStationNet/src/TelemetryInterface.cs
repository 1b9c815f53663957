/*
 * Abstract base for a communications link: results arrive as the events declared here, and
 * commands are methods a concrete subclass overrides. A subclass must implement opening and
 * closing, the capability queries, starting and stopping data requests, overload reset and
 * serial-number lookup. Every other command has a body that throws NotImplementedException, so
 * calling one the subclass did not override fails at run time, not at compile time. Subclasses
 * raise the events through the On* methods. The only state kept here is the firmware-update flag,
 * which is mirrored into TelemetryLink.
 */
using System;

using TelemetryNet;
using BgApiDriver;

namespace BaseStationNet
{
	public abstract class TelemetryInterface
	{
		#region Events
		/// <summary>
		/// Each event is paired with an On* raiser. Handlers run synchronously, in subscription
		/// order, on whichever thread the subclass raises the event from.
		/// </summary>
		public event EventHandler<DetailedDataReceivedEventArgs> DataReceived;
		/// <summary>
		/// Protected and virtual, so a subclass can override it to act before, or instead of,
		/// notifying subscribers. An override that does not call the base skips the event entirely.
		/// </summary>
		protected virtual void OnDataReceived(DetailedDataReceivedEventArgs e)
		{
			// Copying the delegate to a local before the null test means a handler removed on
			// another thread between the test and the call cannot cause a null dereference. Every
			// raiser below uses the same pattern.
			EventHandler<DetailedDataReceivedEventArgs> handler = DataReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<ReportInReceivedEventArgs> HelloFromDevice;
		protected virtual void OnHelloFromDevice(ReportInReceivedEventArgs e)
		{
			EventHandler<ReportInReceivedEventArgs> handler = HelloFromDevice;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<SelfTestResultReceivedEventArgs> SelfTestResultReceived;
		protected virtual void OnSelfTestResultReceived(SelfTestResultReceivedEventArgs e)
		{
			EventHandler<SelfTestResultReceivedEventArgs> handler = SelfTestResultReceived;
			if (handler != null)
				handler(this, e);
		}
		public event EventHandler<CalibrationInfoReceivedEventArgs> CalibrationInfoReceived;
		protected virtual void OnCalibrationInfoReceived(CalibrationInfoReceivedEventArgs e)
		{
			EventHandler<CalibrationInfoReceivedEventArgs> handler = CalibrationInfoReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<NumericConfigValueReceivedEventArgs> NumericConfigValueReceived;
		protected virtual void OnNumericConfigValueReceived(NumericConfigValueReceivedEventArgs e)
		{
			EventHandler<NumericConfigValueReceivedEventArgs> handler = NumericConfigValueReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<FilePacketReceivedEventArgs> FilePacketReceived;
		/// <summary>
		/// Unlike the other raisers this one is public, so code outside the class hierarchy can
		/// raise FilePacketReceived on a link.
		/// </summary>
		public virtual void OnFilePacketReceived(FilePacketReceivedEventArgs e)
		{
			EventHandler<FilePacketReceivedEventArgs> handler = FilePacketReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<FirmwareUpdateProgressAnnouncedEventArgs> FirmwareUpdateProgressAnnounced;
		protected virtual void OnFirmwareUpdateProgressAnnounced(FirmwareUpdateProgressAnnouncedEventArgs e)
		{
			EventHandler<FirmwareUpdateProgressAnnouncedEventArgs> handler = FirmwareUpdateProgressAnnounced;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<FirmwareUpdateCompleteEventArgs> FirmwareUpdateComplete;
		protected virtual void OnFirmwareUpdateComplete(FirmwareUpdateCompleteEventArgs e)
		{
			EventHandler<FirmwareUpdateCompleteEventArgs> handler = FirmwareUpdateComplete;
			if (handler != null)
				handler(this, e);
		}
		public event EventHandler<FileTransferProgressAnnouncedEventArgs> FileTransferProgressAnnounced;
		protected virtual void OnFileTransferProgressAnnounced(FileTransferProgressAnnouncedEventArgs e)
		{
			EventHandler<FileTransferProgressAnnouncedEventArgs> handler = FileTransferProgressAnnounced;
			if (handler != null)
				handler(this, e);
		}
		public event EventHandler<SignalStrengthReceivedEventArgs> SignalStrengthReceived;
		protected virtual void OnSignalStrengthReceived(SignalStrengthReceivedEventArgs e)
		{
			EventHandler<SignalStrengthReceivedEventArgs> handler = SignalStrengthReceived;
			if (handler != null)
				handler(this, e);
		}
		
		public event EventHandler<WaduAddressAndLimitsReceivedEventArgs> WaduAddressAndLimitsReceived;
		protected virtual void OnWaduAddressAndLimitsReceived(WaduAddressAndLimitsReceivedEventArgs e)
		{
			EventHandler<WaduAddressAndLimitsReceivedEventArgs> handler = WaduAddressAndLimitsReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<AnalogueOutputSettingsReceivedEventArgs> AnalogueOutputSettingsReceived;
		protected virtual void OnAnalogueOutputSettingsReceived(AnalogueOutputSettingsReceivedEventArgs e)
		{
			EventHandler<AnalogueOutputSettingsReceivedEventArgs> handler = AnalogueOutputSettingsReceived;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler<StreamingSettingsReceivedEventArgs> StreamingSettingsReceived;
		protected virtual void OnStreamingSettingsReceived(StreamingSettingsReceivedEventArgs e)
		{
			EventHandler<StreamingSettingsReceivedEventArgs> handler = StreamingSettingsReceived;
			if (handler != null)
				handler(this, e);
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Open and Close are the only lifecycle members. Nothing in this class records whether
		/// Open succeeded, so that state belongs to the subclass.
		/// </summary>
		public abstract bool Open(string comPort);
		public abstract void Close();

		/// <summary>
		/// Protected, so instances exist only as subclasses. It sets nothing up, and every event
		/// starts with no handlers.
		/// </summary>
		protected TelemetryInterface()
		{
		}

		/// <summary>
		/// A subclass that does not override a command like this one makes each call to it throw
		/// NotImplementedException instead of returning a failure value.
		/// </summary>
		public virtual void UpdateFirmware(ulong address, string firmwareFilename)
		{
			throw new NotImplementedException();
		}

		public virtual void UpdateFirmwareBuffered(UInt64 address, string firmwareFilename)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Many commands take confirmReceipt and originalSenderAddress. The base class does nothing
		/// with either, so what they mean is decided only by the overriding link.
		/// </summary>
		public virtual bool PrepareForFirmwareUpdate(ulong address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}
		
		/// <summary>
		/// The connected-address members are internal, so they can be called only from within this
		/// assembly.
		/// </summary>
		internal virtual bool AddressIsConnected(ulong address)
		{
			throw new NotImplementedException();
		}

		internal virtual void RemoveConnectedAddress(ulong address)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendSetName(ulong Address, string newName, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendStartTalking(ulong Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool DeleteCalibration(ulong Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendAddCalibrationPoint(UInt64 Address, Byte p, int newLoadValueInKg, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendCalibrationInfo(ulong Address, string calibrationInfo, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The file listing and download requests take a part range and the requesting device view,
		/// where most other commands take an originalSenderAddress.
		/// </summary>
		internal virtual bool GetFileListing(UInt32 firstPart, UInt32 numParts, UInt64 Address, bool confirmReceipt, iDeviceView requestingDeviceDetails)
		{
			throw new NotImplementedException();
		}

		internal virtual bool GetFile(string DownloadingFileName, UInt32 firstPart, UInt32 numParts, UInt64 Address, bool confirmReceipt, iDeviceView requestingDeviceDetails)
		{
			throw new NotImplementedException();
		}

		public virtual void StartDownloadingFile(string FileName, string saveFileName, bool openAfterDownload, iDeviceView device)
		{
			throw new NotImplementedException();
		}

		internal virtual int GetFileSpace(UInt64 Address, iDeviceView device)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendFile(UInt64 Address, string localFilePath, string targetFileName, bool overWrite, bool confirmReceipt, iDeviceView device)
		{
			throw new NotImplementedException();
		}

		internal virtual bool RenameFile(UInt64 Address, string currentFileName, string targetFileName, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendU8ConfigValue(UInt64 Address, Byte config, byte gain, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendU16ConfigValue(UInt64 Address, UInt16 config, UInt16 value, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool AskForConfigValue(UInt64 Address, UInt16 config, bool confirmReceipt, uint originalSenderAddress)
		{
			// Only this default gives the exception a message, the method name, so the exception's
			// Message identifies the command directly.
			throw new NotImplementedException("AskForConfigValue");
		}

		internal virtual bool SendStartStopLogging(UInt64 Address, bool startLogging, bool confirmReceipt, string jobName, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool RequestCalibrationInfo(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool Sends32ConfigValue(UInt64 Address, UInt16 config, int overloadLimitInKg, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SetCellPower(UInt64 Address, bool powerOn, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendResetDevice(ulong Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendStartSelfTest(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SetDeviceTimeToNow(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SetDeviceTime(UInt64 Address, DateTime time, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Default argument values are compiled into each call site. A caller holding a
		/// TelemetryInterface reference gets 12 and "Default" even if an override declares
		/// different defaults.
		/// </summary>
		public virtual void StartScanning(int numSecondsToScanFor=12, string networkName="Default")
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Unlike StartScanning, the default here returns without doing anything, so stopping a
		/// scan on a link that never overrides it is a no-op rather than an exception.
		/// </summary>
		public virtual void StopScanning()
		{
			return;
		}

		internal virtual bool DeleteFile(string FileName, UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendSetNetworkName(ulong address, string networkName, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendResetPeak(ulong address, bool resetOverload, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual void AddConnectedAddress(ulong address)
		{
			throw new NotImplementedException();
		}

		public virtual int GetRawValue(ulong Address, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual CalibrationData GetCalibrationData(ulong address, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool SendCalibrationData(ulong address, CalibrationData data, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool CancelDownload(ulong TargetAddress, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool UsesMk2Calibration(bool adc1251)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendBrandHandset(ulong Address, int branding, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SetRlmMicroMetresPerClick(ulong Address, int num, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		internal virtual bool SendToggleTare(ulong Address, bool setTare, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// These capability queries are abstract, so every concrete link must answer each one. None
		/// of the methods in this class consult them.
		/// </summary>
		public abstract bool SupportsUpdatingFirmware();
		public abstract bool SupportsDownloadingFiles();
		public abstract bool SupportsRemoteSelfTest();
		public abstract bool SupportsPowerDown();
		public abstract bool RequiresConnectionsForData();

		internal virtual bool SetGroupName(ulong Address, string groupName, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual string GetGroupName(ulong address)
		{
			throw new NotImplementedException();
		}

		public abstract bool SupportsGroupNames();

		public virtual bool SendEnterSilentLoggingMode(ulong Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool SetChannel(int newChannel)
		{
			throw new NotImplementedException();
		}

		public virtual bool SendSetDeviceChannel(ulong Address, byte newChannel, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool SendResetPayout(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

        public virtual bool SendWaduSettings(UInt64 Address, UInt64 connectedAddress, int Mode1MinEngValue, int Mode1MaxEngValue, int Mode2MinEngValue, int Mode2MaxEngValue, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The settings to send use the same type as the matching received-event arguments, so one
		/// object can carry values read from a device back to it.
		/// </summary>
		public virtual bool SendAnalogueOutputSettings(UInt64 Address, AnalogueOutputSettingsReceivedEventArgs settings, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}

		public virtual bool SendStreamingSettings(UInt64 Address, StreamingSettingsReceivedEventArgs settings, bool confirmReceipt, uint originalSenderAddress)
		{
			throw new NotImplementedException();
		}
		#endregion

		#region Public Properties
		bool firmwareUpdateInProgress = false;

		/// <summary>
		/// The getter reads only the local field, so a change made directly to
		/// TelemetryLink.IgnoreConnectedAddresses is not reflected here.
		/// </summary>
		public bool FirmwareUpdateInProgress
		{
			get { return firmwareUpdateInProgress; }
			set
			{
				firmwareUpdateInProgress = value;
				// The flag is also written to TelemetryLink.IgnoreConnectedAddresses, which
				// belongs to that type rather than to this instance. Clearing it on one link
				// therefore clears it for every link that reads that flag.
				TelemetryLink.IgnoreConnectedAddresses = value;
			}
		}
		#endregion

		public virtual int[] PerformEnergyScan()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Starting and stopping data requests are abstract, so each link defines them itself; the
		/// base gives no ordering rule between them and Open.
		/// </summary>
		public abstract void StartRequestingData();
		public abstract void StopRequestingData();
		/// <summary>
		/// SendResetOverload is the only abstract member that takes a device address. The similar
		/// SendResetPeak, with its resetOverload flag, keeps a default that throws.
		/// </summary>
		public abstract bool SendResetOverload(ulong address, bool confirmReceipt, uint originalSenderAddress);
		/// <summary>
		/// GetSerialNumber takes no address, unlike the device commands above.
		/// </summary>
		public abstract string GetSerialNumber();
	}
}
