// Stand-in for an XBee radio module in API mode, behind a pseudo-terminal. It parses API frames
// and answers the AT commands SL (its serial number), CH (stores the channel) and ED (an energy
// value per channel from the noise levels it is given); it ignores everything else.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceStandIns
{
    public sealed class XBeeStandIn : IDisposable
    {
        private const int FIRST_CHANNEL = 12;

        private readonly PseudoTerminal pty = new PseudoTerminal();
        private readonly Thread reader;
        private volatile bool running = true;

        public uint SerialNumberLow = 0x40A1B2C3;
        public int Channel = FIRST_CHANNEL;
        /// <summary>
        /// Noise on channels 12 to 23 in -dBm; ED reports each, the channel in use 5 dB louder for
        /// the module's own network on it.
        /// </summary>
        public byte[] NoiseLevels = new byte[12];

        public string PortName
        {
            get { return pty.SlavePath; }
        }

        public XBeeStandIn()
        {
            reader = new Thread(ReadFrames) { IsBackground = true };
            reader.Start();
        }

        private void ReadFrames()
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[256];
            while (running)
            {
                int count = pty.Read(buffer, 50);
                pending.AddRange(buffer.Take(count));
                while (pending.Count > 0)
                {
                    if (pending[0] != 0x7E)
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    if (pending.Count < 3 || pending.Count < 4 + (pending[1] << 8 | pending[2]))
                    {
                        break;
                    }
                    int length = pending[1] << 8 | pending[2];
                    byte[] frame = pending.Skip(3).Take(length).ToArray();
                    byte checksum = pending[3 + length];
                    pending.RemoveRange(0, 4 + length);
                    if ((byte)(frame.Sum(b => b) + checksum) == 0xFF && frame.Length >= 4 && frame[0] == 0x08)
                    {
                        AtCommand(frame[1], "" + (char)frame[2] + (char)frame[3], frame.Skip(4).ToArray());
                    }
                }
            }
        }

        private void AtCommand(byte frameId, string command, byte[] parameters)
        {
            switch (command)
            {
                case "SL":
                    Answer(frameId, command, 0, BitConverter.GetBytes(SerialNumberLow).Reverse().ToArray());
                    break;
                case "CH":
                    if (parameters.Length == 1 && parameters[0] >= FIRST_CHANNEL && parameters[0] < FIRST_CHANNEL + NoiseLevels.Length)
                    {
                        Channel = parameters[0];
                        Answer(frameId, command, 0);
                    }
                    else
                    {
                        Answer(frameId, command, 3); // invalid parameter
                    }
                    break;
                case "ED":
                    Answer(frameId, command, 0, NoiseLevels.Select((noise, i) => (byte)Math.Max(0, noise - (FIRST_CHANNEL + i == Channel ? 5 : 0))).ToArray());
                    break;
            }
        }

        private void Answer(byte frameId, string command, byte status, params byte[] data)
        {
            byte[] frame = new byte[] { 0x88, frameId, (byte)command[0], (byte)command[1], status }.Concat(data).ToArray();
            byte[] packet = new byte[] { 0x7E, (byte)(frame.Length >> 8), (byte)frame.Length }
                .Concat(frame).Concat(new[] { (byte)(0xFF - (byte)frame.Sum(b => b)) }).ToArray();
            pty.Write(packet);
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            pty.Dispose();
        }
    }
}
