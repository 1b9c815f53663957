// Stand-in for a BLED112 USB dongle (BGAPI over a serial port) with simulated transmitters in
// range, behind a pseudo-terminal. It parses the BGAPI commands the driver sends and answers each
// from its own state and its transmitters', with the events a dongle raises.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceStandIns
{
    public sealed class Bled112StandIn : IDisposable
    {
        private const ushort WRONG_STATE = 0x0181;
        private const ushort NOT_CONNECTED = 0x0186;
        private const ushort READ_TAG = 0x0012;

        /// <summary>
        /// What a transmitter's answer takes to come back over the air, after the dongle's own
        /// response to the command.
        /// </summary>
        private const int LINK_DELAY_MS = 15;

        private readonly PseudoTerminal pty = new PseudoTerminal();
        private readonly Thread reader;
        private readonly Thread advertiser;
        private readonly Thread indicator;
        private volatile bool running = true;
        private volatile bool discovering;
        private readonly Dictionary<byte, SimulatedTransmitter> connections = new Dictionary<byte, SimulatedTransmitter>();
        private byte nextConnection;
        private DateTime lastWrite;

        public byte[] Address = { 0x56, 0x34, 0x12, 0xEF, 0xCD, 0xAB };
        public List<SimulatedTransmitter> Transmitters = new List<SimulatedTransmitter>();

        public string PortName
        {
            get { return pty.SlavePath; }
        }

        public Bled112StandIn()
        {
            reader = new Thread(ReadCommands) { IsBackground = true };
            advertiser = new Thread(Advertise) { IsBackground = true };
            indicator = new Thread(Indicate) { IsBackground = true };
            reader.Start();
            advertiser.Start();
            indicator.Start();
        }

        /// <summary>
        /// Gathers packets; bytes that cannot start a BLE command (technology or event bits set)
        /// and a packet not completed within 100 ms are dropped.
        /// </summary>
        private void ReadCommands()
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[512];
            DateTime lastByte = DateTime.MinValue;
            while (running)
            {
                int count = pty.Read(buffer, 50);
                if (count == 0)
                {
                    continue;
                }
                if ((DateTime.Now - lastByte).TotalMilliseconds > 100)
                {
                    pending.Clear();
                }
                lastByte = DateTime.Now;
                pending.AddRange(buffer.Take(count));

                while (pending.Count > 0)
                {
                    if ((pending[0] & 0xF8) != 0)
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    if (pending.Count < 4 || pending.Count < 4 + ((pending[0] & 0x07) << 8 | pending[1]))
                    {
                        break;
                    }
                    int length = 4 + ((pending[0] & 0x07) << 8 | pending[1]);
                    byte[] packet = pending.Take(length).ToArray();
                    pending.RemoveRange(0, length);
                    lock (connections)
                    {
                        Command(packet[2], packet[3], packet.Skip(4).ToArray());
                    }
                }
            }
        }

        private void Command(byte classId, byte messageId, byte[] p)
        {
            SimulatedTransmitter transmitter;
            // Only the eight commands below are answered; any other command gets no response in
            // this stub, whereas a real BLED112 sends a response for every command it supports.
            switch (classId << 8 | messageId)
            {
                case 0x0002: // system_address_get
                    Send(false, 0, 2, Address);
                    break;
                case 0x0006: // system_get_connections
                    Send(false, 0, 6, 3);
                    foreach (var connection in connections)
                    {
                        ConnectionStatus(connection.Key, connection.Value);
                    }
                    break;
                case 0x0607: // gap_set_scan_parameters
                    Send(false, 6, 7, 0, 0);
                    break;
                case 0x0602: // gap_discover
                    Send(false, 6, 2, 0, 0);
                    discovering = true;
                    break;
                case 0x0604: // gap_end_procedure
                    Send(false, 6, 4, 0, 0);
                    discovering = false;
                    break;
                case 0x0603: // gap_connect_direct: an unknown address never connects
                    // Only the six address bytes are read: the address type and the connection
                    // interval, timeout and latency that follow are ignored in this stub, whereas
                    // a real dongle uses them to set up the link.
                    ulong address = BitConverter.ToUInt64(p.Take(6).Concat(new byte[2]).ToArray(), 0);
                    transmitter = Transmitters.FirstOrDefault(t => t.Address == address);
                    if (transmitter != null && connections.ContainsValue(transmitter))
                    {
                        Send(false, 6, 3, Lo(WRONG_STATE), Hi(WRONG_STATE), 0);
                        break;
                    }
                    byte handle = nextConnection++;
                    Send(false, 6, 3, 0, 0, handle);
                    discovering = false;
                    if (transmitter != null)
                    {
                        connections[handle] = transmitter;
                        ConnectionStatus(handle, transmitter);
                    }
                    break;
                case 0x0300: // connection_disconnect
                    if (connections.Remove(p[0]))
                    {
                        Send(false, 3, 0, p[0], 0, 0);
                        Send(true, 3, 4, p[0], 0x16, 0x02);
                    }
                    else
                    {
                        Send(false, 3, 0, p[0], Lo(NOT_CONNECTED), Hi(NOT_CONNECTED));
                    }
                    break;
                case 0x0405: // attclient_attribute_write
                    if (!connections.TryGetValue(p[0], out transmitter))
                    {
                        Send(false, 4, 5, p[0], Lo(NOT_CONNECTED), Hi(NOT_CONNECTED));
                        break;
                    }
                    Send(false, 4, 5, p[0], 0, 0);
                    // The attribute handle in p[1] and p[2] does not choose what is written in
                    // this stub; every write goes to the transmitter and the handle is only echoed
                    // in the completion event, whereas a real dongle writes the attribute that
                    // handle names.
                    byte answer = transmitter.Write(p.Skip(4).Take(p[3]).ToArray());
                    Thread.Sleep(LINK_DELAY_MS);
                    Send(true, 4, 1, p[0], answer, 0, p[1], p[2]);
                    lastWrite = DateTime.Now;
                    break;
                case 0x0404: // attclient_read_by_handle
                    if (!connections.TryGetValue(p[0], out transmitter))
                    {
                        Send(false, 4, 4, p[0], Lo(NOT_CONNECTED), Hi(NOT_CONNECTED));
                        break;
                    }
                    Send(false, 4, 4, p[0], 0, 0);
                    Thread.Sleep(LINK_DELAY_MS);
                    AttributeValue(p[0], (ushort)(p[1] | p[2] << 8), 0, transmitter.LastAnswer);
                    break;
            }
        }

        private void ConnectionStatus(byte handle, SimulatedTransmitter transmitter)
        {
            byte[] payload = new byte[16];
            payload[0] = handle;
            payload[1] = 0x05; // connected | completed
            BitConverter.GetBytes(transmitter.Address).Take(6).ToArray().CopyTo(payload, 2);
            payload[8] = 1;
            payload[9] = 100; // interval
            payload[11] = 100; // timeout
            Send(true, 3, 0, payload);
        }

        private void AttributeValue(byte connection, ushort handle, byte type, byte[] value)
        {
            Send(true, 4, 5, new byte[] { connection, Lo(handle), Hi(handle), type, (byte)value.Length }.Concat(value).ToArray());
        }

        /// <summary>
        /// While discovering, every transmitter advertises its data and then its name.
        /// </summary>
        private void Advertise()
        {
            while (running)
            {
                Thread.Sleep(200);
                if (!discovering)
                {
                    continue;
                }
                lock (connections)
                {
                    foreach (SimulatedTransmitter transmitter in Transmitters)
                    {
                        ScanResponse(transmitter, 0, transmitter.Advertisement());
                        ScanResponse(transmitter, 4, transmitter.ScanResponse());
                    }
                }
            }
        }

        private void ScanResponse(SimulatedTransmitter transmitter, byte packetType, byte[] data)
        {
            byte[] payload = new byte[11 + data.Length];
            payload[0] = unchecked((byte)-60); // rssi
            payload[1] = packetType;
            BitConverter.GetBytes(transmitter.Address).Take(6).ToArray().CopyTo(payload, 2);
            payload[8] = 1;
            payload[9] = 0xFF;
            payload[10] = (byte)data.Length;
            data.CopyTo(payload, 11);
            Send(true, 6, 0, payload);
        }

        /// <summary>
        /// Sends what a bootloader replied as indications on the ReadTag, at most 20 bytes each and
        /// 20 ms apart and the first 20 ms after the write's completion, as a real link paces them.
        /// </summary>
        private void Indicate()
        {
            while (running)
            {
                Thread.Sleep(20);
                lock (connections)
                {
                    if ((DateTime.Now - lastWrite).TotalMilliseconds < 20)
                    {
                        continue;
                    }
                    foreach (var connection in connections)
                    {
                        byte[] reply = connection.Value.TakeBootloaderReply();
                        if (reply.Length > 0)
                        {
                            AttributeValue(connection.Key, READ_TAG, 2, reply);
                        }
                    }
                }
            }
        }

        private void Send(bool isEvent, byte classId, byte messageId, params byte[] payload)
        {
            byte[] packet = new byte[] { (byte)((isEvent ? 0x80 : 0) | payload.Length >> 8), (byte)payload.Length, classId, messageId }.Concat(payload).ToArray();
            pty.Write(packet);
        }

        private static byte Lo(ushort value)
        {
            return (byte)value;
        }

        private static byte Hi(ushort value)
        {
            return (byte)(value >> 8);
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            advertiser.Join();
            indicator.Join();
            pty.Dispose();
        }
    }
}
