using System;
using System.IO.Ports;
using System.Linq;
using TelemetryNet;

namespace BaseStationNet
{
    /// <summary>
    /// Telemetry link over an XBee module in API mode. The program holds no transmitter protocol
    /// over XBee, so this link only talks to the module itself (serial number, channel, energy
    /// scan); the transmitter commands stay the base's NotImplementedException.
    /// </summary>
    class XBeeTelemetryInterface : TelemetryInterface
    {
        private const byte AT_COMMAND_FRAME = 0x08;
        private const byte AT_RESPONSE_FRAME = 0x88;

        SerialPort serialPort;
        ZigbeeEncodedSerialInterface zigbee;
        string serialNumber = "";

        /// <summary>
        /// No file transfer runs over this link, so the host's download callbacks are never used.
        /// </summary>
        public XBeeTelemetryInterface(iTelemetryCallbackInterface callbackHost)
        {
        }

        /// <summary>
        /// True only when a module answers its serial number; otherwise the port is closed again.
        /// </summary>
        public override bool Open(string comPort)
        {
            serialPort = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One);
            zigbee = new ZigbeeEncodedSerialInterface(serialPort);
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            serialPort.Open();

            byte[] serialLow = SendAtCommand("SL");
            if (serialLow == null || serialLow.Length != 4)
            {
                Close();
                return false;
            }
            serialNumber = string.Concat(serialLow.Select(b => b.ToString("X2")));
            return true;
        }

        void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] received = new byte[serialPort.BytesToRead];
            int count = serialPort.Read(received, 0, received.Length);
            zigbee.DataReceived(received.Take(count).ToArray());
        }

        /// <summary>
        /// Sends an AT command frame and returns the data of its OK answer; null when the module
        /// answers an error or nothing.
        /// </summary>
        private byte[] SendAtCommand(string command, params byte[] parameters)
        {
            byte frameId = zigbee.getNextFrameNumber();
            byte[] frame = new byte[] { AT_COMMAND_FRAME, frameId, (byte)command[0], (byte)command[1] }.Concat(parameters).ToArray();
            ushort checkSum = 0;
            foreach (byte b in frame)
            {
                checkSum += b;
            }
            byte[] packet = new byte[] { 0x7E, ByteAccess.HiByte((ushort)frame.Length), ByteAccess.LoByte((ushort)frame.Length) }
                .Concat(frame).Concat(new byte[] { (byte)(0xFF - ByteAccess.LoByte(checkSum)) }).ToArray();
            serialPort.Write(packet, 0, packet.Length);

            try
            {
                while (true)
                {
                    byte[] answer = ReadFrame();
                    // An answer is frame type, frame id, the two command letters, status, data.
                    if (answer.Length >= 5 && answer[0] == AT_RESPONSE_FRAME && answer[1] == frameId)
                    {
                        return answer[4] == 0 ? answer.Skip(5).ToArray() : null;
                    }
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
        }

        /// <summary>
        /// The next API frame from the module, without start byte, length and checksum.
        /// </summary>
        private byte[] ReadFrame()
        {
            while (zigbee.ReadByte() != 0x7E)
            {
            }
            int length = zigbee.ReadByte() << 8 | zigbee.ReadByte();
            byte[] frame = new byte[length];
            for (int i = 0; i < length; i++)
            {
                frame[i] = zigbee.ReadByte();
            }
            zigbee.ReadByte();
            return frame;
        }

        public override void Close()
        {
            if (serialPort != null)
            {
                serialPort.Close();
            }
        }

        public override string GetSerialNumber()
        {
            return serialNumber;
        }

        public override bool SetChannel(int newChannel)
        {
            return SendAtCommand("CH", (byte)newChannel) != null;
        }

        /// <summary>
        /// One energy value per channel, from channel 12 up, as the module reports them.
        /// </summary>
        public override int[] PerformEnergyScan()
        {
            byte[] energies = SendAtCommand("ED");
            return energies == null ? new int[0] : energies.Select(b => (int)b).ToArray();
        }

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

        public override bool SupportsGroupNames()
        {
            return false;
        }

        public override void StartRequestingData()
        {
        }

        public override void StopRequestingData()
        {
        }

        /// <summary>
        /// No transmitter protocol runs over this link, so there is nothing to scan for.
        /// </summary>
        public override void StartScanning(int numSecondsToScanFor = 12, string networkName = "Default")
        {
        }

        public override bool SendResetOverload(ulong address, bool confirmReceipt, uint originalSenderAddress)
        {
            return false;
        }
    }
}
