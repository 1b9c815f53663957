/*
 * Drives load-cell transmitters through the BgApi serial adapter layer. Advertising packets are
 * parsed into reading events and scan-name events. Device commands are written to the WriteTag
 * handle as a command byte plus arguments, and some are followed by a read of ReadTag. Both ATT
 * client event handlers signal one shared ManualResetEvent and leave the result code and read
 * bytes in fields, so every request/response exchange is serialised under connectionLock. Commands
 * open connections on demand and release them with DropConnection, which also restarts scanning; a
 * worker started by Open closes released links every 500 ms, while file listing and downloads run
 * on a separate BackgroundWorker that reports through events.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

using System.IO;

using TelemetryNet;

namespace BgApiDriver
{
    /// <summary>
    /// Extends BgApi by overriding the connection, scan and ATT client event callbacks it needs,
    /// and builds the device command set on top of the base class's raw command methods.
    /// </summary>
    public class SmartLoadBgApi : BgApi
    {
        #region Public types

        /// <summary>
        /// Holds the three version bytes from a GET_VERSION reply; SoftwareVersion builds a new
        /// DeviceVersion from major and minor on each read, so it always reflects the current
        /// property values.
        /// </summary>
        public class VersionInfo
        {
            public int SoftwareVersionMajor { get; set; }
            public int SoftwareVersionMinor { get; set; }
            public int HardwareVersion { get; set; }

            public string SoftwareVersionString
            {
                get
                {
                    return SoftwareVersion.ToString();
                }
            }

            public DeviceVersion SoftwareVersion
            {
                get
                {
                    return new DeviceVersion(SoftwareVersionMajor, SoftwareVersionMinor);
                }
            }
        }

        //protocol and state machine constants ===============
        public enum BLE_SL_COMMANDS
        {
            /// <summary>
            /// Each WriteTag payload starts with one of these bytes, followed by the command's own
            /// arguments.
            /// </summary>
            BLE_SL_CMD_LOGIN = 0x00,
            BLE_SL_CMD_SET_SETTING = 0x01,
            BLE_SL_CMD_GET_SETTING = 0x02,
            BLE_SL_CMD_SET_POWER =  0x03,
            BLE_SL_CMD_RESET_PEAK = 0x04,
            BLE_SL_CMD_SET_TIME = 0x05,
            BLE_SL_CMD_SET_PASSWORD = 0x06,
            BLE_SL_CMD_GET_CALIBRATION_DATE = 0x07,
            BLE_SL_CMD_GET_RAW_VALUE = 0x08,
            BLE_SL_CMD_GET_FILE_NAME = 0x09,
            BLE_SL_CMD_START_FILE_DOWNLOAD = 0x0A,
            BLE_SL_CMD_DOWNLOAD_FILE_PART = 0x0B,
            BLE_SL_CMD_CANCEL_DOWNLOAD = 0x0C,
            BLE_SL_CMD_DELETE_FILE = 0x0D,
            BLE_SL_CMD_START_STOP_LOGGING = 0x0E,
            BLE_SL_CMD_GET_VERSION = 0x0F,
            BLE_SL_CMD_GET_CHECKSUM = 0x10,
            BLE_SL_CMD_GET_GROUP_SERIAL = 0x11,
            BLE_SL_CMD_RESET_DEVICE = 0x12,
            /// <summary>
            /// Prefix for the internal command set: the byte after it is a BLE_SL_INT_COMMANDS
            /// value, as used by SendResetPeak, the calibration methods and RebootToBootLoader.
            /// </summary>
            BLE_SL_CMD_INTERNAL = 0xFF,
	    }

        /// <summary>
        /// Sent as the byte after SET_SETTING or GET_SETTING to pick which setting the command
        /// addresses.
        /// </summary>
        public enum BLE_SL_SETTINGS
        {
            BLE_SL_SETTING_NAME = 0x00,
            BLE_SL_SETTING_SPEED = 0x01,
            BLE_SL_SETTING_ZERO = 0x02,
            BLE_SL_SETTING_GROUP_NAME = 0x03,
            BLE_SL_SETTING_BOOTLOADER_TYPE = 0x04,
            BLE_SL_SETTING_BOOTLOADER_VERSION = 0x05
	    }

        /// <summary>
        /// Values count up from 0x00, so RESET_OVERLOAD is 0x04 and REBOOT_TO_BOOTLOADER is 0x03 on
        /// the wire.
        /// </summary>
        public enum BLE_SL_INT_COMMANDS
        {
		    BLE_SL_INT_CMD_LOGIN = 0x00,
		    BLE_SL_INT_CMD_SET_SETTING,
		    BLE_SL_INT_CMD_GET_SETTING,
		    BLE_SL_INT_CMD_REBOOT_TO_BOOTLOADER,
            BLE_SL_INT_CMD_RESET_OVERLOAD
	    }

        /// <summary>
        /// Calibration points are consecutive from 0x00, so code addresses point p as
        /// CALIBRATION_POINT_0 + p; inserting a member before CALIBRATION_POINT_9 would shift every
        /// later point and the two trailing settings.
        /// </summary>
        public enum BLE_SL_INT_SETTINGS
        {
            BLE_SL_INT_SETTING_CALIBRATION_POINT_0 = 0x00,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_1,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_2,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_3,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_4,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_5,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_6,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_7,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_8,
            BLE_SL_INT_SETTING_CALIBRATION_POINT_9,
            BLE_SL_INT_SETTING_CALIBRATION_EXPIRATION_DATE,
            BLE_SL_INT_SETTING_CALIBRATION_CERTIFICATE_NUMBER
	    }

        /// <summary>
        /// Device answers and raw adapter result codes are both cast into this enum, so values
        /// outside the listed members also pass through it; NO_RESPONSE is produced locally when a
        /// wait times out or no connection can be made.
        /// </summary>
        public enum BLE_SL_RESPONSE_CODE
        {
		    BLE_SL_RESPONSE_CODES_OK = 0x00,
		    BLE_SL_RESPONSE_CODES_UNKNOWN_CHARACTERISTIC = 0x80,
		    BLE_SL_RESPONSE_CODES_BAD_DATA = 0x81,
		    BLE_SL_RESPONSE_CODES_NOT_LOGGED_IN = 0x82,
		    BLE_SL_RESPONSE_CODES_UNKNOWN_SETTING = 0x83,
		    BLE_SL_RESPONSE_CODES_UNKNOWN_COMMAND = 0x84,
            BLE_SL_RESPONSE_CODES_NO_RESPONSE = 0xA0,
	    }

        /// <summary>
        /// Fixed attribute handles used directly in read and write commands; WriteTag carries every
        /// command and ReadTag returns the answers.
        /// </summary>
        public enum TagHandle
        {
            DeviceName = 0x0003,
            Appearance = 0x0006,
            ManufacturerName = 0x000a,
            ModelNumber = 0x000d,
            WriteTag = 0x0010,
            ReadTag = 0x0012
        }
        //end protocol and state machine constants ===========
        #endregion

        #region Private fields

        protected ManualResetEvent m_waitCharacteristicsHandle;
        /// <summary>
        /// Signalled by both ATT client event handlers; each exchange resets it before sending and
        /// then waits on it through WaitForResult.
        /// </summary>
        private ManualResetEvent m_WaitAttClientResponse;
        /// <summary>
        /// Last result code stored by an ATT client event; WaitForResult reads it once the wait
        /// handle fires.
        /// </summary>
        private BLE_SL_RESPONSE_CODE RemoteOperationResult;
        private int RemoteOperationHandle;
        /// <summary>
        /// Bytes from the last attribute-value event, handed back by ReadFromRemoteCharacteristic
        /// and AwaitRemoteIndication.
        /// </summary>
        private byte[] AttributeReadResult;
        /// <summary>
        /// Replaced by every GetFileListing or GetFile call; a running worker is only asked to
        /// cancel and is not awaited, so an old and a new worker can overlap, with their exchanges
        /// serialised by connectionLock.
        /// </summary>
        private BackgroundWorker FileWorker;
        /// <summary>
        /// Started by Open and asked to stop by Close; it closes connections whose devices are no
        /// longer marked in use.
        /// </summary>
        private BackgroundWorker ConnectionDisposeWorker;
        /// <summary>
        /// One entry per address passed to EstablishConnectionIfNecessary; entries are added but
        /// not removed, only their handles, parameters and in-use flags change.
        /// </summary>
        private List<SmartloadBleRemoteDevice> RemoteDevices = new List<SmartloadBleRemoteDevice>();
        /// <summary>
        /// Addresses whose advertising data matched the expected byte pattern; only these senders
        /// have their scan responses (packet type 4) parsed.
        /// </summary>
        private List<ulong> ValidSenders = new List<ulong>();
        /// <summary>
        /// How long each connect attempt waits for the completed status event: one second.
        /// </summary>
        private TimeSpan ConnectionTimeout = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Serialises whole request/response exchanges and changes to RemoteDevices between caller
        /// threads, the file worker and the dispose worker.
        /// </summary>
        private object connectionLock = new object();
        /// <summary>
        /// Cache filled by FindCharacteristics, keyed by device address; an entry is added before
        /// the query runs.
        /// </summary>
        private Dictionary<ulong, BleDeviceInfo> DeviceInfo = new Dictionary<ulong, BleDeviceInfo>();
        private BleDeviceInfo OutstandingDeviceInfo = null;
        private readonly byte[] ReadTagUuid = new byte[] { 0x83, 0xEE, 0x2E, 0x8D, 0x84, 0xA9, 0xFC, 0x9F, 0xBD, 0x45, 0x3B, 0x32, 0x2B, 0x54, 0xD5, 0x51 };
        private readonly byte[] WriteTagUuid = new byte[] { 0xD2, 0x52, 0x81, 0xC5, 0x8B, 0xBF, 0x4B, 0xB3, 0x61, 0x47, 0x00, 0xEE, 0xF1, 0xD3, 0x53, 0x74 };

        #endregion

        #region Constructor (and inits)

        /// <summary>
        /// Constructor
        /// </summary>
        public SmartLoadBgApi(string comPort) : base(comPort)
        {
            // Created unsignalled; every exchange resets it before sending, so its initial state
            // only matters for the first wait.
            m_WaitAttClientResponse = new ManualResetEvent(false);

            ConnectionDisposeWorker = new BackgroundWorker();
            ConnectionDisposeWorker.WorkerSupportsCancellation = true;
            // The worker is only wired up here; it starts looping when Open is called.
            ConnectionDisposeWorker.DoWork+=new DoWorkEventHandler(ConnectionDisposeWorker_DoWork);
        }

        public override void Open()
        {
            // The base port is opened first so that the worker's disconnect commands have an open
            // port to go to.
            base.Open();
            ConnectionDisposeWorker.RunWorkerAsync();            
        }

        public override void Close()
        {
            // Cancellation is only requested; the dispose worker notices at its next loop check,
            // up to 500 ms later, which can be after base.Close has run.
            ConnectionDisposeWorker.CancelAsync();
            if (FileWorker != null && FileWorker.IsBusy)
            {
                FileWorker.CancelAsync();
            }
            base.Close();
        }
        #endregion

        #region Event declarations
        public event EventHandler<CellDataReceivedEventArgs> DataReceived;
        public virtual void OnDataReceived(CellDataReceivedEventArgs e)
        {
            // Copying the delegate keeps a subscriber that unsubscribes between the null check and
            // the call from causing a null invocation.
            var handler = DataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<ScanResultReceivedEventArgs> ScanResultReceived;
        public virtual void OnScanResultReceived(ScanResultReceivedEventArgs e)
        {
            var handler = ScanResultReceived;
            if(handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region Event handlers

        protected override void ble_evt_connection_disconnected(ble_msg_connection_disconnected_evt_t arg)
        {
            // Finds the tracked device by connection number, since the event carries no address;
            // an untracked connection gives null and only the base handler runs.
            SmartloadBleRemoteDevice remote = GetRemoteByConnection(arg.connection);

            if (remote != null)
            {
                // Handle -1 marks the device as unconnected before the base class handles the
                // event.
                remote.ConnectionHandle = -1;

                log("Disconnected successfully from device " + remote.Address.ToString());
            }

            base.ble_evt_connection_disconnected(arg);
        }

        /// <summary>
        /// Processes scan response event.
        /// </summary>
        protected override void ble_evt_gap_scan_response(ble_msg_gap_scan_response_evt_t arg)
        {
            // Type 0 packets of at least 29 bytes carry readings; the highest index read below is
            // 25 + 3 = 28, so the length check keeps every read in range. Type 4 packets are scan
            // responses carrying the name.
            if (arg.packet_type == 0 && arg.data.Length >= 29)
            {
                // Offset of the payload within the advertising data; e.g. the reading occupies
                // bytes 7 to 10 and the battery level is byte 28.
                int START = 3;

                // Only packets whose bytes 5 and 6 hold 0x01 and 0x9F, in either order, are
                // treated as transmitter data; other advertisers are ignored entirely.
                if ((arg.data[5] == 0x01 && arg.data[6] == 0x9F) ||
                    (arg.data[5] == 0x9F && arg.data[6] == 0x01))
                {
                    // Recording the sender is what lets its later scan responses through the
                    // packet type 4 branch.
                    if (!ValidSenders.Contains(arg.sender.ToUInt64()))
                    {
                        ValidSenders.Add(arg.sender.ToUInt64());
                    }

                    // The four 32-bit fields are big-endian at four-byte steps starting at offset
                    // 7; the two time fields are Unix seconds converted to UTC DateTime values.
                    CellDataReceivedEventArgs evtArgs = new CellDataReceivedEventArgs()
                    {
                        Reading = Int32FromByteArray(arg.data, 4 + START), 
                        PeakValue = Int32FromByteArray(arg.data, 8 + START),
                        PeakTime = FromUnixTime(Int32FromByteArray(arg.data, 12 + START)), 
                        MaxValue = Int32FromByteArray(arg.data, 16 + START),
                        CurrentTime = FromUnixTime(Int32FromByteArray(arg.data, 20 + START)),
                        Flags = arg.data[24 + START],
                        BatteryLevel = arg.data[25 + START],
                        Rssi = arg.rssi,
                        Address = arg.sender.ToUInt64()
                    };

                    OnDataReceived(evtArgs);
                }
            } else if (arg.packet_type == 4)
            {
                // Scan responses from senders never seen with a matching data packet are dropped,
                // so names are only reported for recognised transmitters.
                if (ValidSenders.Contains(arg.sender.ToUInt64()))
                {
                    int i = 0;

                    // Walks AD structures, each laid out as a length byte counting the type byte
                    // plus data, then the type byte, then the data.
                    while (i < arg.data.Length)
                    {
                        // Subtracting one leaves the data length; e.g. a length byte of 0x09 with
                        // the complete-name type gives 8 name bytes. A zero length byte wraps to
                        // 255 through the byte cast, which pushes i past the end and ends the
                        // loop.
                        byte length = (byte)(arg.data[i++] - 1);
                        gap_ad_types type = (gap_ad_types)arg.data[i++];

                        switch (type)
                        {
                            case gap_ad_types.gap_ad_type_localname_complete:
                                // Skip and Take stop at the end of the array, so a truncated
                                // structure yields a shorter name; trailing CR, LF and NUL
                                // characters are trimmed off.
                                string deviceName = Encoding.Default.GetString(arg.data.Skip(i).Take(length).ToArray()).Trim("\r\n\0".ToCharArray());
                                ScanResultReceivedEventArgs evtArgs = new ScanResultReceivedEventArgs
                                {
                                    Name = deviceName, 
                                    Rssi = arg.rssi,
                                    Address = arg.sender.ToUInt64()
                                };
                                OnScanResultReceived(evtArgs);
                                // Advancing by the data length lands i on the next structure's
                                // length byte.
                                i += length;
                                break;
                            default:
                                i += length;
                                break;
                        }
                    }
                }
            }
        }

        protected override void ble_evt_connection_status(ble_msg_connection_status_evt_t arg)
        {
            log("ble_evt_connection_status - " + arg.connection.ToString() + " flags: " + arg.flags.ToString());
            // Looks the device up by address, because the connection number is what this event
            // assigns.
            SmartloadBleRemoteDevice remote = RemoteDevices.Find(new Predicate<SmartloadBleRemoteDevice>(delegate(SmartloadBleRemoteDevice d)
                                                                                                        {
                                                                                                            return d.Address == arg.address.ToUInt64();
                                                                                                        }));

            if (remote == null)
            {
                // A device not in RemoteDevices gets a local object that this handler updates but
                // does not add to the list, so the connection stays untracked and the dispose
                // worker never sees it.
                remote = new SmartloadBleRemoteDevice(arg.address.ToUInt64(), arg.connection);

                log("Unexpected connection to remote device " + remote.Address.ToString());
            }

            connection_connstatus connectionStatus = (connection_connstatus)arg.flags;

            // Flags are bits: connected stores the handle, and completed also releases the thread
            // waiting in EstablishConnectionIfNecessary.
            if ((connectionStatus & connection_connstatus.connection_connected) != 0)
            {
                remote.ConnectionHandle = arg.connection;
                if ((connectionStatus & connection_connstatus.connection_completed) != 0)
                {
                    remote.ConnectionWaitEvent.Set();

                    log("New connection to remote device " + remote.Address.ToString());
                }

                // Parameters are recorded when the connection completes, when they change, or when
                // none have been recorded yet.
                if (((connectionStatus & connection_connstatus.connection_completed) != 0) ||
                    ((connectionStatus & connection_connstatus.connection_parameters_change) != 0) ||
                    remote.Parameters == null)
                {
                    remote.Parameters = new BleConnectionParameters(arg.conn_interval,
                                                                    arg.latency,
                                                                    arg.timeout);
                    log("Connection parameters set for remote device " + remote.Address.ToString());
                }
            }
            else
            {
                // A status event without the connected bit clears both handle and parameters, so
                // the next command reconnects.
                remote.ConnectionHandle = -1;
                remote.Parameters = null;

                log("Connection event with connected=0 for remote device " + remote.Address.ToString());
            }
        }

        protected override void ble_evt_attclient_procedure_completed(ble_msg_attclient_procedure_completed_evt_t arg)
        {
            base.ble_evt_attclient_procedure_completed(arg);
            // Stored for WaitForResult, which returns it as the outcome of the write or
            // read-by-type that just finished.
            RemoteOperationResult = (BLE_SL_RESPONSE_CODE)arg.result;
            RemoteOperationHandle = arg.chrhandle;
            m_WaitAttClientResponse.Set();
        }

        /// <summary>
        /// Write data to a device's characteristic
        /// </summary>
        public BLE_SL_RESPONSE_CODE WriteToRemoteCharacteristic(ulong address, TagHandle attHandle, byte[] data, bool confirmReceipt)
        {
            // Held across connect, send and wait so no other exchange can reset or consume the
            // shared wait handle in between.
            lock (connectionLock)
            {

                // Returns -1 when the connect attempts all fail, which is reported as NO_RESPONSE
                // below.
                int connection = EstablishConnectionIfNecessary(address);
                if (connection != -1)
                {
                    // Reset before sending so a signal left over from an earlier exchange is not
                    // taken as this command's answer.
                    m_WaitAttClientResponse.Reset();
                    // resp.result only says whether the adapter accepted the command; the device's
                    // own answer arrives later through the procedure-completed event.
                    ble_msg_attclient_attribute_write_rsp_t resp = ble_cmd_attclient_attribute_write(connection, (ushort)attHandle, data);

                    return WaitForResult((BLE_SL_RESPONSE_CODE)resp.result);
                }
                else
                {
                    return BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_NO_RESPONSE;
                }
            }
        }

        /// <summary>
        /// A non-zero immediate result is returned unchanged without waiting; only an accepted
        /// command waits, up to 5 s, for the code stored by the event handler.
        /// </summary>
        private BLE_SL_RESPONSE_CODE WaitForResult(BLE_SL_RESPONSE_CODE TransmissionResult)
        {
            // The caller resets the wait handle before sending, so an answer that arrives before
            // this wait starts is kept.
            BLE_SL_RESPONSE_CODE result = TransmissionResult;
            if (result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
            {
                // On timeout, whatever RemoteOperationResult held from an older exchange is
                // ignored and NO_RESPONSE is returned.
                if (!m_WaitAttClientResponse.WaitOne(5000))
                    return BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_NO_RESPONSE;
                result = RemoteOperationResult;
            }
            return result;
        }

        protected override void ble_evt_attclient_attribute_value(ble_msg_attclient_attribute_value_evt_t arg)
        {
            // The bytes and result are stored before the handle is set, so the waiting thread sees
            // both once it wakes.
            AttributeReadResult = arg.value;
            RemoteOperationResult = (BLE_SL_RESPONSE_CODE)arg.result;
            Debug.WriteLine("Read result: " + Enum.GetName(typeof(BLE_SL_RESPONSE_CODE), RemoteOperationResult));
            
            m_WaitAttClientResponse.Set();
        }

        /// <summary>
        /// Read data from a device's characteristic
        /// </summary>
        private byte[] ReadFromRemoteCharacteristic(ulong address, TagHandle attHandle)
        {
            lock (connectionLock)
            {
                string errors = "";
                for(int attempt = 0; attempt < 10; attempt++)
                {
                    int connection = EstablishConnectionIfNecessary(address);
                    // Gives up at once, since the connect routine has already made its own five
                    // attempts.
                    if (connection == -1) { break; }  //Couldn't connect
                    m_WaitAttClientResponse.Reset();
                    ble_msg_attclient_read_by_handle_rsp_t resp = ble_cmd_attclient_read_by_handle(connection, (ushort)attHandle);

                    int transmissionResult = (int)WaitForResult((BLE_SL_RESPONSE_CODE)resp.result);
                    // 0 is both BLE_SL_RESPONSE_CODES_OK and the adapter's success code, so the
                    // check covers both sources of result.
                    if (transmissionResult == 0)         //No Error
                    {
                        return AttributeReadResult;
                    }
                    else if (transmissionResult == (int)ble_error.ble_err_not_connected)
                    {
                        errors += "Attempt " + (attempt+1).ToString() + " - No connection to transmitter.\r\n";
                        // DropConnection clears the in-use flag and restarts scanning before the
                        // next attempt calls EstablishConnectionIfNecessary again.
                        DropConnection(address);
                    }
                    else
                    {
                        // Codes with no entry in the base class's error text table are logged with
                        // the same text as a lost connection.
                        if (m_ble_error2string.ContainsKey((ble_error)transmissionResult))
                        {
                            errors += "Attempt " + (attempt + 1).ToString() + " - Error reading data from transmitter: " + m_ble_error2string[(ble_error)transmissionResult] + "\r\n";
                        }
                        else
                        {
                            errors += "Attempt " + (attempt + 1).ToString() + " - No connection to transmitter.\r\n";
                        }

                        DropConnection(address);
                    }
                }
                if (errors != "")  Debug.WriteLine(errors);
                throw new BLEConnectionException("Failed to connect to transmitter!\r\n" + errors);
            }
        }

        /// <summary>
        /// Wait for indication, reads the data from a device characteristic
        /// </summary>
        public byte[] AwaitRemoteIndication()
        {    
            // Does not send anything or take connectionLock; the reset means only an
            // attribute-value event arriving after this call is returned, within the 5 s limit of
            // WaitForResult.
            m_WaitAttClientResponse.Reset();
            BLE_SL_RESPONSE_CODE transmissionResult = WaitForResult(BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK);
            
            if ((int)transmissionResult != 0)         //No Error
            {
                // Reported in four hex digits; e.g. a timeout gives 00A0.
                throw new BLEConnectionException("No indication from transmitter: "+((int)transmissionResult).ToString("X4"));
            }

            return AttributeReadResult;
        }

        /// <summary>
        /// Returns a connection handle for the address, or -1. Callers in this class already hold
        /// connectionLock, and the lock taken around Add is re-entrant for them.
        /// </summary>
        public int EstablishConnectionIfNecessary(ulong address)
        {
            SmartloadBleRemoteDevice remote = RemoteDevices.Find(d => d.Address == address);

            if (remote == null)
            {
                remote = new SmartloadBleRemoteDevice(address, -1);
                lock (connectionLock)
                {
                    RemoteDevices.Add(remote);
                }
            }

            // Set before any connect so the dispose worker, which skips in-use devices, cannot
            // close the link between connecting and using it; it stays set until DropConnection
            // clears it.
            remote.ConnectionInUse = true;

            // An existing handle is reused without checking that the link still answers; failures
            // then surface as error codes from the read or write.
            if (remote.IsConnected)
            {
                return remote.ConnectionHandle;
            }
            else
            {
                // Up to five attempts, each waiting ConnectionTimeout for the completed status
                // event that sets ConnectionWaitEvent.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    // Reset per attempt so a completion from an earlier attempt is not mistaken
                    // for this one.
                    remote.ConnectionWaitEvent.Reset();

                    ble_msg_gap_connect_direct_rsp_t resp = ble_cmd_gap_connect_direct(bd_addr.FromUInt64(address),
                                                                                       1,
                                                                                       100,
                                                                                       228,
                                                                                       300,
                                                                                       0);
                    if (resp.result == 0)
                    {
                        if (remote.ConnectionWaitEvent.WaitOne(ConnectionTimeout))
                        {
                            break;
                        }
                        else
                        {
                            log("Connection attempt timed out.");
                            continue;
                        }
                    }
                    else if (resp.result == (int)ble_error.ble_err_wrong_state)
                    {
                        remote.ConnectionWaitEvent.Reset();
                        ble_cmd_system_get_connections();
                        remote.ConnectionWaitEvent.WaitOne(ConnectionTimeout);
                        break;
                    }
                    else
                    {
                        log("Failed to connect - " + resp.result.ToString("X4"));
                        continue;
                    }
                }

                // Whatever the status events stored: -1 unless one reported this device connected.
                return remote.ConnectionHandle;
            }
        }

        /// <summary>
        /// Adds the DeviceInfo entry and sets OutstandingDeviceInfo before querying, so the entry
        /// exists even when the query fails, and later calls return it without querying again.
        /// </summary>
        private BleDeviceInfo FindCharacteristics(ulong address)
        {
            if (!DeviceInfo.ContainsKey(address))
            {
                OutstandingDeviceInfo = new BleDeviceInfo { DeviceAddress = address };
                DeviceInfo.Add(address, OutstandingDeviceInfo);

                // Uses the handle already stored for the device; this method does not connect.
                int connection = RemoteDevices.Find(d => d.Address == address).ConnectionHandle;

                if (connection == -1)
                {
                    return null;
                }

                m_WaitAttClientResponse.Reset();
                // Reads by type across the whole handle range 0x0001 to 0xFFFF using the GATT
                // characteristic declaration type 0x2803, sent least significant byte first.
                ble_msg_attclient_read_by_type_rsp_t resp = ble_cmd_attclient_read_by_type(connection,
                                                                                           0x0001,
                                                                                           0xFFFF,
                                                                                           new byte[] { 0x03, 0x28 });

                if (WaitForResult((BLE_SL_RESPONSE_CODE)resp.result) != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                {
                    return null;
                }
            }
            return DeviceInfo[address];
        }
        /// <summary>
        /// Releases rather than closes: clearing ConnectionInUse lets the dispose worker disconnect
        /// within about 500 ms. With no address every connected device is released. Scanning is
        /// restarted in both cases.
        /// </summary>
        public void DropConnection(ulong? address = null)
        {
            List<KeyValuePair<ulong, int>> connectionsToDrop = new List<KeyValuePair<ulong, int>>();

            if (!address.HasValue)
            {
                lock (connectionLock)
                {
                    foreach (SmartloadBleRemoteDevice device in RemoteDevices.Where(d => d.IsConnected == true))
                    {
                        device.ConnectionInUse = false;
                    }
                }
            }
            else
            {
                // The single-device lookup runs outside connectionLock, unlike the release-all
                // branch.
                SmartloadBleRemoteDevice device = RemoteDevices.Find(d => d.Address == address);

                if (device != null && device.IsConnected == true)
                {
                    device.ConnectionInUse = false;
                }
            }

            // Restarting scanning after each release lets advertising packets keep reaching
            // ble_evt_gap_scan_response once the command is done.
            StartScanning();
        }

        private void DoDisconnect(SmartloadBleRemoteDevice remoteDevice)
        {
            lock (connectionLock)
            {
                // Re-checked under the lock so a device that EstablishConnectionIfNecessary
                // claimed again is left connected.
                if (remoteDevice.ConnectionInUse || !remoteDevice.IsConnected)
                {
                    return;
                }
                ble_msg_connection_disconnect_rsp_t resp = ble_cmd_connection_disconnect(remoteDevice.ConnectionHandle);


                // Any other result leaves the handle unchanged, so the worker tries again on its
                // next pass.
                switch ((ble_error)resp.result)
                {
                    case ble_error.ble_err_success:
                    case ble_error.ble_err_not_connected:
                        // The link is gone from here on, so the next command connects afresh
                        // instead of using the handle before the disconnected event clears it.
                        remoteDevice.ConnectionHandle = -1;
                        break;
                }
            }
        }

        private void ConnectionDisposeWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Polls every 500 ms until cancelled, disconnecting each connected device whose in-use
            // flag has been cleared.
            BackgroundWorker worker = sender as BackgroundWorker;
            while (!worker.CancellationPending)
            {
                // Holding the lock while enumerating keeps RemoteDevices from changing during the
                // Where enumeration and keeps disconnects from interleaving with an exchange.
                lock (connectionLock)
                {
                    foreach (SmartloadBleRemoteDevice device in RemoteDevices.Where(d => (d.IsConnected && !d.ConnectionInUse)))
                    {
                        DoDisconnect(device);
                    }
                }

                Thread.Sleep(500);
            }
        }

        public void StartScanning()
        {
            lock (connectionLock)
            {
                // Up to five tries, each setting scan parameters, ending any running GAP
                // procedure, then starting discovery; failures after the fifth try are only
                // logged.
                for(int i=0;i<5;i++)
                {
                    ble_msg_gap_set_scan_parameters_rsp_t resp1 = ble_cmd_gap_set_scan_parameters(200, 200, 1);
                    if (resp1.result != 0)
                    {
                        log("Error setting scan parameters: " + resp1.ToString());
                        continue;
                    }

                    // Ending the current procedure first lets discovery start even if a scan was
                    // already running; its own result is not inspected.
                    ble_cmd_gap_end_procedure();
                    ble_msg_gap_discover_rsp_t resp = ble_cmd_gap_discover(1);
                    if (resp.result == 0)
                    {
                        return;
                    }
                    else if (resp.result == (int)ble_error.ble_err_wrong_state)
                    {
                        return;
                    }
                    else
                    {
                        log("Error starting GAP discovery: " + resp.ToString());
                        continue;
                    }
                }
            }
        }

        private void StopScanning()
        {
            lock (connectionLock)
            {
                ble_cmd_gap_end_procedure();
            }
        }
        #endregion

        #region Device commands
        /// <summary>
        /// Send a command to the transmitter
        /// </summary>
        public bool SendDeviceCommand(ulong address, BLE_SL_COMMANDS command, bool confirmReceipt, params byte[] commandArguments)
        {
            if(commandArguments.Length > 19)
            {
                throw new ArgumentException("BLE commands can only contain up to 19 bytes of argument");
            }

            byte[] finalCommand = new byte[commandArguments.Length + 1];
            finalCommand[0] = (byte)command;
            Array.Copy(commandArguments, 0, finalCommand, 1, commandArguments.Length);

            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, finalCommand, confirmReceipt);
            // The connection is released whatever the write returned.
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Send a command to the transmitter and wait for a response
        /// </summary>
        public bool SendDeviceGetCommand(ulong address, BLE_SL_COMMANDS command, out byte[] responseValue, params byte[] commandArguments)
        {
            if (commandArguments.Length > 19)
            {
                throw new ArgumentException("BLE commands can only contain up to 19 bytes of argument");
            }

            byte[] finalCommand = new byte[commandArguments.Length + 1];
            finalCommand[0] = (byte)command;
            Array.Copy(commandArguments, 0, finalCommand, 1, commandArguments.Length);

            BLE_SL_RESPONSE_CODE result = BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_NO_RESPONSE;
            for (int i = 0; i < 5; i++)
            {
                result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, finalCommand, true);

                if (result != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_NO_RESPONSE)
                {
                    break;
                }//else retry
            }

            if (result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
            {
                try
                {
                    responseValue = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
                    return true;
                }
                catch (BLEConnectionException)
                {
                }
                finally
                {
                    // Runs after the successful return and after the swallowed read exception
                    // alike.
                    DropConnection(address);
                }
            }
            else
            {
                DropConnection(address);
            }
            responseValue = new byte[] { };
            return false;
        }

        /// <summary>
        /// Reset peak to the present data
        /// </summary>
        public bool SendResetPeak(ulong address, bool resetOverload, bool confirmReceipt)
        {
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_RESET_PEAK }, confirmReceipt);

            if (resetOverload && result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
            {
                result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL, (byte)BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_RESET_OVERLOAD }, confirmReceipt);
            }
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Set device time to the current time
        /// </summary>
        public bool SetDeviceTimeToNow(ulong address, bool confirmReceipt)
        {
            return SetDeviceTime(address, DateTime.Now, confirmReceipt);
        }

        /// <summary>
        /// Set device time to the given time
        /// </summary>
        public bool SetDeviceTime(ulong address, DateTime time, bool confirmReceipt)
        {
            // Five bytes: the command, then Unix seconds most significant byte first; e.g.
            // 1,000,000,000 seconds becomes 0x3B 0x9A 0xCA 0x00.
            byte[] command = new byte[5];
            command[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_SET_TIME;
            WriteUInt32ToByteArray(command, 1, (uint)ToUnixTime(time));

            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, confirmReceipt);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Start or stop the device logging
        /// </summary>
        public bool SendStartStopLogging(ulong address, bool startLogging, bool confirmReceipt, string jobName)
        {
            // Layout is command, 1 or 0, then the job name as ASCII with no terminator; e.g. start
            // with "A1" gives {0x0E, 0x01, 0x41, 0x31}.
            byte[] command = new byte[jobName.Length + 2];
            command[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_START_STOP_LOGGING;
            command[1] = (byte)(startLogging ? 1 : 0);
            Encoding.ASCII.GetBytes(jobName).CopyTo(command, 2);

            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, confirmReceipt);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Set the device's name
        /// </summary>
        public bool SendSetName(ulong address, string newName, bool confirmReceipt)
        {
            // Layout is command, setting id, one byte per character (the low byte of each UTF-16
            // unit), then a trailing 0; e.g. "AB" gives {0x01, 0x00, 0x41, 0x42, 0x00}.
            byte[] command = new byte[newName.Length + 3];
            
            command[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_SET_SETTING;
            command[1] = (byte)BLE_SL_SETTINGS.BLE_SL_SETTING_NAME;

            for (int i = 0; i < newName.Length; i++)
            {
                command[i + 2] = (byte)newName[i];
            }

            command[newName.Length + 2] = 0;

            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, confirmReceipt);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Get the raw reading value (assumes unsigned short)
        /// </summary>
        public int GetRawValue(ulong address)
        {
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_GET_RAW_VALUE }, false);
            byte[] responseBytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
            DropConnection(address);
            return Int32FromByteArray(responseBytes, 0);
        }

        /// <summary>
        /// Get the transmitter hardware / firmware information
        /// </summary>
        public VersionInfo GetTransmitterVersionInfo(ulong address)
        {
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_GET_VERSION }, true);

            if (result != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
            {
                DropConnection(address);
                return null;
            }

            try
            {
                byte[] responseBytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
                return new VersionInfo
                {
                    SoftwareVersionMajor = responseBytes[0],
                    SoftwareVersionMinor = responseBytes[1],
                    HardwareVersion = responseBytes[2]
                };
            }
            catch (BLEConnectionException ex)
            {
                Debug.WriteLine("Error getting transmitter version: " + ex.Message);
                return null;
            }
            finally
            {
                // Runs after either return, so the connection is released on success and on
                // failure.
                DropConnection(address);
            }
        }
        #endregion

        /// <summary>
        /// Requests each of the ten points with {0xFF, 0x02, p}, retrying the write up to five
        /// times, then reads and parses the point. Returns null if any point's writes all fail or
        /// any read throws.
        /// </summary>
        public CalibrationData GetCalibrationData(ulong address)
        {
            CalibrationData data = new CalibrationData();
            try
            {
                byte[] getPointCommand = new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL, (byte)BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_GET_SETTING, 0x00 };

                for (int p = 0; p < 10; p++)
                {
                    getPointCommand[2] = (byte)(BLE_SL_INT_SETTINGS.BLE_SL_INT_SETTING_CALIBRATION_POINT_0 + p);
                    int attempts = 0;

                    while (attempts < 5)
                    {
                        BLE_SL_RESPONSE_CODE getCalPointResponse = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, getPointCommand, false);
                        if (getCalPointResponse == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                        {
                            break;
                        }
                        attempts++;
                    }

                    // attempts reaches 5 only when every write failed, since a success breaks out
                    // with attempts still below 5.
                    if (attempts == 5)
                    {
                        // Returning from inside the try still runs the finally block, so the
                        // connection is released.
                        return null;
                    }

                    byte[] pointBytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
                    data.Points[p] = CalibrationData.CalibrationPoint.FromByteArray(pointBytes);

                    Debug.WriteLine("Got point " + p.ToString() + " of 9");
                    //Break for a little while to disconnect
                    if (p == 5)
                    {
                        DropConnection(address);
                        Thread.Sleep(500);
                    }
                }
            }
            catch (BLEConnectionException ex)
            {
                Debug.WriteLine("Calibration retreival failed - " + ex.Message);
                return null;
            }
            finally
            {
                DropConnection(address);
            }
            return data;
        }

        /// <summary>
        /// Each point is 11 bytes: {0xFF, 0x01, p}, then RawValue and EngineeringValue as
        /// big-endian Int32s, with the engineering value cast to int so any fraction is dropped. A
        /// point whose five writes all fail stops the remaining points and gives false.
        /// </summary>
        public bool SendCalibrationData(ulong address, CalibrationData data)
        {
            try
            {
                int attempts = 0;

                for (int p = 0; p < 10; p++)
                {
                    byte[] sendPointCommand = new byte[11];

                    sendPointCommand[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL;
                    sendPointCommand[1] = (byte)BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_SET_SETTING;
                    sendPointCommand[2] = (byte)(BLE_SL_INT_SETTINGS.BLE_SL_INT_SETTING_CALIBRATION_POINT_0 + p);

                    WriteInt32ToByteArray(sendPointCommand, 3, data.Points[p].RawValue);
                    WriteInt32ToByteArray(sendPointCommand, 7, (int)data.Points[p].EngineeringValue);

                    attempts = 0;

                    while (attempts < 5)
                    {
                        BLE_SL_RESPONSE_CODE setCalPointResponse = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, sendPointCommand, false);
                        if (setCalPointResponse == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                        {
                            break;
                        }
                        attempts++;
                    }

                    if (attempts == 5)
                    {
                        // Thrown inside the try so the catch below turns it into a false return.
                        throw new BLEConnectionException("Failed to transmit calibration point.");
                    }
                }
            }
            catch (BLEConnectionException ex)
            {
                Debug.WriteLine("Calibration failed: " + ex.Message);
                return false;
            }
            finally
            {
                DropConnection(address);
            }
            return true;
        }

        #region File transfer

        public event EventHandler<AnnounceProgressEventArgs> AnnounceProgress;
        /// <summary>
        /// perc is -1 for messages with no measurable progress, otherwise a percentage between 0
        /// and 100.
        /// </summary>
        public class AnnounceProgressEventArgs : EventArgs
        {
            public double perc;
            public string message;
        }

        private void OnAnnounceProgress(double perc, string message)
        {
            if (AnnounceProgress != null)
            {
                AnnounceProgress(this, new AnnounceProgressEventArgs { perc = perc, message = message });
            }
        }
        public event EventHandler<FileListDownloadCompleteEventArgs> FileListDownloadComplete;
        /// <summary>
        /// files is null when listing failed, so subscribers must check it before use.
        /// </summary>
        public class FileListDownloadCompleteEventArgs : EventArgs
        {
            public List<string> files;
        }

        private void OnFileListDownloadComplete(List<string> strings)
        {
            if (FileListDownloadComplete != null)
            {
                FileListDownloadComplete(this, new FileListDownloadCompleteEventArgs { files = strings });
            }
        }

        /// <summary>
        /// Cuts at the first NUL; e.g. "LOG1.CSV" followed by two NUL bytes becomes "LOG1.CSV", and
        /// a buffer with no NUL is used whole.
        /// </summary>
        private string fileNameFromBytes(byte[] bytes)
        {
            string fileName = Encoding.ASCII.GetString(bytes);

            int nullPos = fileName.IndexOf('\0');

            if (nullPos > -1)
            {
                return fileName.Substring(0, nullPos);
            }
            else
            {
                return fileName;
            }
        }

        /// <summary>
        /// Collects file names from the device: GET_FILE_NAME with argument 1 is sent once, each
        /// ReadTag read gives one name, and GET_FILE_NAME with 0 follows every name. An empty reply
        /// or one starting with 0x00 ends the list.
        /// </summary>
        private void fileListGetter_DoWork(object sender, DoWorkEventArgs evtArgs)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // The address arrives as the boxed ulong passed to RunWorkerAsync.
            ulong Address = (ulong)evtArgs.Argument;
            int fileCount = 0;

            List<string> fileNames = new List<string>();

            OnAnnounceProgress(-1, "Loading file list...");
            try
            {
                BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(Address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_GET_FILE_NAME, 0x01 }, false);

                if (result != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                {
                    throw new BLEConnectionException("Error occurred getting file list - " + result.ToString());
                }

                while (!worker.CancellationPending)
                {
                    byte[] fileList = ReadFromRemoteCharacteristic(Address, TagHandle.ReadTag);

                    if (fileList.Length == 0 || fileList[0] == 0x00)
                    {
                        OnAnnounceProgress(-1, "Complete!");
                        break;
                    }
                    else
                    {
                        fileNames.Add(fileNameFromBytes(fileList));
                    }

                    fileCount++;

                    result = WriteToRemoteCharacteristic(Address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_GET_FILE_NAME, 0x00 }, false);

                    if (result != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                    {
                        throw new BLEConnectionException("Error occurred getting file list - " + result.ToString());
                    }

                }
            }
            catch (BLEConnectionException ex)
            {
                Debug.WriteLine(ex.Message);
                // A null list tells subscribers the listing failed; the finally block still
                // releases the connection.
                OnFileListDownloadComplete(null);
                return;
            }
            finally
            {
                DropConnection(Address);
            }

            // Checked after the loop: a cancelled listing sends CANCEL_DOWNLOAD to the device and
            // raises no completion event.
            if (worker.CancellationPending)
            {
                SendCancelDownload(Address);
            }
            else
            {
                OnFileListDownloadComplete(fileNames);
            }
        }

        /// <summary>
        /// Get the list of files on the device
        /// </summary>
        public bool GetFileListing(uint firstPart, uint numParts, ulong Address, bool confirmReceipt)
        {
            if (FileWorker != null && FileWorker.IsBusy)
            {
                FileWorker.CancelAsync();
            }
            FileWorker = new BackgroundWorker();
            FileWorker.WorkerSupportsCancellation = true;
            FileWorker.DoWork += new DoWorkEventHandler(fileListGetter_DoWork);
            FileWorker.RunWorkerAsync(Address);
            return true;
        }

        /// <summary>
        /// Uses the same worker replacement as GetFileListing; the name and address travel as a
        /// Tuple, and the bytes arrive through FileDownloadComplete.
        /// </summary>
        public void GetFile(string filename, ulong address)
        {
            if (FileWorker != null && FileWorker.IsBusy)
            {
                FileWorker.CancelAsync();
            }
            FileWorker = new BackgroundWorker();
            FileWorker.WorkerSupportsCancellation = true;
            FileWorker.DoWork += new DoWorkEventHandler(fileGetter_DoWork);
            Tuple<string, ulong> commandParams = new Tuple<string, ulong>(filename, address);
            FileWorker.RunWorkerAsync(commandParams);
        }

        private byte[] makeCommand_StartDownload(string fileName, uint offset = 0)
        {
            // Command byte, four offset bytes, the ASCII name, and a final byte left at 0 by
            // allocation, which acts as the name terminator.
            byte[] array = new byte[5 + fileName.Length + 1];

            array[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_START_FILE_DOWNLOAD;

            // The offset goes least significant byte first, unlike the big-endian helpers; e.g.
            // offset 300 (0x12C) gives 0x2C 0x01 0x00 0x00.
            for (int i = 1; i < 5; i++)
            {
                array[i] = (byte)(offset & 0xFF);
                offset >>= 8;
            }

            Encoding.ASCII.GetBytes(fileName).CopyTo(array, 5);

            return array;
        }

        /// <summary>
        /// Requests the next part with a bare DOWNLOAD_FILE_PART byte and reads it; on a failed
        /// write or read it returns false with an empty array and leaves the connection marked in
        /// use.
        /// </summary>
        private bool ReadFilePart(ulong address, out byte[] bytes)
        {
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_DOWNLOAD_FILE_PART }, false);

            if (result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
            {
                try
                {
                    bytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
                    return true;
                }
                catch (BLEConnectionException ex)
                {
                    Debug.WriteLine("Error occurred requesting file part - " + ex.Message);
                }
            }
            else
            {
                Debug.WriteLine("Error occurred requesting file part - " + result.ToString());
            }
            bytes = new byte[] { };
            return false;
        }

        /// <summary>
        /// Sends START_FILE_DOWNLOAD and reads the first four reply bytes as a big-endian length. A
        /// failed write or read, a reply under 4 bytes or a negative length all give fileLength -1,
        /// release the connection and return false.
        /// </summary>
        private bool StartFileDownload(ulong address, string fileName, out int fileLength, uint offset = 0)
        {

            byte[] command = makeCommand_StartDownload(fileName, offset);

            try
            {
                BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, false);

                if (result != BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                {
                    throw new BLEConnectionException("Error occurred getting file - " + result.ToString());
                }

                byte[] lengthBytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);

                if (lengthBytes == null || lengthBytes.Length < 4)
                {
                    throw new BLEConnectionException("Error occurred getting file - invalid file length response.");
                }

                fileLength = Int32FromByteArray(lengthBytes, 0);

                if (fileLength < 0)
                {
                    throw new BLEConnectionException("Error occurred getting file - invalid file length " + fileLength.ToString() + ".");
                }

            }
            catch (BLEConnectionException ex)
            {
                Debug.WriteLine(ex.Message);
                Debug.WriteLine("Failed to initiate file download.");
                fileLength = -1;
                DropConnection(address);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Downloads one file into a buffer sized from the announced length, reading parts until
        /// the byte count reaches it or the worker is cancelled, and resumes from a rewound offset
        /// after a failed part.
        /// </summary>
        private void fileGetter_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            Tuple<string, ulong> commandParams = (Tuple<string, ulong>)e.Argument;

            string fileName = commandParams.Item1;
            ulong address = commandParams.Item2;

            int fileLength = -1;
            int startSize = 0;

            byte[] fileContents = new byte[] { };

            OnAnnounceProgress(-1, "Starting download...");

            // Up to five starts, 20 ms apart; if all fail, fileLength stays -1, the loop below
            // never runs, and 0 != -1 reports the download as failed.
            for (int attempts = 0; attempts < 5; attempts++)
            {
                if (StartFileDownload(address, fileName, out fileLength))
                {
                    fileContents = new byte[fileLength];
                    Debug.WriteLine("Downloading file with length " + fileLength);
                    break;
                }
                Thread.Sleep(20);
            }

            while ((startSize < fileLength) && (!worker.CancellationPending))
            {
                // Progress before this part; e.g. 512 of 2048 bytes gives 25.
                double percentage = 100 * (startSize / (double)fileLength);

                byte[] bytesRead;
                if (ReadFilePart(address, out bytesRead))
                {
                    // Clamped so a last part longer than the remaining space cannot overrun the
                    // buffer; e.g. 20 bytes read with 12 remaining copies 12.
                    int transferBytes = Math.Min(bytesRead.Length, fileLength - startSize);
                    Array.Copy(bytesRead, 0, fileContents, startSize, transferBytes);
                    startSize += transferBytes;

                    OnAnnounceProgress(percentage, "Downloading file, please wait...");
                }
                else
                {
                    OnAnnounceProgress(percentage, "Communication failed.  Attempting to resume download...");
                    // Steps back 100 bytes, not below 0, and restarts the download from that
                    // offset, so the resumed transfer overlaps what was already received.
                    startSize = Math.Max(startSize - 100, 0);
                    int thisFileLength;
                    int attempt = 0;
                    // Retries every 200 ms until a restart succeeds or the worker is cancelled;
                    // there is no attempt limit.
                    while(!worker.CancellationPending)
                    {
                        attempt++;
                        if (StartFileDownload(address, fileName, out thisFileLength, (uint)startSize))
                        {
                            // If the restarted download reports a different length, fileLength -1
                            // ends the main loop and the result is reported as failed.
                            if (thisFileLength != fileLength)
                            {
                                fileLength = -1;
                            }
                            break; //Connected - Continue downloading
                        }
                        else
                        {
                            OnAnnounceProgress(percentage, "Attempting to resume download... ("+attempt+" retries.)");
                            Thread.Sleep(200);
                        }
                    }
                }
            }
            if (worker.CancellationPending)
            {
                OnAnnounceProgress(-1, "Download cancelled");
                SendCancelDownload(address);
            }
            else
            {
                // Complete only when the byte count equals the announced length exactly.
                if (startSize != fileLength)
                {
                    OnAnnounceProgress(-1, "Download failed");
                }
                else
                {
                    OnAnnounceProgress(100, "Download complete!");
                    OnFileDownloadComplete(fileContents);
                }
            }
            DropConnection(address);
        }

        public event EventHandler<FileDownloadCompleteEventArgs> FileDownloadComplete;
        public class FileDownloadCompleteEventArgs : EventArgs
        {
            public byte[] fileBytes;
        }

        private void OnFileDownloadComplete(byte[] fileBytes)
        {
            if (FileDownloadComplete != null)
            {
                FileDownloadComplete(this, new FileDownloadCompleteEventArgs { fileBytes = fileBytes });
            }
        }

        /// <summary>
        /// Only requests cancellation of the current worker, which sends CANCEL_DOWNLOAD to the
        /// device once it notices; always returns true.
        /// </summary>
        public bool CancelDownload(ulong address, bool confirmReceipt)
        {
            if (FileWorker != null)
            {
                FileWorker.CancelAsync();
            }
            return true;
        }

        /// <summary>
        /// Up to five confirmed writes, 50 ms apart; the finally block releases the connection on
        /// every path, including an exception from the write.
        /// </summary>
        private bool SendCancelDownload(ulong address)
        {
            byte[] cancelCommand = new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_CANCEL_DOWNLOAD };

            try
            {
                for (int i = 0; i < 5; i++)
                {
                    BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, cancelCommand, true);
                    if (result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK)
                    {
                        return true;
                    }
                    Thread.Sleep(50);
                }
            }
            finally
            {
                DropConnection(address);
            }
            return false;
        }

        public bool DeleteFile(string fileName, ulong address, bool confirmReceipt)
        {
            byte[] command = new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_DELETE_FILE };

            // Appends the ASCII name and a NUL terminator; e.g. "A.TXT" gives a 7-byte payload.
            command = command.Concat(Encoding.ASCII.GetBytes(fileName + "\0")).ToArray();

            try
            {
                BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, confirmReceipt);
                return (result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK);
            }
            finally
            {
                DropConnection(address);
            }
        }
        #endregion


        #region Diagnostics

        public bool RebootToBootLoader(ulong address)
        {
            // Sends {0xFF, 0x03} without confirmation and without calling DropConnection, so the
            // device stays marked in use and the dispose worker leaves its connection open.
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { (byte)BLE_SL_COMMANDS.BLE_SL_CMD_INTERNAL, (byte)BLE_SL_INT_COMMANDS.BLE_SL_INT_CMD_REBOOT_TO_BOOTLOADER }, false);

            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }
        #endregion

        #region Service Attributes

        public bool SetCellPower(ulong address, bool powerOn, bool confirmReceipt)
        {
            // Sends {0x03, 1 or 0} without confirmation, then releases the connection.
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] { 
                                                                                                                 (byte)BLE_SL_COMMANDS.BLE_SL_CMD_SET_POWER, 
                                                                                                                 (byte)(powerOn ? 1 : 0) }, 
                                                                      false);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        /// <summary>
        /// Writes GET_SETTING for the group name, releases, then reads ReadTag, which reconnects if
        /// the dispose worker closed the link in between; the reply is decoded as ASCII without
        /// trimming NUL bytes.
        /// </summary>
        public string GetGroupName(ulong address)
        {
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] {
                                                                                                             (byte)BLE_SL_COMMANDS.BLE_SL_CMD_GET_SETTING,
                                                                                                             (byte)BLE_SL_SETTINGS.BLE_SL_SETTING_GROUP_NAME },
                                                                      true);
            DropConnection(address);
            byte[] responseBytes = ReadFromRemoteCharacteristic(address, TagHandle.ReadTag);
            DropConnection(address);
            return Encoding.ASCII.GetString(responseBytes);
        }

        public bool SendToggleTare(ulong address, bool setTare, bool confirmReceipt, uint originalSenderAddress)
        {
            Debug.WriteLine("Toggle Tare");
            // Payload {0x01, 0x02, 1 or 0, 0, 0, 0}, written with confirmation.
            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, new byte[] {
                                                                                                             (byte)BLE_SL_COMMANDS.BLE_SL_CMD_SET_SETTING,
                                                                                                             (byte)BLE_SL_SETTINGS.BLE_SL_SETTING_ZERO,
                                                                                                             (byte)(setTare ? 1 : 0),
                                                                                                             0,
                                                                                                             0,
                                                                                                             0},
                                                                      true);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }

        public bool SetGroupName(ulong address, string groupName, bool confirmReceipt)
        {
            // Same layout as SendSetName with setting id 0x03: command, id, one byte per
            // character, trailing 0.
            byte[] command = new byte[groupName.Length + 3];

            command[0] = (byte)BLE_SL_COMMANDS.BLE_SL_CMD_SET_SETTING;
            command[1] = (byte)BLE_SL_SETTINGS.BLE_SL_SETTING_GROUP_NAME;

            for (int i = 0; i < groupName.Length; i++)
            {
                command[i + 2] = (byte)groupName[i];
            }

            command[groupName.Length + 2] = 0;

            BLE_SL_RESPONSE_CODE result = WriteToRemoteCharacteristic(address, TagHandle.WriteTag, command, confirmReceipt);
            DropConnection(address);
            return result == BLE_SL_RESPONSE_CODE.BLE_SL_RESPONSE_CODES_OK;
        }
        #endregion

        #region Administrative functions

        private SmartloadBleRemoteDevice GetRemoteByConnection(int connectionHandle)
        {
            // Returns the first device holding this handle, or null; passing -1 would match any
            // unconnected device.
            return RemoteDevices.Where(delegate(SmartloadBleRemoteDevice device)
                                            {
                                                return device.ConnectionHandle == connectionHandle;
                                            }).FirstOrDefault();
        }

        #endregion

        #region ByteArrayManipulation

        /// <summary>
        /// Big-endian, most significant byte first; e.g. 0x01020304 writes 01 02 03 04 starting at
        /// offset.
        /// </summary>
        private void WriteUInt32ToByteArray(byte[] array, int offset, uint value)
        {
            array[offset] = (byte)((value >> 24) & 0xFF);
            array[offset + 1] = (byte)((value >> 16) & 0xFF);
            array[offset + 2] = (byte)((value >> 8) & 0xFF);
            array[offset + 3] = (byte)((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Same layout for signed values, which write their two's-complement bytes; e.g. -1 gives
        /// FF FF FF FF.
        /// </summary>
        private void WriteInt32ToByteArray(byte[] array, int offset, int value)
        {
            array[offset] = (byte)((value >> 24) & 0xFF);
            array[offset + 1] = (byte)((value >> 16) & 0xFF);
            array[offset + 2] = (byte)((value >> 8) & 0xFF);
            array[offset + 3] = (byte)((value >> 0) & 0xFF);
        }

        /// <summary>
        /// Read a int from the given offset of the byte array
        /// </summary>
        private int Int32FromByteArray(byte[] array, int offset)
        {
            // Big-endian; the first byte shifts into bit 31, so FF FF FF FF decodes to -1. offset
            // + 3 must lie inside the array or the indexer throws.
            return ((array[offset] << 24) | 
                            (array[offset + 1] << 16) | 
                            (array[offset + 2] << 8) | 
                            (array[offset + 3] << 0));
        }

        /// <summary>
        /// Read a uint from the given offset of the byte array
        /// </summary>
        private uint UInt32FromByteArray(byte[] array, int offset)
        {
            // Unsigned counterpart, so FF FF FF FF gives 4294967295.
            return (((uint)array[offset] << 24) | 
                    ((uint)array[offset + 1] << 16) | 
                    ((uint)array[offset + 2] << 8) | 
                    ((uint)array[offset + 3] <<0));
        }
        #endregion

        #region TimeStamps

        public DateTime FromUnixTime(long unixTime)
        {
            // Adds the seconds to the Unix epoch and returns a UTC DateTime; e.g. 86400 gives one
            // day after the epoch.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        public long ToUnixTime(DateTime time)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Subtraction ignores DateTime.Kind, so a local time counts seconds in its own
            // wall-clock terms; the cast drops fractional seconds.
            return (uint)(time - epoch).TotalSeconds;
        }
        #endregion
    }
}
