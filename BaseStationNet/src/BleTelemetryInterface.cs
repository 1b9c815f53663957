/*
 * Adapts a Bluetooth LE link, driven through SmartLoadBgApi, to the TelemetryInterface contract.
 * Open creates the driver, subscribes its events, opens the port, takes the local adapter address
 * as the serial number and starts scanning. From then on, scan results and cell data packets are
 * turned into hello and data events. Most command overrides pass straight to bgApi, and several
 * return fixed values. File listing and download keep shared state (DownloadingDevice,
 * logFileSaveName, downloadingFileName) between the request methods and the driver's completion
 * handlers. Device versions are cached per address and filled in by background workers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BgApiDriver;
using TelemetryNet;

namespace BaseStationNet
{
    class BleTelemetryInterface : TelemetryInterface
    {
        /// <summary>
        /// Cache of software versions keyed by device address. DeviceVersion.Zero means a fetch is
        /// pending. An entry is removed when the fetch returns null, so the next GetVersion starts
        /// a new fetch. The methods in this class touch it only under a lock on the dictionary
        /// itself, because event handlers and background workers both use it.
        /// </summary>
        public Dictionary<UInt64, DeviceVersion> TransmitterVersions = new Dictionary<ulong, DeviceVersion>();

        #region BLE Flags
        /// <summary>
        /// Bit masks tested against the flags byte of each data packet. Each is a distinct power of
        /// two, so several can be set at once: flags 6 means logging and overloaded.
        /// </summary>
        const int BLE_FLAGS_POWERED_DOWN = 1;
        const int BLE_FLAGS_LOGGING = 2;
        const int BLE_FLAGS_OVERLOADED = 4;
        const int BLE_FLAGS_IN_BOOTLOADER = 8;
        const int BLE_FLAGS_IS_TARED = 16;
        #endregion

        /// <summary>
        /// Set by Open; every forwarding method below goes through this instance.
        /// </summary>
        public SmartLoadBgApi bgApi { get; set; }

            /// <summary>
            /// Receives the file download dialog and progress calls.
            /// </summary>
            iTelemetryCallbackInterface CallbackHost;

            public BleTelemetryInterface(
                    iTelemetryCallbackInterface callbackHost
            )
            {
                CallbackHost = callbackHost;
            }


        public override bool Open(string comPort)
        {
                // The handlers are attached before bgApi.Open, so events raised as soon as the
                // port opens already reach them.
                bgApi = new SmartLoadBgApi(comPort);
                bgApi.DataReceived +=
                    new EventHandler<CellDataReceivedEventArgs>(bgApi_DataReceived);

                bgApi.ScanResultReceived += new EventHandler<ScanResultReceivedEventArgs>(bgApi_ScanResultReceived);
                bgApi.AnnounceProgress += new EventHandler<SmartLoadBgApi.AnnounceProgressEventArgs>(bgApi_AnnounceProgressReceived);

                bgApi.FileListDownloadComplete +=
                    new EventHandler<SmartLoadBgApi.FileListDownloadCompleteEventArgs>(bgApi_FileListDownloadComplete);
                bgApi.FileDownloadComplete +=
                    new EventHandler<SmartLoadBgApi.FileDownloadCompleteEventArgs>(bgApi_FileDownloadComplete);
            // Only BgApiException turns into false, after the port is closed again; anything thrown
            // by the constructor or handler wiring propagates.
            try
            {
                bgApi.Open();


                // The local adapter's address becomes SerialNumber; GetSerialNumber later returns
                // only its last 8 characters.
                BgApi.ble_msg_system_address_get_rsp_t response = bgApi.ble_cmd_system_address_get();
                SerialNumber = response.address.ToString();

                // Scanning starts last; each result arrives through bgApi_ScanResultReceived.
                bgApi.StartScanning();
            }
            catch (BgApiException)
            {
                // Closes the driver before reporting failure, so the port is not left open after a
                // false result.
                bgApi.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completion of a listing requested by GetFileListing. A non-null list reopens the dialog
        /// with the files; null reports the failure to the device stored in DownloadingDevice.
        /// </summary>
        void bgApi_FileListDownloadComplete(object sender, SmartLoadBgApi.FileListDownloadCompleteEventArgs e)
        {
            if (e.files != null)
            {
                CallbackHost.ShowFileDownloadDialog(true, e.files, DownloadingDevice);
            }
            else
            {
                DownloadingDevice.DownloadFailed();
            }
        }

        /// <summary>
        /// Set by StartDownloadingFile and read by bgApi_FileDownloadComplete. Only the save name
        /// is cleared after a download; downloadingFileName keeps its value until the next
        /// StartDownloadingFile.
        /// </summary>
        string logFileSaveName = "";
        string downloadingFileName = "";

        /// <summary>
        /// Writes the raw bytes to one temp file, decodes them into a second temp file, and hands
        /// the decoded path, requested name and save name to the device. Only the binary temp file
        /// is deleted; the decoded file is left for DownloadComplete to use.
        /// </summary>
        void bgApi_FileDownloadComplete(object sender, SmartLoadBgApi.FileDownloadCompleteEventArgs e)
        {
            string tempBinaryLogName = Path.GetTempFileName();
            string tempUnicodeLogName = Path.GetTempFileName();

            using (FileStream fs = File.Open(tempBinaryLogName, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(fs))
                    writer.Write(e.fileBytes);
            }


            // TransmitsInThousandths comes from the device stored when the download began, so
            // DownloadingDevice must already be set when this event fires.
            BinaryFileDecoder.ParseBinaryFileToFile(
                tempBinaryLogName,
                tempUnicodeLogName,
                DownloadingDevice.TransmitsInThousandths
            );

            // callback to show file, etc.
            DownloadingDevice.DownloadComplete(
                tempUnicodeLogName,
                downloadingFileName,
                logFileSaveName,
                true                
            );

            logFileSaveName = "";
            File.Delete(tempBinaryLogName);
        }

        void bgApi_ScanResultReceived(object sender, ScanResultReceivedEventArgs e)
        {
            // Scan results use lastFlags, which holds the flags of the most recent data packet
            // from any device, not necessarily this address. RSSI is negated into a byte: -70
            // becomes 70; a positive 5 would wrap to 251.
            var h = new ReportInReceivedEventArgs(
                e.Address,
                TelemetryLink.DeviceType.All,
                (lastFlags & BLE_FLAGS_IN_BOOTLOADER) != 0,
                GetVersion(e.Address),
                unchecked((byte)-e.Rssi),
                true, // negotiate baud
                false, // Update channel
                e.Name)
            {
                // A scan result carries no device clock, so the time is left null, unlike data
                // packets.
                CurrentTime = null
            };
            OnHelloFromDevice(h);
        }

        /// <summary>
        /// Forwards driver progress to the host dialog unchanged.
        /// </summary>
        void bgApi_AnnounceProgressReceived(object sender, SmartLoadBgApi.AnnounceProgressEventArgs e)
        {
            CallbackHost.SetFileDownloadProgress(e.perc, e.message);
        }

        /// <summary>
        /// Overwritten by every data packet and read by scan results, so it is shared across all
        /// devices.
        /// </summary>
        int lastFlags = 0;

        /// <summary>
        /// Each packet raises a hello event first and then a data event. Example: flags 0x11
        /// (powered down and tared) reports device type Gsm, and the data event has tared true and
        /// overload and logging false.
        /// </summary>
        void bgApi_DataReceived(object sender, CellDataReceivedEventArgs e)
        {
            bool forceReading = (e.Flags & BLE_FLAGS_POWERED_DOWN) != 0;

            lastFlags = e.Flags;

            // On the first packet from an address this is DeviceVersion.Zero, because the real
            // version is fetched in the background.
            var v = GetVersion(e.Address);
            ReportInReceivedEventArgs h = new ReportInReceivedEventArgs(
                e.Address, 
                forceReading ? TelemetryLink.DeviceType.Gsm : TelemetryLink.DeviceType.Cell,
                (e.Flags & BLE_FLAGS_IN_BOOTLOADER) != 0, 
                v,
                unchecked((byte)-e.Rssi), // signal to noise ratio
                true, // negotiate baud
                false, // update channel
                null);
            // The device clock goes only on the hello event; the data event below is stamped with
            // the host's UTC time.
            h.CurrentTime = e.CurrentTime;
            OnHelloFromDevice(h);

            // The single Reading fills the value, adjusted value and ADC fields. Calibrated,
            // external temperature and filtered are fixed false, and diagnostics are always
            // flagged as sent.
            var data = new DetailedDataReceivedEventArgs(
                e.Address, 
                e.Reading, //	double value,
                e.Reading, //double adjValue,
                e.Reading, //double adcValue,
                unchecked((byte)-e.Rssi), //byte signalToNoiseRatio,
                e.BatteryLevel, //int batteryLevel,
                e.PeakValue, //double peakVal,
                e.PeakTime, //UInt32 peakTime,
                (e.Flags & BLE_FLAGS_OVERLOADED) != 0, //bool overLoad,
                (e.Flags & BLE_FLAGS_LOGGING) != 0, //bool logging,
                false, //bool calibrated,
                false, //bool externalTemp,
                true, //bool diagnosticsWillBeSent,
                false, //bool filtered,
                v,
                e.MaxValue, //double maxValue,
                (e.Flags & BLE_FLAGS_IS_TARED) != 0, //bool tared,
                // diagnostic flags...
                0,
                false, //temperature,
                false, //command acknowledge,
                DateTime.UtcNow
            );

            OnDataReceived(data);
        }

        private DeviceVersion GetVersion(UInt64 address)
        {
            // The first call for an address stores DeviceVersion.Zero, starts fetching the real
            // version and returns Zero; later calls return whatever is stored.
            lock (TransmitterVersions)
            {
                if(TransmitterVersions.ContainsKey(address) == false)
                {
                    // The Zero entry is stored before the worker starts, inside the lock, so
                    // packets arriving during the fetch don't start a second one for the same
                    // address.
                    BackgroundWorker versionFetcher = new BackgroundWorker();
                    versionFetcher.DoWork += new DoWorkEventHandler(versionFetcher_DoWork);
                    TransmitterVersions[address] = DeviceVersion.Zero;
                    versionFetcher.RunWorkerAsync(address);
                }
                return TransmitterVersions[address];
            }
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread. The driver call is made outside the lock, so
        /// GetVersion callers are not blocked while the request is in flight.
        /// </summary>
        void versionFetcher_DoWork(object sender, DoWorkEventArgs e)
        {
            UInt64 address = (UInt64)(e.Argument);
            SmartLoadBgApi.VersionInfo data = bgApi.GetTransmitterVersionInfo(address);
            lock (TransmitterVersions)
            {
                if (data != null)
                {
                    TransmitterVersions[address] = data.SoftwareVersion;
                }
                else
                {
                    // Removing the entry, rather than leaving Zero, lets the next packet from this
                    // address retry the fetch.
                    TransmitterVersions.Remove(address);
                }
            }
        }

        /// <summary>
        /// Sent as the internal command with a single sub-command byte selecting overload reset.
        /// </summary>
        public override bool SendResetOverload(ulong address, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SendDeviceCommand(address, SmartLoadBgApi.BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL, confirmReceipt,
                (byte)SmartLoadBgApi.BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_RESET_OVERLOAD);
        }

        internal override bool SendResetPeak(UInt64 address, bool resetOverload, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SendResetPeak(address, resetOverload, confirmReceipt);
        }

        internal override bool SendSetName(UInt64 Address, string newName, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SendSetName(Address, newName, confirmReceipt);
        }

        /// <summary>
        /// Connection tracking is not used here: every address counts as connected, and the add and
        /// remove calls do nothing.
        /// </summary>
        internal override bool AddressIsConnected(UInt64 address)
        {
            return true;
        }

        internal override void AddConnectedAddress(UInt64 address)
        {
        }

        internal override void RemoveConnectedAddress(UInt64 address)
        {
        }

        public override void Close()
        {
            bgApi.Close();
        }

        /// <summary>
        /// Fixed capability answers for this link type.
        /// </summary>
        public override bool SupportsUpdatingFirmware()
        {
            return false;
        }

        public override bool SupportsDownloadingFiles()
        {
            return false;
        }

        public override bool SupportsRemoteSelfTest()
        {
            return false;
        }

        public override bool SupportsPowerDown()
        {
            return false;
        }

        public override bool RequiresConnectionsForData()
        {
            return false;
        }

        /// <summary>
        /// Returns the last 8 characters: "0123456789AB" gives "456789AB". A null serial, or one
        /// shorter than 8 characters, gives an empty string.
        /// </summary>
        public override string GetSerialNumber()
        {
            if (SerialNumber == null || SerialNumber.Length < 8)
            {
                return "";
            }
            else
                return SerialNumber.Substring(SerialNumber.Length - 8, 8);
        }

        /// <summary>
        /// Data arrives unsolicited through driver events, so there is nothing to start or stop.
        /// </summary>
        public override void StartRequestingData()
        {
            return;
        }

        public override void StopRequestingData()
        {
            return;
        }
 
        internal override bool SetDeviceTimeToNow(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SetDeviceTimeToNow(Address, confirmReceipt);
        }

        internal override bool SetDeviceTime(UInt64 Address, DateTime time, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SetDeviceTime(Address, time, confirmReceipt);
        }

        public string SerialNumber { get; set; }
        
        public override int GetRawValue(UInt64 Address, uint originalSenderAddress)
        {
            return bgApi.GetRawValue(Address);
        }

        /// <summary>
        /// Nothing is sent; the call reports success.
        /// </summary>
        internal override bool SendStartTalking(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
        {
            return true;
        }

        public override CalibrationData GetCalibrationData(UInt64 Address, uint originalSenderAddress)
        {
            return bgApi.GetCalibrationData(Address);
        }

        public override bool SendCalibrationData(UInt64 Address, CalibrationData data, uint originalSenderAddress)
        {
            return bgApi.SendCalibrationData(Address, data);
        }

        internal override bool SendStartStopLogging(UInt64 Address, bool startLogging, bool confirmReceipt, string jobName, uint originalSenderAddress)
        {
            return bgApi.SendStartStopLogging(Address, startLogging, confirmReceipt, jobName);
        }

        /// <summary>
        /// Stores the device for bgApi_FileListDownloadComplete and opens the dialog with no files
        /// before the request is made. The list itself arrives later through the completion event.
        /// </summary>
        internal override bool GetFileListing(uint firstPart, uint numParts, UInt64 Address, bool confirmReceipt, iDeviceView requestingDeviceDetails)
        {
            DownloadingDevice = requestingDeviceDetails;

            CallbackHost.ShowFileDownloadDialog(true, null, requestingDeviceDetails);

            return bgApi.GetFileListing(firstPart, numParts, Address, confirmReceipt);
        }

        /// <summary>
        /// Stores the state that bgApi_FileDownloadComplete reads, then requests the whole file
        /// through GetFile with zero part arguments.
        /// </summary>
        public override void StartDownloadingFile(string FileName, string saveFileName, bool openAfterDownload, iDeviceView device)
        {
            DownloadingDevice = device;
            logFileSaveName = saveFileName;
            downloadingFileName = FileName;

            CallbackHost.ShowFileDownloadDialog(true, null, device);

            GetFile(FileName, 0, 0, device.Address, false, device);
        }

        /// <summary>
        /// Only the file name and address reach the driver, and the call reports true at once. The
        /// outcome comes later through FileDownloadComplete.
        /// </summary>
        internal override bool GetFile(string DownloadingFileName, uint firstPart, uint numParts, UInt64 Address, bool confirmReceipt, iDeviceView device)
        {
            bgApi.GetFile(DownloadingFileName, Address);
            return true;
        }

        /// <summary>
        /// No free-space figure is available over this link; -1 is returned.
        /// </summary>
        internal override int GetFileSpace(UInt64 Address, iDeviceView device)
        {
            return -1;
        }

        internal override bool SendFile(UInt64 Address, string localFilePath, string targetFileName, bool overWrite, bool confirmReceipt, iDeviceView device)
        {
            return false;
        }

        /// <summary>
        /// Cancels downloading a file from the device.
        /// </summary>
        public override bool CancelDownload(UInt64 address, uint originalSenderAddress)
        {
            // Always asks the driver to confirm the cancel, whatever the caller passed.
            return bgApi.CancelDownload(address, true);
        }

        internal override bool DeleteFile(string FileName, UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.DeleteFile(FileName, Address, confirmReceipt);
        }

        public override bool PrepareForFirmwareUpdate(ulong address, bool confirmReceipt, uint originalSenderAddress)
        {
            // Only the device reboot is requested here; UpdateFirmware then programs it through
            // BleBootloader.
            return bgApi.RebootToBootLoader(address);
        }

        public override void UpdateFirmware(ulong address, string firmwareFilename)
        {
            // The bootloader callbacks are wired to the base progress and completion events before
            // programming starts, so every report from doProgram reaches listeners.
            BleBootloader boot = new BleBootloader(bgApi, address);
            boot.AnnounceProgress = (sender, perc, message) =>
                OnFirmwareUpdateProgressAnnounced(new FirmwareUpdateProgressAnnouncedEventArgs { Percentage = perc, Message = message });
            boot.AnnounceResult = (sender, result, message) =>
                OnFirmwareUpdateComplete(new FirmwareUpdateCompleteEventArgs { Result = result, Message = message });
            boot.doProgram(firmwareFilename, false);
        }

        internal override bool SetCellPower(UInt64 Address, bool powerOn, bool confirmReceipt, uint originalSenderAddress)
        {
            return bgApi.SetCellPower(Address, powerOn, confirmReceipt);
        }

        internal override bool SendResetDevice(UInt64 Address, bool confirmReceipt, uint originalSenderAddress)
        {
            // Sent with confirmation set to true and an empty payload.
            return bgApi.SendDeviceCommand(Address, SmartLoadBgApi.BLE_SL_COMMANDS.BLE_SL_CMD_RESET_DEVICE, true, new byte[]{});

        }

        public override bool UsesMk2Calibration(bool adc1251)
        {
            return true;
        }

        public iDeviceView DownloadingDevice { get; set; }

        /// <summary>
        /// Nothing happens here, because Open already started scanning.
        /// </summary>
        public override void StartScanning(int numSecondsToScanFor = 12, string networkName = "Default")
        {

        }

        internal override bool SendU16ConfigValue(ulong Address, ushort config, ushort value, bool confirmReceipt, uint originalSenderAddress)
        {
            // Defers to the base implementation.
            return base.SendU16ConfigValue(Address, config, value, confirmReceipt, originalSenderAddress);
        }

        /// <summary>
        /// Maps the generic config index to a BLE setting, queries the device, and on success
        /// decodes the reply through ProcessConfigValue, which raises the event. A config that has
        /// no mapping throws NotImplementedException instead of returning false.
        /// </summary>
        internal override bool AskForConfigValue(ulong address, ushort config, bool confirmReceipt, uint originalSenderAddress)
        {
            bool success = false;
            byte bleConfig;
            bool isInternal;

            if(TranslateConfigToBleSetting((ConfigValueTypes)config, out bleConfig, out isInternal))
            {
                byte[] data;
                if (isInternal)
                {
                    // Internal settings go through SL_CMD_INTERNAL with its get-setting command
                    // ahead of the setting byte; plain settings send only the setting byte.
                    success = bgApi.SendDeviceGetCommand(address, SmartLoadBgApi.BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL,
                        out data, new byte[] { (byte)SmartLoadBgApi.BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_GET_SETTING, bleConfig });
                }
                else
                {
                    // A plain setting is requested with the get-setting command and the setting
                    // byte as its only payload.
                    success = bgApi.SendDeviceGetCommand(address, SmartLoadBgApi.BLE_SL_COMMANDS.BLE_SL_CMD_GET_SETTING,
                        out data, new byte[] { bleConfig });
                }
                if (success == true)
                {
                    // Logs the reply bytes joined by dashes, such as "1-0".
                    System.Diagnostics.Debug.WriteLine(String.Format("Got device config ({0}) value: {1}", config, string.Join("-", data)));
                    ProcessConfigValue(address, config, data);

                }
            
            }
            else
            {
                throw new NotImplementedException(String.Format("Config {0} not implemented for bluetooth.", config));
            }
            return success;
        }

        /// <summary>
        /// Decodes a reply according to ConfigResponseTypes and raises a numeric event. Configs
        /// with no response type are ignored, "string" replies raise nothing, and any other
        /// unlisted type throws. Example: byte 0xFE decodes as 254 for "u8" but as -2 for "s8".
        /// </summary>
        private void ProcessConfigValue(ulong address, ushort config, byte[] data)
        {
            string type = "";
            if (!ConfigResponseTypes.TryGetValue((ConfigValueTypes)config, out type))
            {
                // silently ignore unhandled responses
            }
            else
            {
                int response = 0;
                bool handled = false;
                switch (type)
                {
                    case "u8": 
                        response = data[0]; 
                        handled = true;
                        break;
                    case "s8":
                        response = (sbyte)data[0]; 
                        handled = true;
                        break;
                    case "u16":
                        // Multi-byte types are read from the start of the reply through ArrayBytes
                        // with the same final argument for every width.
                        response = ArrayBytes.GetUInt16FromByteArray(data, 0, true);
                        handled = true;
                        break;
                    case "s16":
                        response = ArrayBytes.GetInt16FromByteArray(data, 0, true);
                        handled = true;
                        break;
                    case "s32":
                    case "int":
                        response = ArrayBytes.GetInt32FromByteArray(data, 0, true);
                        handled = true;
                        break;
                    case "string":
                        break;
                    default:
                        throw new NotImplementedException(String.Format("Config response type {0} not handled by BleTelemetryInterface.", type));
                }
                // Only the numeric branches set handled, so string replies end here without an
                // event.
                if (handled == true)
                {
                    OnNumericConfigValueReceived(
                        new NumericConfigValueReceivedEventArgs(
                            address,
                            config,
                            response
                        )
                    );
                }

            }
        }

        internal override bool SetGroupName(ulong Address, string groupName, bool confirmReceipt, uint originalSenderAddress)
        {
            // Group names are forwarded to the driver, matching SupportsGroupNames returning true.
            return bgApi.SetGroupName(Address, groupName, confirmReceipt);
        }

        public override string GetGroupName(ulong address)
        {
            return bgApi.GetGroupName(address);
        }

        public override bool SupportsGroupNames()
        {
            return true;
        }

        internal override bool SendToggleTare(ulong Address, bool setTare, bool confirmReceipt, uint originalSenderAddress)
        {
            // The only command here that passes originalSenderAddress on to the driver.
            return bgApi.SendToggleTare(Address, setTare, confirmReceipt, originalSenderAddress);
        }

        /// <summary>
        /// Channels don't apply to this link; both channel calls report success without sending
        /// anything.
        /// </summary>
        public override bool SetChannel(int newChannel)
        {
            return true;
        }

        public override bool SendSetDeviceChannel(ulong Address, byte newChannel, bool confirmReceipt, uint originalSenderAddress)
        {
            return true;
        }

        // Translation from general config value index to the BLE setting or internal setting
        static Dictionary<ConfigValueTypes, SmartLoadBgApi.BLE_SL_SETTINGS> 
            ConfigMap = new Dictionary<ConfigValueTypes, SmartLoadBgApi.BLE_SL_SETTINGS>
        {
            { ConfigValueTypes.ConfigValue_FriendlyName, SmartLoadBgApi.BLE_SL_SETTINGS.BLE_SL_SETTING_NAME},
            { ConfigValueTypes.ConfigValue_BootloaderType, SmartLoadBgApi.BLE_SL_SETTINGS.BLE_SL_SETTING_BOOTLOADER_TYPE},
            { ConfigValueTypes.ConfigValue_BootloaderVersion, SmartLoadBgApi.BLE_SL_SETTINGS.BLE_SL_SETTING_BOOTLOADER_VERSION}
        };

        /// <summary>
        /// Internal-setting map. While it has no entries, TranslateConfigToBleSetting never returns
        /// isInternal true, so AskForConfigValue's internal branch is not taken.
        /// </summary>
        static Dictionary<ConfigValueTypes, SmartLoadBgApi.BLE_SL_INT_SETTINGS>
            ConfigMapInternal = new Dictionary<ConfigValueTypes, SmartLoadBgApi.BLE_SL_INT_SETTINGS>
        {};

        /// <summary>
        /// Checks ConfigMap first, so a config listed in both maps is treated as a plain setting.
        /// An unknown config returns false with setting 0 and isInternal false, and
        /// AskForConfigValue turns that into an exception.
        /// </summary>
        internal bool TranslateConfigToBleSetting(ConfigValueTypes config, out byte bleSetting, out bool isInternal)
        {
            if (ConfigMap.ContainsKey(config))
            {
                bleSetting = (byte)ConfigMap[config];
                isInternal = false;
                return true;
            }
            else if (ConfigMapInternal.ContainsKey(config))
            {
                bleSetting = (byte)ConfigMapInternal[config];
                isInternal = true;
                return true;
            }
            else
            {
                bleSetting = 0;
                isInternal = false;
                return false;
            }
        }

        // Translation from general config index to the response type, not the device type.
        // Not all of these are implemented right now.
        static Dictionary<ConfigValueTypes, string>
            ConfigResponseTypes = new Dictionary<ConfigValueTypes, string>
        {
            { ConfigValueTypes.ConfigValue_FriendlyName, "string" },
            { ConfigValueTypes.ConfigValue_BootloaderType, "u8" },
            { ConfigValueTypes.ConfigValue_BootloaderVersion, "u16" }
        };
    }
}
