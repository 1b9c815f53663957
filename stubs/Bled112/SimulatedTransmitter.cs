// Stand-in for a wireless load-cell transmitter as the BLED112 stand-in reaches it over BLE: it
// keeps its state, answers the commands written to its WriteTag from that state, and after the
// reboot-to-bootloader command acts as the flash bootloader until it is reset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStandIns
{
    public class SimulatedTransmitter
    {
        public const byte OK = 0x00;
        public const byte BAD_DATA = 0x81;
        public const byte UNKNOWN_SETTING = 0x83;
        public const byte UNKNOWN_COMMAND = 0x84;

        public ulong Address;
        public string Name;
        public string GroupName = "";
        public int Reading;
        public int Peak;
        public DateTime PeakTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public int MaxValue = 10000;
        public byte Battery = 100;
        public bool Logging;
        public bool Tared;
        public bool Overloaded;
        public bool PoweredDown;
        public int RawValue;
        public byte VersionMajor = 1;
        public byte VersionMinor;
        public byte HardwareVersion = 1;
        public byte BootloaderType = 2;
        public ushort BootloaderVersion = 0x0300;
        public byte[][] CalibrationPoints = Enumerable.Range(0, 10).Select(i => new byte[8]).ToArray();
        public SortedDictionary<string, byte[]> Files = new SortedDictionary<string, byte[]>();

        /// <summary>
        /// The bootloader: its device id and revision (READ_ID), version (READ_VERSION),
        /// instructions per row and flash, keyed by PC address (blank is 0xFFFFFF).
        /// </summary>
        public bool InBootloader;
        public int DeviceId = 0x040D;
        public int ProcessId = 3;
        public byte BootloaderMajor = 3;
        public int RowSize = 512;
        public Dictionary<uint, uint> Flash = new Dictionary<uint, uint>();

        private TimeSpan clockOffset;
        private byte[] lastAnswer = new byte[0];
        private int fileListIndex;
        private byte[] downloadFile;
        private int downloadPosition;
        private readonly List<byte> bootloaderInput = new List<byte>();
        private readonly Queue<byte> bootloaderOutput = new Queue<byte>();

        /// <summary>
        /// The transmitter's own clock, which the set-time command moves.
        /// </summary>
        public DateTime Clock
        {
            get { return DateTime.UtcNow + clockOffset; }
        }

        /// <summary>
        /// The answer to the last command, which the ReadTag returns.
        /// </summary>
        internal byte[] LastAnswer
        {
            get { return lastAnswer; }
        }

        /// <summary>
        /// Takes the bytes written to the WriteTag and gives the answer code of the ATT write.
        /// </summary>
        internal byte Write(byte[] data)
        {
            if (InBootloader)
            {
                bootloaderInput.AddRange(data);
                RunBootloader();
                return OK;
            }
            if (data.Length == 0)
            {
                return BAD_DATA;
            }
            switch (data[0])
            {
                case 0x01: // set setting
                    return SetSetting(data);
                case 0x02: // get setting
                    return GetSetting(data);
                case 0x03: // power
                    PoweredDown = data.Length > 1 && data[1] == 0;
                    return OK;
                case 0x04: // reset peak
                    Peak = Reading;
                    PeakTime = Clock;
                    return OK;
                case 0x05: // set time, Unix seconds big-endian
                    clockOffset = DateTimeOffset.FromUnixTimeSeconds(BigEndian(data, 1, 4)).UtcDateTime - DateTime.UtcNow;
                    return OK;
                case 0x08: // raw value
                    return Answer(BigEndianBytes(RawValue));
                case 0x09: // file name: 1 = first, 0 = next
                    fileListIndex = data[1] == 1 ? 0 : fileListIndex + 1;
                    return Answer(fileListIndex < Files.Count ? Encoding.ASCII.GetBytes(Files.Keys.ElementAt(fileListIndex) + "\0") : new byte[] { 0 });
                case 0x0A: // start download: little-endian offset, then the name
                    string name = Encoding.ASCII.GetString(data, 5, data.Length - 5).TrimEnd('\0');
                    if (!Files.TryGetValue(name, out downloadFile))
                    {
                        return BAD_DATA;
                    }
                    downloadPosition = (int)(data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24);
                    return Answer(BigEndianBytes(downloadFile.Length));
                case 0x0B: // next part of the download
                    if (downloadFile == null)
                    {
                        return BAD_DATA;
                    }
                    int count = Math.Min(20, downloadFile.Length - downloadPosition);
                    Answer(downloadFile.Skip(downloadPosition).Take(count).ToArray());
                    downloadPosition += count;
                    return OK;
                case 0x0C: // cancel download
                    downloadFile = null;
                    return OK;
                case 0x0D: // delete file
                    return Files.Remove(Encoding.ASCII.GetString(data, 1, data.Length - 1).TrimEnd('\0')) ? OK : BAD_DATA;
                case 0x0E: // start or stop logging
                    Logging = data[1] == 1;
                    return OK;
                case 0x0F: // version
                    return Answer(new byte[] { VersionMajor, VersionMinor, HardwareVersion });
                case 0x12: // reset device
                    Tared = false;
                    return OK;
                case 0xFF:
                    return Internal(data);
                default:
                    return UNKNOWN_COMMAND;
            }
        }

        private byte SetSetting(byte[] data)
        {
            switch (data[1])
            {
                case 0x00:
                    Name = Text(data, 2);
                    return OK;
                case 0x02:
                    Tared = data[2] != 0;
                    return OK;
                case 0x03:
                    GroupName = Text(data, 2);
                    return OK;
                default:
                    return UNKNOWN_SETTING;
            }
        }

        private byte GetSetting(byte[] data)
        {
            switch (data[1])
            {
                case 0x00:
                    return Answer(Encoding.ASCII.GetBytes(Name));
                case 0x03:
                    return Answer(Encoding.ASCII.GetBytes(GroupName));
                case 0x04:
                    return Answer(new byte[] { BootloaderType });
                case 0x05:
                    return Answer(new byte[] { (byte)(BootloaderVersion >> 8), (byte)BootloaderVersion });
                default:
                    return UNKNOWN_SETTING;
            }
        }

        private byte Internal(byte[] data)
        {
            switch (data[1])
            {
                case 0x01: // set calibration point: index, then 8 bytes
                    if (data.Length != 11 || data[2] > 9)
                    {
                        return BAD_DATA;
                    }
                    CalibrationPoints[data[2]] = data.Skip(3).ToArray();
                    return OK;
                case 0x02: // get calibration point
                    return data[2] > 9 ? BAD_DATA : Answer(CalibrationPoints[data[2]]);
                case 0x03: // reboot to bootloader
                    InBootloader = true;
                    return OK;
                case 0x04: // reset overload
                    Overloaded = false;
                    return OK;
                default:
                    return UNKNOWN_COMMAND;
            }
        }

        /// <summary>
        /// Runs every complete bootloader command in the input, queueing its reply.
        /// </summary>
        private void RunBootloader()
        {
            while (bootloaderInput.Count > 0)
            {
                int needed;
                switch (bootloaderInput[0])
                {
                    case 0x02: needed = 4; break;
                    case 0x03: needed = 4 + RowSize * 3; break;
                    default: needed = 1; break;
                }
                if (bootloaderInput.Count < needed)
                {
                    return;
                }
                byte[] command = bootloaderInput.Take(needed).ToArray();
                bootloaderInput.RemoveRange(0, needed);
                uint address = needed >= 4 ? (uint)(command[1] | command[2] << 8 | command[3] << 16) : 0;

                switch (command[0])
                {
                    case 0x09: // READ_ID: DEVID then DEVREV as 32-bit little-endian words
                        Reply(new byte[] { (byte)DeviceId, (byte)(DeviceId >> 8), 0, 0, 0, (byte)(ProcessId << 4), 0, 0 });
                        break;
                    case 0x11: // READ_VERSION
                        Reply(new byte[] { BootloaderMajor, 0, 0x01 });
                        break;
                    case 0x02: // READ_PM: each instruction high, mid, low
                        for (int k = 0; k < RowSize; k++)
                        {
                            uint instruction;
                            if (!Flash.TryGetValue(address + (uint)(2 * k), out instruction))
                            {
                                instruction = 0xFFFFFF;
                            }
                            Reply(new byte[] { (byte)(instruction >> 16), (byte)(instruction >> 8), (byte)instruction });
                        }
                        break;
                    case 0x03: // WRITE_PM: each instruction low, mid, high; the bootloader's own area is kept
                        if (address >= 0xC00)
                        {
                            for (int k = 0; k < RowSize; k++)
                            {
                                Flash[address + (uint)(2 * k)] = (uint)(command[4 + 3 * k] | command[5 + 3 * k] << 8 | command[6 + 3 * k] << 16);
                            }
                        }
                        Reply(new byte[] { 0x01 });
                        break;
                    case 0x08: // RESET
                    case 0x13: // POR_RESET
                        InBootloader = false;
                        bootloaderInput.Clear();
                        return;
                }
            }
        }

        private void Reply(byte[] bytes)
        {
            lock (bootloaderOutput)
            {
                foreach (byte b in bytes)
                {
                    bootloaderOutput.Enqueue(b);
                }
            }
        }

        /// <summary>
        /// Takes up to 20 bytes of the bootloader's reply, the most one indication carries.
        /// </summary>
        internal byte[] TakeBootloaderReply()
        {
            lock (bootloaderOutput)
            {
                int count = Math.Min(20, bootloaderOutput.Count);
                return Enumerable.Range(0, count).Select(i => bootloaderOutput.Dequeue()).ToArray();
            }
        }

        /// <summary>
        /// The advertisement's manufacturer data: 01 9F, then reading, peak, peak time, maximum and
        /// current time (big-endian, times in Unix seconds), flags and battery.
        /// </summary>
        internal byte[] Advertisement()
        {
            byte flags = (byte)((PoweredDown ? 1 : 0) | (Logging ? 2 : 0) | (Overloaded ? 4 : 0) | (InBootloader ? 8 : 0) | (Tared ? 16 : 0));
            List<byte> data = new List<byte> { 0x02, 0x01, 0x06, 25, 0xFF, 0x01, 0x9F };
            data.AddRange(BigEndianBytes(Reading));
            data.AddRange(BigEndianBytes(Peak));
            data.AddRange(BigEndianBytes((int)new DateTimeOffset(PeakTime).ToUnixTimeSeconds()));
            data.AddRange(BigEndianBytes(MaxValue));
            data.AddRange(BigEndianBytes((int)new DateTimeOffset(Clock).ToUnixTimeSeconds()));
            data.Add(flags);
            data.Add(Battery);
            return data.ToArray();
        }

        /// <summary>
        /// The scan response: the complete local name.
        /// </summary>
        internal byte[] ScanResponse()
        {
            byte[] name = Encoding.ASCII.GetBytes(Name);
            return new byte[] { (byte)(name.Length + 1), 0x09 }.Concat(name).ToArray();
        }

        private byte Answer(byte[] answer)
        {
            lastAnswer = answer;
            return OK;
        }

        private static string Text(byte[] data, int offset)
        {
            return Encoding.ASCII.GetString(data, offset, data.Length - offset).TrimEnd('\0');
        }

        private static long BigEndian(byte[] data, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
            {
                value = value << 8 | data[offset + i];
            }
            return value;
        }

        private static byte[] BigEndianBytes(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
