/*
 * Wraps outgoing bytes in Zigbee API frames and writes them to a serial port, and buffers incoming
 * bytes so callers can read them one at a time. Received bytes come in through DataReceived, which
 * appends them to a list shared with ReadByte; both lock on the instance. ReadByte polls that list
 * and gives up after four seconds. Bulk sends go through WriteBootLoaderPackets, which cuts the
 * data into 96-byte chunks, frames each with ZigbeeifyBuffer and waits for a one-byte ACK between
 * chunks. ReadBootLoaderPackets is the receiving side of that exchange and sends an ACK after
 * every 96 bytes it reads.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace TelemetryNet
{
    /// <summary>
    /// Manages Zigbee API communication over a serial COM port.
    /// </summary>
    public class ZigbeeEncodedSerialInterface
    {
        /// <summary>
        /// Static, so every instance draws from one counter; getNextFrameNumber cycles it through 1
        /// to 255 and never returns 0.
        /// </summary>
        private static byte nextFrameNumber = 1;

        /// <summary>
        /// A zigbee packet is 16 bytes longer than the data payload it contains, because of overhead codes and addressing.
        /// </summary>
        public const int ZIGBEE_PACKET_OVERHEAD = 16;
        /// <summary>
        /// Frame arrays are 129 + 16 + 1 = 146 bytes, so a payload of up to 129 bytes fits in one
        /// frame with its 17 bytes of header and checksum.
        /// </summary>
        public const int ZIGBEE_BUFFER_SIZE = 129;
        public const int COMMAND_ACK = 1;
        /// <summary>
        /// Written most significant byte first into bytes 5 to 12 of every frame ZigbeeifyBuffer
        /// builds.
        /// </summary>
        public ulong DestinationAddress = 0;

        private int ReadTimeOutSeconds;
        private SerialPort serialPort;

        /// <summary>
        /// Holds the received bytes, and bufferPointer indexes the next unread one; both change
        /// only under lock(this).
        /// </summary>
        private List<byte> BufferList = new List<byte>();
        private int bufferPointer = 0;
        /// <summary>
        /// Takes the lock only long enough to check for and take one byte, then sleeps 1 ms, so
        /// DataReceived can append between polls. The timeout counts from the start of the call,
        /// and a TimeoutException is thrown once more than ReadTimeOutSeconds pass with nothing
        /// unread.
        /// </summary>
        public byte ReadByte()
        {
            DateTime start = DateTime.Now;
            byte rv;
            while (true)
            {
                lock (this)
                {
                    if (bufferPointer < BufferList.Count)
                    {
                        rv = BufferList[bufferPointer++];
                        break;
                    }
                }
                if ((DateTime.Now - start).TotalSeconds > ReadTimeOutSeconds)
                {
                    throw new TimeoutException("Timeout reading from port!");
                }
                Thread.Sleep(1);
            }
            return rv;
        }

        /// <summary>
        /// Writes two uppercase hex digits and a space for each of the first length bytes to debug
        /// output, so {0x7E, 0x0A} prints "7E 0A ".
        /// </summary>
        private void PrintCharArray(byte[] data, int length)
        {
            string hex = "";
            string hexDigits = "0123456789ABCDEF";
            for (int loop = 0; loop < length; ++loop)
            {
                hex += hexDigits[(data[loop] >> 4) & 0xF];
                hex += hexDigits[data[loop] & 0xF];
                hex += " ";
            }
            System.Diagnostics.Debug.Print(hex);
        }

        public ZigbeeEncodedSerialInterface(SerialPort serialPort)
        {
            this.serialPort = serialPort;
            this.ReadTimeOutSeconds = 4;
        }

        /// <summary>
        /// Sleeps one second and then drops every buffered byte, read or unread, including any that
        /// arrived during the sleep.
        /// </summary>
        public void Flush()
        {
            Thread.Sleep(1000);
            lock (this)
            {
                BufferList.Clear();
                bufferPointer = 0;
            }
        }

        private void WriteBytes(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }

        /// <summary>
        /// Sends an AT "ID" command frame carrying newId, high byte first. For newId 0x1234 the
        /// checksum is 0xFF - (0x08+0x01+0x49+0x44+0x12+0x34 = 0xDC) = 0x23. The call writes 10
        /// bytes: nine of header and command, then the checksum.
        /// </summary>
        public void SetPanId(ushort newId)
        {
            byte[] config = new byte[ZIGBEE_BUFFER_SIZE + ZIGBEE_PACKET_OVERHEAD + 1];
            int cp = 0;
            config[cp++] = 0X7E; // Start byte
            config[cp++] = 0X00; // Length Hi
            config[cp++] = 0X06; // Length Lo: frame type, frame ID, "ID" and the two ID bytes
            config[cp++] = 0X08; // Frame Type, AT command
            config[cp++] = 0X01; // Frame ID
            config[cp++] = 0X49; // "I"
            config[cp++] = 0X44; // "D"
            config[cp++] = ByteAccess.HiByte(newId) ;
            config[cp++] = ByteAccess.LoByte(newId);
            ushort checkSum = 0;
            // Starts at index 3 because the start byte and the two length bytes are not part of
            // the checksum.
            for (int i = 3; i < cp; i++)
            {
                checkSum += config[i];
            }
            config[cp++] = (byte)(0xFF - (ByteAccess.LoByte(checkSum)));
            WriteBytes(config, 0, 10);
        }

        /// <summary>
        /// If every buffered byte has been read, the list and the pointer are reset before
        /// appending, which keeps the list from growing without end. Otherwise the new bytes go
        /// after the unread ones.
        /// </summary>
        public void DataReceived(byte[] byteArray)
        {
            lock (this)
            {
                if (bufferPointer >= BufferList.Count)
                {
                    bufferPointer = 0;
                    BufferList.Clear();
                }
                BufferList.AddRange(byteArray);
            }
        }

        public byte getNextFrameNumber()
        {
            byte rv = nextFrameNumber;
            nextFrameNumber = (nextFrameNumber == 255) ? (byte)1 : (byte)(nextFrameNumber + 1);
            return rv;
        }

        /// <summary>
        /// The length field is length + 13. That covers the frame type, frame ID, 8 address bytes,
        /// two zero bytes and the options byte. A 96-byte payload gives 0x006D and a 113-byte
        /// frame. The returned array is always 146 bytes, so callers must write only length + 17 of
        /// them.
        /// </summary>
        public byte[] ZigbeeifyBuffer(byte[] Buffer, int offset, ushort length)
        {
            byte[] sendBuffer = new byte[ZIGBEE_BUFFER_SIZE + ZIGBEE_PACKET_OVERHEAD + 1];
            int cp = 0;

            sendBuffer[cp++] = 0X7E;
            sendBuffer[cp++] = ByteAccess.HiByte((ushort)(length + ZIGBEE_PACKET_OVERHEAD + 1 - 4));
            sendBuffer[cp++] = ByteAccess.LoByte((ushort)(length + ZIGBEE_PACKET_OVERHEAD + 1 - 4));
            sendBuffer[cp++] = 0X00;
            sendBuffer[cp++] = getNextFrameNumber();
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 7);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 6);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 5);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 4);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 3);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 2);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 1);
            sendBuffer[cp++] = ByteAccess.ByteFromNumber(DestinationAddress, 0);

            sendBuffer[cp++] = 0X00;
            sendBuffer[cp++] = 0x00;
            sendBuffer[cp++] = 0X80 + 32; //Send with ACK

            ushort checkSum = 0;
            for (int i = 3; i < cp; i++)
            {
                checkSum += sendBuffer[i];
            }

            // Payload bytes are added to the same checksum as they are copied, and only its low
            // byte is used.
            for (int i = 0; i < length; i++)
            {
                checkSum += Buffer[i + offset];
                sendBuffer[cp++] = Buffer[i + offset];
            }
            sendBuffer[cp++] = (byte)(0xFF - (ByteAccess.LoByte(checkSum)));

            return sendBuffer;
        }

        /// <summary>
        /// Consumes exactly one byte and reports whether it equals COMMAND_ACK.
        /// </summary>
        public bool WaitForAck()
        {
            return ReadByte() == COMMAND_ACK;
        }

        /// <summary>
        /// Goes through WriteBootLoaderPackets, so the ACK byte is sent inside a frame. A single
        /// byte is one chunk, so no ACK is awaited.
        /// </summary>
        public void SendAck()
        {
            byte[] byteArray = new byte[1];
            byteArray[0] = COMMAND_ACK;
            WriteBootLoaderPackets(byteArray, 0, 1);
        }

        /// <summary>
        /// Sends in chunks of at most 96 bytes. Each chunk after the first waits for the peer's
        /// ACK, e.g. 200 bytes go as 96, 96, 8 with two waits; anything but an ACK ends the
        /// transfer with an IOException.
        /// </summary>
        public void WriteBootLoaderPackets(byte[] buffer, UInt32 offset, UInt32 count)
        {
            for (UInt32 i = 0; i < count; i += 96)
            {
                UInt32 length = count - i;
                if (i != 0)  // Dont Wait for ACK on the first packet
                {
                    // Wait for Ack
                    if (!WaitForAck())
                    {
                        throw new System.IO.IOException("No ACK from peer!");
                    }
                }
                if (length > 96) length = 96;
                byte[] sendBuffer = ZigbeeifyBuffer(buffer, (int)(i + offset), (ushort)length);
                // Writes only the used part of the frame, the chunk length plus 17 bytes.
                WriteBytes(sendBuffer, 0, (int)length + ZIGBEE_PACKET_OVERHEAD + 1);
            }
        }

        /// <summary>
        /// Sends an ACK before each 96-byte block after the first, matching the waits in
        /// WriteBootLoaderPackets. For count 200, ACKs go out before bytes 96 and 192. Each read
        /// can time out.
        /// </summary>
        public void ReadBootLoaderPackets(byte[] buffer, UInt32 offset, UInt32 count)
        {
            for (UInt32 i = 0; i < count; i++)
            {
                if (i % 96 == 0 && i != 0)
                {
                    SendAck();
                }
                buffer[offset++] = ReadByte();
            }
        }
    }
}
