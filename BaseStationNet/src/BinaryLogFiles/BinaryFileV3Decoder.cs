using System;
using System.IO;

namespace BaseStationNet.BinaryLogFiles
{
    /// <summary>
    /// Decodes a V3 log file into the intermediate CSV that SpreadsheetBuilder reads. Sections:
    /// FileDateHeader (year - 2000, month, day, reading interval in ms as u16, FileType byte);
    /// LoadData (count, u32 ms offset from the header's date, count x s32 load); RlmLoadData
    /// (count, u32 offset, count x s32 load, s32 speed and s32 payout in thousandths); PryLoadData
    /// (count, u32 offset, count x s32 load, s16 pitch, s16 roll and s16 yaw in tenths of a
    /// degree). All numbers are little-endian.
    /// </summary>
    internal class BinaryFileV3Decoder
    {
        private readonly IFileReader reader;
        private readonly IFileOutput output;
        private readonly double scaleFactor;
        private readonly string format;

        private DateTime logDate = new DateTime(1970, 1, 1);
        private ushort readingInterval;

        public BinaryFileV3Decoder(IFileReader reader, IFileOutput output, bool thousandths)
        {
            this.reader = reader;
            this.output = output;
            // With thousandths set, loads are divided by 1000 and shown to three decimals;
            // otherwise they are written as whole numbers, as the V2 decoders do.
            scaleFactor = thousandths ? 1000.0 : 1.0;
            format = thousandths ? "0.000" : "0";
        }

        /// <summary>
        /// An unknown section throws; a record cut short at the end of the file ends the decode
        /// after its last whole reading.
        /// </summary>
        public void DecodeToIntermediateCsv()
        {
            try
            {
                while (reader.GetPosition() < reader.GetLength())
                {
                    V3BinaryFileSections section = (V3BinaryFileSections)reader.ReadByte();
                    switch (section)
                    {
                        case V3BinaryFileSections.FileDateHeader:
                            DecodeHeader();
                            break;
                        case V3BinaryFileSections.LoadData:
                            DecodeReadings(() =>
                            {
                                string load = Load();
                                return load + "," + load + "," + load;
                            });
                            break;
                        case V3BinaryFileSections.RlmLoadData:
                            DecodeReadings(() => Load() + "," +
                                (reader.ReadS32LE() / 1000.0).ToString("0.000") + "," +
                                (reader.ReadS32LE() / 1000.0).ToString("0.00"));
                            break;
                        case V3BinaryFileSections.PryLoadData:
                            DecodeReadings(() =>
                            {
                                string load = Load();
                                short pitch = reader.ReadS16LE();
                                short roll = reader.ReadS16LE();
                                short yaw = reader.ReadS16LE();
                                // SpreadsheetDataPoint reads the motions as roll, yaw, pitch.
                                return load + "," + Tenths(roll) + "," + Tenths(yaw) + "," + Tenths(pitch);
                            });
                            break;
                        default:
                            throw new Exception("Section Type " + section.ToString() + " is not supported");
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
        }

        private void DecodeHeader()
        {
            byte year = reader.ReadByte();
            byte month = reader.ReadByte();
            byte day = reader.ReadByte();
            readingInterval = reader.ReadU16LE();
            FileType fileType = (FileType)reader.ReadByte();

            try { logDate = new DateTime(2000 + year, month, day); }
            catch (ArgumentOutOfRangeException) { logDate = new DateTime(1970, 1, 1); }

            // The first line tells SpreadsheetBuilder which layout follows.
            if (fileType == FileType.RLM)
            {
                output.WriteLine("Payout");
            }
            else if (fileType == FileType.PRY)
            {
                output.WriteLine("LoadMotions");
            }
        }

        /// <summary>
        /// Reads the count and offset of a data section, then writes one line per reading, each
        /// a reading interval after the one before.
        /// </summary>
        private void DecodeReadings(Func<string> readValues)
        {
            byte count = reader.ReadByte();
            DateTime time = logDate.AddMilliseconds(reader.ReadU32LE());
            for (int i = 0; i < count; i++)
            {
                string values = readValues();
                output.WriteLine(time.ToString("dd/MM/yyyy HH:mm:ss.f") + "," + values);
                time = time.AddMilliseconds(readingInterval);
            }
        }

        private string Load()
        {
            return (reader.ReadS32LE() / scaleFactor).ToString(format);
        }

        private static string Tenths(short value)
        {
            return (value / 10.0).ToString("0.0");
        }
    }
}
