/*
 * Frames BGAPI packets over a serial port: a 4-byte header carries an 11-bit payload length, a
 * class and a message id, and the top bit of the first byte marks an event. Open starts a
 * background reader that cuts the incoming bytes into whole packets. Events go through
 * DispatchEvent to protected virtual handlers for a subclass to override, and any other packet
 * goes to the waiting command. Each ble_cmd_ method packs its arguments low byte first and calls
 * send, which holds a lock so only one command is outstanding. Open must come before any command,
 * and Close stops the reader before it closes the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace BgApiDriver
{
    /// <summary>
    /// BGAPI over a serial port to a BLED112 dongle. Commands wait for their response; events are
    /// decoded on the reader thread and handed to the protected virtual handlers.
    /// </summary>
    public class BgApi
    {
        #region Protocol types

        /// <summary>
        /// Known result codes, keyed to their text in m_ble_error2string.
        /// </summary>
        public enum ble_error
        {
            ble_err_success = 0x0000,
            ble_err_invalid_param = 0x0180,
            ble_err_wrong_state = 0x0181,
            ble_err_timeout = 0x0185,
            ble_err_not_connected = 0x0186
        }

        public enum gap_ad_types
        {
            gap_ad_type_none = 0,
            gap_ad_type_flags = 1,
            gap_ad_type_services_16bit_more = 2,
            gap_ad_type_services_16bit_all = 3,
            gap_ad_type_services_32bit_more = 4,
            gap_ad_type_services_32bit_all = 5,
            gap_ad_type_services_128bit_more = 6,
            gap_ad_type_services_128bit_all = 7,
            gap_ad_type_localname_short = 8,
            gap_ad_type_localname_complete = 9,
            gap_ad_type_txpower = 10
        }

        /// <summary>
        /// Each value is a single bit, so several can be combined into one value.
        /// </summary>
        [Flags]
        public enum connection_connstatus
        {
            connection_connected = 1,
            connection_encrypted = 2,
            connection_completed = 4,
            connection_parameters_change = 8
        }

        /// <summary>
        /// Each response type adds only its own type to BgApiResponse, except that
        /// ble_cmd_system_address_get also fills address; other values must be read from Data.
        /// </summary>
        public class ble_msg_system_address_get_rsp_t : BgApiResponse { public bd_addr address; }
        public class ble_msg_system_get_connections_rsp_t : BgApiResponse { }
        public class ble_msg_gap_set_scan_parameters_rsp_t : BgApiResponse { }
        public class ble_msg_gap_discover_rsp_t : BgApiResponse { }
        public class ble_msg_gap_end_procedure_rsp_t : BgApiResponse { }
        public class ble_msg_gap_connect_direct_rsp_t : BgApiResponse { }
        public class ble_msg_connection_disconnect_rsp_t : BgApiResponse { }
        public class ble_msg_attclient_attribute_write_rsp_t : BgApiResponse { }
        public class ble_msg_attclient_read_by_handle_rsp_t : BgApiResponse { }
        public class ble_msg_attclient_read_by_type_rsp_t : BgApiResponse { }

        /// <summary>
        /// DispatchEvent fills the event types from the packet payload; Data keeps the whole
        /// packet, header included.
        /// </summary>
        public class ble_msg_connection_status_evt_t : BgApiEvent
        {
            public byte connection;
            public byte flags;
            public bd_addr address;
            public ushort conn_interval;
            public ushort timeout;
            public ushort latency;
        }

        public class ble_msg_connection_disconnected_evt_t : BgApiEvent
        {
            public byte connection;
        }

        public class ble_msg_gap_scan_response_evt_t : BgApiEvent
        {
            public sbyte rssi;
            public byte packet_type;
            public bd_addr sender;
            public byte[] data;
        }

        public class ble_msg_attclient_procedure_completed_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort chrhandle;
        }

        public class ble_msg_attclient_attribute_value_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort atthandle;
            public byte[] value;
        }

        #endregion

        /// <summary>
        /// How long a command waits for its response before it throws BgApiException.
        /// </summary>
        private const int COMMAND_TIMEOUT_MS = 2000;

        protected Dictionary<ble_error, string> m_ble_error2string = new Dictionary<ble_error, string>
        {
            { ble_error.ble_err_success, "No error" },
            { ble_error.ble_err_invalid_param, "Command contained invalid parameter" },
            { ble_error.ble_err_wrong_state, "Device is in wrong state to receive command" },
            { ble_error.ble_err_timeout, "Command or procedure failed due to timeout" },
            { ble_error.ble_err_not_connected, "Connection handle passed to command is not a valid handle" }
        };

        private SerialPort m_port;
        private Thread m_reader;
        /// <summary>
        /// The reader thread reads this on every pass, and volatile makes sure it sees the false
        /// that Close writes.
        /// </summary>
        private volatile bool m_running;
        /// <summary>
        /// Serialises send, so a second command waits until the first has its response or times
        /// out; the single m_response slot depends on this.
        /// </summary>
        private readonly object m_commandLock = new object();
        /// <summary>
        /// The reader sets this for each response packet; being auto-reset, each Set wakes one
        /// wait, and send waits again when the packet was for another command.
        /// </summary>
        private readonly AutoResetEvent m_responseReceived = new AutoResetEvent(false);
        /// <summary>
        /// Latest non-event packet, header included, written only by the reader thread.
        /// </summary>
        private byte[] m_response;

        public BgApi(string comPort)
        {
            m_port = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
            // The short timeout makes the reader's Read return every 100 ms when idle, so it
            // notices m_running going false and Close's Join finishes within about that time.
            m_port.ReadTimeout = 100;
        }

        public virtual void Open()
        {
            // The port opens and m_running is set before the reader starts, so the reader's loop
            // does not exit on its first check.
            m_port.Open();
            m_running = true;
            m_reader = new Thread(ReadPackets);
            m_reader.IsBackground = true;
            m_reader.Start();
        }

        public virtual void Close()
        {
            m_running = false;
            // Skipping Join when Close runs on the reader thread, as from an event handler, keeps
            // that thread from waiting on itself.
            if (m_reader != null && m_reader != Thread.CurrentThread)
            {
                m_reader.Join();
            }
            m_port.Close();
        }

        protected void log(string msg)
        {
            Debug.WriteLine(msg);
        }

        #region Commands

        public ble_msg_system_address_get_rsp_t ble_cmd_system_address_get()
        {
            ble_msg_system_address_get_rsp_t rsp = send<ble_msg_system_address_get_rsp_t>(0, 2, -1);
            // The address sits at the start of the response payload, offset 4 in Data; with
            // resultOffset -1 the result field is left unset.
            rsp.address = ReadAddress(rsp.Data, 4);
            return rsp;
        }

        protected ble_msg_system_get_connections_rsp_t ble_cmd_system_get_connections()
        {
            return send<ble_msg_system_get_connections_rsp_t>(0, 6, -1);
        }

        protected ble_msg_gap_set_scan_parameters_rsp_t ble_cmd_gap_set_scan_parameters(int scan_interval, int scan_window, int active)
        {
            // The payload is five bytes: interval and window, each low byte first, then the active
            // flag; an interval of 0x0190 goes out as 90 01.
            return send<ble_msg_gap_set_scan_parameters_rsp_t>(6, 7, 0, Lo(scan_interval), Hi(scan_interval), Lo(scan_window), Hi(scan_window), (byte)active);
        }

        protected ble_msg_gap_discover_rsp_t ble_cmd_gap_discover(int mode)
        {
            return send<ble_msg_gap_discover_rsp_t>(6, 2, 0, (byte)mode);
        }

        protected ble_msg_gap_end_procedure_rsp_t ble_cmd_gap_end_procedure()
        {
            return send<ble_msg_gap_end_procedure_rsp_t>(6, 4, 0);
        }

        protected ble_msg_gap_connect_direct_rsp_t ble_cmd_gap_connect_direct(bd_addr address, int addr_type, int conn_interval_min, int conn_interval_max, int timeout, int latency)
        {
            // Fifteen bytes: six address bytes, the address type at 6, then four 16-bit values low
            // byte first at 7-8, 9-10, 11-12 and 13-14, in the order min interval, max interval,
            // timeout, latency.
            byte[] payload = new byte[15];
            Array.Copy(address.Address, payload, 6);
            payload[6] = (byte)addr_type;
            int[] values = { conn_interval_min, conn_interval_max, timeout, latency };
            for (int i = 0; i < values.Length; i++)
            {
                payload[7 + 2 * i] = Lo(values[i]);
                payload[8 + 2 * i] = Hi(values[i]);
            }
            return send<ble_msg_gap_connect_direct_rsp_t>(6, 3, 0, payload);
        }

        protected ble_msg_connection_disconnect_rsp_t ble_cmd_connection_disconnect(int connection)
        {
            // Responses to connection and attclient commands start with the connection byte, hence
            // resultOffset 1: for connection 3 the packet is 00 01 03 00 03, and the result is
            // read from Data[5] and Data[6].
            return send<ble_msg_connection_disconnect_rsp_t>(3, 0, 1, (byte)connection);
        }

        protected ble_msg_attclient_attribute_write_rsp_t ble_cmd_attclient_attribute_write(int connection, ushort atthandle, byte[] data)
        {
            // Layout: connection, handle low byte then high, a one-byte length, then the data.
            byte[] payload = new byte[4 + data.Length];
            payload[0] = (byte)connection;
            payload[1] = Lo(atthandle);
            payload[2] = Hi(atthandle);
            payload[3] = (byte)data.Length;
            data.CopyTo(payload, 4);
            return send<ble_msg_attclient_attribute_write_rsp_t>(4, 5, 1, payload);
        }

        protected ble_msg_attclient_read_by_handle_rsp_t ble_cmd_attclient_read_by_handle(int connection, ushort chrhandle)
        {
            return send<ble_msg_attclient_read_by_handle_rsp_t>(4, 4, 1, (byte)connection, Lo(chrhandle), Hi(chrhandle));
        }

        protected ble_msg_attclient_read_by_type_rsp_t ble_cmd_attclient_read_by_type(int connection, int start, int end, byte[] uuid)
        {
            // Layout: connection, start and end handles each low byte first, a one-byte UUID
            // length, then the UUID bytes as given.
            byte[] payload = new byte[6 + uuid.Length];
            payload[0] = (byte)connection;
            payload[1] = Lo(start);
            payload[2] = Hi(start);
            payload[3] = Lo(end);
            payload[4] = Hi(end);
            payload[5] = (byte)uuid.Length;
            uuid.CopyTo(payload, 6);
            return send<ble_msg_attclient_read_by_type_rsp_t>(4, 2, 1, payload);
        }

        /// <summary>
        /// Sends one command and waits for the response with the same class and id. resultOffset is
        /// where the response payload holds its result, or -1 where it has none.
        /// </summary>
        private T send<T>(byte classId, byte messageId, int resultOffset, params byte[] payload) where T : BgApiResponse, new()
        {
            // Byte 0 holds bits 8 to 10 of the payload length with the event bit clear, and byte 1
            // holds the low eight bits; a 300-byte payload gives 01 2C.
            byte[] packet = new byte[4 + payload.Length];
            packet[0] = (byte)((payload.Length >> 8) & 0x07);
            packet[1] = (byte)payload.Length;
            packet[2] = classId;
            packet[3] = messageId;
            payload.CopyTo(packet, 4);

            lock (m_commandLock)
            {
                // Clearing and resetting before the write means only a packet that arrives after
                // this command went out can end the wait.
                m_response = null;
                m_responseReceived.Reset();
                m_port.Write(packet, 0, packet.Length);

                DateTime deadline = DateTime.Now.AddMilliseconds(COMMAND_TIMEOUT_MS);
                // A response for another class or id is passed over and the wait resumes on the
                // remaining time; the deadline is fixed, so repeated wrong packets cannot stretch
                // it past 2 s.
                while (m_response == null || m_response[2] != classId || m_response[3] != messageId)
                {
                    TimeSpan left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero || !m_responseReceived.WaitOne(left))
                    {
                        throw new BgApiException("No response from the BGAPI device to command " + classId + "/" + messageId);
                    }
                }

                // Data is the whole response packet, so result offsets count from the payload
                // start plus the 4-byte header.
                T rsp = new T { Data = m_response };
                if (resultOffset >= 0)
                {
                    rsp.result = ReadUInt16(m_response, 4 + resultOffset);
                }
                return rsp;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// These handlers run on the reader thread, so a command sent from inside one cannot get
        /// its response until the handler returns, and it times out.
        /// </summary>
        protected virtual void ble_evt_connection_status(ble_msg_connection_status_evt_t arg)
        {
        }

        protected virtual void ble_evt_connection_disconnected(ble_msg_connection_disconnected_evt_t arg)
        {
        }

        protected virtual void ble_evt_gap_scan_response(ble_msg_gap_scan_response_evt_t arg)
        {
        }

        protected virtual void ble_evt_attclient_procedure_completed(ble_msg_attclient_procedure_completed_evt_t arg)
        {
        }

        protected virtual void ble_evt_attclient_attribute_value(ble_msg_attclient_attribute_value_evt_t arg)
        {
        }

        private void DispatchEvent(byte[] p)
        {
            const int PAYLOAD = 4;
            // The key is the class in the high byte and the id in the low one: class 3, id 4 gives
            // 0x0304. Events with any other key are dropped without a call.
            switch (p[2] << 8 | p[3])
            {
                case 0x0300:
                    // Status payload: connection, flags and six address bytes at +2 to +7; byte +8
                    // is not read, and the three words follow at +9, +11 and +13.
                    ble_evt_connection_status(new ble_msg_connection_status_evt_t
                    {
                        Data = p,
                        connection = p[PAYLOAD],
                        flags = p[PAYLOAD + 1],
                        address = ReadAddress(p, PAYLOAD + 2),
                        conn_interval = ReadUInt16(p, PAYLOAD + 9),
                        timeout = ReadUInt16(p, PAYLOAD + 11),
                        latency = ReadUInt16(p, PAYLOAD + 13)
                    });
                    break;
                case 0x0304:
                    ble_evt_connection_disconnected(new ble_msg_connection_disconnected_evt_t { Data = p, connection = p[PAYLOAD] });
                    break;
                case 0x0600:
                    // rssi is taken as signed, bytes +8 and +9 are not read, and the advertising
                    // data is the length-prefixed array at +10.
                    ble_evt_gap_scan_response(new ble_msg_gap_scan_response_evt_t
                    {
                        Data = p,
                        rssi = (sbyte)p[PAYLOAD],
                        packet_type = p[PAYLOAD + 1],
                        sender = ReadAddress(p, PAYLOAD + 2),
                        data = ReadArray(p, PAYLOAD + 10)
                    });
                    break;
                case 0x0401:
                    // The result is read from payload +1, after the connection byte, and the
                    // handle follows at +3.
                    ble_evt_attclient_procedure_completed(new ble_msg_attclient_procedure_completed_evt_t
                    {
                        Data = p,
                        connection = p[PAYLOAD],
                        result = ReadUInt16(p, PAYLOAD + 1),
                        chrhandle = ReadUInt16(p, PAYLOAD + 3)
                    });
                    break;
                case 0x0405:
                    // Byte +3 is not read; the value is the length-prefixed array at +4.
                    ble_evt_attclient_attribute_value(new ble_msg_attclient_attribute_value_evt_t
                    {
                        Data = p,
                        connection = p[PAYLOAD],
                        atthandle = ReadUInt16(p, PAYLOAD + 1),
                        value = ReadArray(p, PAYLOAD + 4)
                    });
                    break;
            }
        }

        #endregion

        #region Reader

        /// <summary>
        /// Owns all reads from the port and runs until m_running is false or the port fails,
        /// keeping partial packets in buffer across reads.
        /// </summary>
        private void ReadPackets()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[256];
            while (m_running)
            {
                int count;
                try
                {
                    count = m_port.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means no data came in the last 100 ms; the loop goes round to
                    // check m_running again.
                    continue;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
                {
                    log("BGAPI port read failed: " + ex.Message);
                    // The thread ends here, so later commands get no response and throw
                    // BgApiException at their deadline.
                    break;
                }
                for (int i = 0; i < count; i++)
                {
                    buffer.Add(chunk[i]);
                }

                // Cuts out as many whole packets as the buffer holds: a header of 80 02 03 04
                // means 2 payload bytes, so 6 bytes must be present. Bytes of an unfinished packet
                // stay for the next read.
                while (buffer.Count >= 4 && buffer.Count >= 4 + ((buffer[0] & 0x07) << 8 | buffer[1]))
                {
                    int length = 4 + ((buffer[0] & 0x07) << 8 | buffer[1]);
                    byte[] packet = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);

                    // Bit 7 of byte 0 marks an event, which is decoded and handled right here on
                    // this thread.
                    if ((packet[0] & 0x80) != 0)
                    {
                        DispatchEvent(packet);
                    }
                    else
                    {
                        // m_response is set before the signal, so the woken send finds the packet
                        // already in place; a response nobody waits for is overwritten by the
                        // next.
                        m_response = packet;
                        m_responseReceived.Set();
                    }
                }
            }
        }

        #endregion

        #region Decoding

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            // Low byte first: bytes 34 12 give 0x1234.
            return (ushort)(data[offset] | data[offset + 1] << 8);
        }

        private static bd_addr ReadAddress(byte[] data, int offset)
        {
            bd_addr address = new bd_addr();
            Array.Copy(data, offset, address.Address, 0, address.Length);
            return address;
        }

        /// <summary>
        /// A uint8array: one length byte, then the bytes.
        /// </summary>
        private static byte[] ReadArray(byte[] data, int offset)
        {
            // With data[offset] = 3, the three bytes from offset+1 are returned; a zero length
            // gives an empty array.
            byte[] array = new byte[data[offset]];
            Array.Copy(data, offset + 1, array, 0, array.Length);
            return array;
        }

        private static byte Lo(int value)
        {
            // Lo and Hi give the two bytes of the low 16 bits, so 0x1234 gives 34 and 12; higher
            // bits are dropped.
            return (byte)(value & 0xFF);
        }

        private static byte Hi(int value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        #endregion
    }
}
