/*
 * Converts binary logger files into CSV-style text, one timestamped row per reading.
 * ParseBinaryFileToFile reads the first byte to pick a format and hands the file to the matching
 * decoder. The V1 and V2 decoders walk the file section by section, where each section starts with
 * a type byte. Header sections set the static LogDate and ReadingFrequency, which the data
 * sections then use to timestamp each row. Because these fields are static and shared, a header
 * must come before its data in the file, and values left over from an earlier file stay in place
 * until a header replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using BaseStationNet.BinaryLogFiles;

namespace BaseStationNet
{
    internal static class BinaryFileDecoder
    {
        /// <summary>
        /// Milliseconds added to the timestamp between one reading and the next; each header
        /// section sets it.
        /// </summary>
        public static ushort ReadingFrequency;
        public static bool RlmFile { get; set; }
        /// <summary>
        /// Midnight of the log day, used as the base for every reading timestamp; it keeps its 1970
        /// default until a header parses a valid date.
        /// </summary>
        public static DateTime LogDate = new DateTime(1970, 1, 1);

        /// <summary>
        /// Type bytes that mark the start of each section in a V1 file.
        /// </summary>
        public enum BinFileSections
        {
            DateHeader = 0x01,
            CalData = 0x02,
            ReadingData = 0x03
        }

        public struct CalibrationPointData
        {
            public ushort CalibrationAdcValue;
            public uint CalibrationEngineeringValue;
        }

        /// <summary>
        /// Stays null until a V1 CalData section fills it, and ScaleValue reads it, so calibration
        /// must come before any reading data.
        /// </summary>
        public static List<CalibrationPointData> CalibrationPoints = null;

        // Section type values
        const byte V2FileSectionTypeHeaderLoad = 0x04;      // V2 Load/Impact log
        const byte V2FileSectionTypeDataLoad = 0x05;        // V2 Load/Impact log
        const byte V2FileSectionTypeHeaderRLM = 0x06;       // V2 RLM log
        const byte V2FileSectionTypeHeaderLPRY = 0x07;      // V2 LPRY log
        const byte V2FileSectionTypeDataRLM = 0x04;         // V2 RLM log
        const byte V2FileSectionTypeDataLPRY = 0x08;        // V2 LPRY log


        /// <summary>
        /// Opens the file once just to read the first byte, then lets the chosen decoder reopen it
        /// from the start. Returns false only for an unknown first byte; errors thrown inside a
        /// decoder are not turned into false.
        /// </summary>
        internal static bool ParseBinaryFileToFile(string inputFileName, string outputFileName, bool thousandths)
        {
            byte fileType = 0x00;
            bool result = true;
            using (FileStream fStream = File.Open(inputFileName, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(fStream))
                {
                    fileType = reader.ReadByte();
                }
            }
            switch (fileType)
            {
                case 0x01:  // V1 log file
                    DecodeBinaryFileToFile(inputFileName, outputFileName);
                    break;
                case V2FileSectionTypeHeaderLoad:   // V2 or V3 Tension/impact log
                case V2FileSectionTypeHeaderRLM:   // V2 or V3 RLM log
                    DecodeV2BinaryFileToFile(inputFileName, outputFileName, thousandths);
                    break;
                case V2FileSectionTypeHeaderLPRY:   // V2 or V3 LPR log
                    DecodeV2BinaryFileToFileLPR(inputFileName, outputFileName, thousandths);
                    break;
                // A first byte of 0x09 goes to the bitwise V3 decoder, while the V2 decoder skips
                // a section with that type.
                case 0x09:  // V3 LPR log file
                    DecodeV3BinaryFileToFile(inputFileName, outputFileName, thousandths);
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Layout is date header 0x01 (day, month, two-digit year, U16 frequency), calibration 0x02
        /// (count, then U16 ADC and U32 value pairs), and readings 0x03 (count, U32 time in
        /// hundredths of a second, then one U16 raw value per reading).
        /// </summary>
        private static void DecodeBinaryFileToFile(string inputFileName, string outputFileName)
        {
            using (BinaryReader reader = new BinaryReader(File.Open(inputFileName, FileMode.Open)))
            using (StreamWriter writer = new StreamWriter(outputFileName))
            {
                // Peeks without consuming the byte, so the loop below reads it again as the first
                // section type.
                if (reader.PeekChar() != 0x01) throw new Exception("Not a valid binary file");

                long length = reader.BaseStream.Length;

                while (reader.BaseStream.Position < length)
                {
                    // A byte that matches no case is consumed on its own and the loop goes on to
                    // the next byte.
                    BinFileSections fileSectionType = (BinFileSections)reader.ReadByte();

                    switch (fileSectionType)
                    {
                        case BinFileSections.DateHeader:
                            byte day = reader.ReadByte();
                            byte month = reader.ReadByte();
                            byte year = reader.ReadByte();

                            ReadingFrequency = ReadU16(reader);

                            // An impossible day or month makes the constructor throw, and the date
                            // falls back to 1970-01-01.
                            try { LogDate = new DateTime(2000 + year, month, day); }
                            catch (Exception) { LogDate = new DateTime(1970, 1, 1); }

                            break;
                        case BinFileSections.CalData:
                            byte numPoints = reader.ReadByte();
                            CalibrationPoints = new List<CalibrationPointData>();
                            for (int index = 0; index < numPoints; index++)
                            {
                                CalibrationPoints.Add(new CalibrationPointData
                                                          {
                                                              CalibrationAdcValue = ReadU16(reader),
                                                              CalibrationEngineeringValue = ReadU32(reader)
                                                          });
                            }
                            break;
                        case BinFileSections.ReadingData:
                            byte numReadings = reader.ReadByte();

                            uint hundredthsSinceLaunch = ReadU32(reader);

                            // Converts hundredths to milliseconds, so 150 gives 1500 ms, which is
                            // 00:00:01.5 on LogDate.
                            DateTime readingTime = LogDate.AddMilliseconds(hundredthsSinceLaunch * 10d);

                            for (int index = 0; index < numReadings; index++)
                            {
                                writer.Write(readingTime.ToString("dd/MM/yyyy HH:mm:ss.f"));

                                // Each raw ADC value is passed through the calibration curve and
                                // then written three times in the row.
                                string value = ScaleValue(ReadU16(reader)).ToString("0.0");

                                writer.Write(",");
                                writer.Write(value);
                                writer.Write(",");
                                writer.Write(value);
                                writer.Write(",");
                                writer.WriteLine(value);

                                readingTime = readingTime.AddMilliseconds(ReadingFrequency);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Little-endian: bytes 01 02 03 04 at index give 0x04030201. Index moves past the four
        /// bytes it read.
        /// </summary>
        private static uint ReadU32(byte[] binaryData, ref int index)
        {
            uint value = ((uint)binaryData[index + 3]) << 24 |
                        ((uint)binaryData[index + 2]) << 16 |
                        ((uint)binaryData[index + 1]) << 8 |
                        (binaryData[index]);

            index += 4;

            return value;
        }

        /// <summary>
        /// Same little-endian layout as ReadU32, but the top byte lands in the sign bit, so FF FF
        /// FF FF gives -1.
        /// </summary>
        private static int ReadS32(byte[] binaryData, ref int index)
        {
            int value = ((int)binaryData[index + 3]) << 24 |
                        ((int)binaryData[index + 2]) << 16 |
                        ((int)binaryData[index + 1]) << 8 |
                        (binaryData[index]);

            index += 4;

            return value;
        }

        /// <summary>
        /// If fewer than four bytes remain, ReadBytes returns a shorter array and the indexing
        /// throws IndexOutOfRangeException. DecodeReadings uses that exception to detect the end of
        /// the data.
        /// </summary>
        private static int ReadS32(BinaryReader Reader)
        {
            byte[] UintBytes = Reader.ReadBytes(4);

            int value = ((int)UintBytes[3]) << 24 |
                        ((int)UintBytes[2]) << 16 |
                        ((int)UintBytes[1]) << 8 |
                        (UintBytes[0]);
            return value;
        }

        private static uint ReadU32(BinaryReader Reader)
        {
            byte[] UintBytes = Reader.ReadBytes(4);

            uint value = ((uint)UintBytes[3]) << 24 |
                        ((uint)UintBytes[2]) << 16 |
                        ((uint)UintBytes[1]) << 8 |
                        (UintBytes[0]);
            return value;
        }

        /// <summary>
        /// Little-endian two-byte read: bytes 34 12 give 0x1234.
        /// </summary>
        private static ushort ReadU16(byte[] binaryData, ref int index)
        {
            var value = (ushort)((ushort)(binaryData[index + 1] << 8) |
                                 binaryData[index]);

            index += 2;

            return value;
        }

        private static ushort ReadU16(BinaryReader Reader)
        {
            byte[] UintBytes = Reader.ReadBytes(2);

            var value = (ushort)((ushort)(UintBytes[1] << 8) |
                                 UintBytes[0]);
            return value;
        }

        /// <summary>
        /// Piecewise-linear calibration over CalibrationPoints, which must hold at least two
        /// points. Values below the first ADC point return the first engineering value.
        /// </summary>
        private static double ScaleValue(ushort rawValue)
        {
            double value;

            if (rawValue < CalibrationPoints[0].CalibrationAdcValue)
            {
                value = CalibrationPoints[0].CalibrationEngineeringValue;
                return value;
            }

            int index = 0;
            // Moves forward while the raw value lies beyond the next point. An ADC value of 0 two
            // points ahead stops the search, which marks the end of the used points. The bound of
            // Count-2 keeps index+1 in range, so readings past the last point extrapolate along
            // the last segment.
            for (; index < (CalibrationPoints.Count - 2); index++)
            {
                if (CalibrationPoints[index + 1].CalibrationAdcValue < rawValue &&
                    CalibrationPoints[index + 2].CalibrationAdcValue != 0) continue;
                break;
            }

            // Two equal ADC values would make the division below divide by zero, so the lower
            // engineering value is returned.
            if (CalibrationPoints[index + 1].CalibrationAdcValue == CalibrationPoints[index].CalibrationAdcValue)
            {
                value = CalibrationPoints[index].CalibrationEngineeringValue;
                return value;
            }

            // With points (100,0), (200,1000) and (300,3000), a raw value of 250 stops the loop
            // with index 1 and gives (50*2000)/100+1000 = 2000. A raw value of 350 extrapolates to
            // 4000.
            value = (((double)(rawValue - CalibrationPoints[index].CalibrationAdcValue) *
                    (double)(CalibrationPoints[index + 1].CalibrationEngineeringValue - CalibrationPoints[index].CalibrationEngineeringValue)) /
                   (CalibrationPoints[index + 1].CalibrationAdcValue - CalibrationPoints[index].CalibrationAdcValue)) +
                  CalibrationPoints[index].CalibrationEngineeringValue;
            // Negative results are clamped to zero.
            value = Math.Max(0, value);

            return value;
        }

        /// <summary>
        /// Decode v2 binary files for load/impact and RLM logs where thousandths is selectable.
        /// </summary>
        /// <param name="inputFileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="thousandths"></param>
        private static void DecodeV2BinaryFileToFile(string inputFileName, string outputFileName, bool thousandths)
        {
            // The output file is created or truncated before the input is opened, so a failed
            // decode still leaves whatever rows were written up to that point.
            using (StreamWriter writer = new StreamWriter(outputFileName, false))
            {
                try
                {
                    using (BinaryReader reader = new BinaryReader(File.Open(inputFileName, FileMode.Open)))
                    {
                        int typeOfLogFile = reader.PeekChar();

                        if (typeOfLogFile != V2FileSectionTypeHeaderLoad && 
                            typeOfLogFile != V2FileSectionTypeHeaderRLM && 
                            typeOfLogFile != V2FileSectionTypeHeaderLPRY) throw new Exception("Not a valid binary file");
                    
                        // Sections are read until the stream ends exactly. A read past the end
                        // throws, and the catch below shows a warning.
                        while (reader.BaseStream.Position != reader.BaseStream.Length)
                        {
                            byte recType = reader.ReadByte();
                            byte year;
                            switch (recType)
                            {
                                // Unlike V1, the header stores its date as year, month, day.
                                case V2FileSectionTypeHeaderLoad:
                                    // This is a load/impact log file
                                case V2FileSectionTypeHeaderRLM:
                                    // This is a RLM log file
                                    // Extract header info
                                    year = reader.ReadByte();
                                    byte month = reader.ReadByte();
                                    byte day = reader.ReadByte();

                                    // An invalid date leaves LogDate unchanged from its previous
                                    // value.
                                    try { LogDate = new DateTime(2000 + year, month, day); }
                                    catch (ArgumentOutOfRangeException) { }

                                    ReadingFrequency = ReadU16(reader);

                                    // RlmFile is reset at every header, so later data sections
                                    // follow the most recent header.
                                    RlmFile = false;

                                    if (recType == V2FileSectionTypeHeaderRLM) 
                                    { 
                                        writer.WriteLine("Payout");
                                        RlmFile = true;
                                    }

                                    break;
                                // A count of 1 is expanded to 10 readings for RLM files and 30 for
                                // load files. DecodeReadings then reads that many readings, or
                                // stops when the stream runs out.
                                case V2FileSectionTypeDataLoad:
                                    // Extract data
                                    byte numReadings = reader.ReadByte();
                                    // 1 reading condenses to 1 reading for V2L.
                                    if (numReadings == 1) numReadings = (byte)(RlmFile ? 10 : 30); 
                                    DecodeReadings(writer, reader, numReadings, RlmFile, thousandths);
                                    break;
                                // For these types the type byte itself is the reading count: 0x0A
                                // gives 10 and 0x20 gives 32. The single byte read first is not
                                // used.
                                case 0x0A:  // V3 Load/Impact condensed log - 10 readings per record
                                case 0x20:  // V3 RLM condensed log - 32 readings per record
                                    // V3 logs
                                    year = reader.ReadByte();
                                    DecodeReadings(writer, reader, recType, RlmFile, thousandths);
                                    break;
                                // The LPRY section types are only skipped here: just the type byte
                                // is consumed, and the loop continues with the next byte.
                                case V2FileSectionTypeHeaderLPRY:
                                    break;
                                case V2FileSectionTypeDataLPRY:
                                    break;
                                case 0x09:
                                    // V3 data format LPRY
                                    break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception ends the decode with a warning box, and the method returns
                    // normally to ParseBinaryFileToFile.
                    MessageBox.Show("An error occurred extracting this log file!",
                                    "Error!", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Decode V3 binary files using bitwise decoder.
        /// </summary>
        /// <param name="inputFileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="thousandths"></param>
        private static void DecodeV3BinaryFileToFile(string inputFileName, string outputFileName, bool thousandths)
        {
            // Decoding is passed to BinaryFileV3Decoder, and both streams are closed after
            // DecodeToIntermediateCsv returns.
            using (BinaryReader reader = new BinaryReader(File.Open(inputFileName, FileMode.Open)))
            using (StreamWriter writer = new StreamWriter(outputFileName))
            {
                var fileReader = new BinaryFileReader(reader);
                var fileOutput = new FileOutput(writer);
                var decoder = new BinaryFileV3Decoder(fileReader, fileOutput, thousandths);
                decoder.DecodeToIntermediateCsv();
            }
        }

        /// <summary>
        /// Decode V2 LPR binary file
        /// </summary>
        /// <param name="inputFileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="thousandths"></param>
        private static void DecodeV2BinaryFileToFileLPR(string inputFileName, string outputFileName, bool thousandths)
        {
            // With thousandths on, a load value of 12345 is written as 12.345. With it off, the
            // value is written unscaled as 12345.
            double scaleFactor = thousandths ? 1000.0 : 1.0;
            string format = thousandths ? "0.000" : "0";

            using (BinaryReader reader = new BinaryReader(File.Open(inputFileName, FileMode.Open)))
            using (StreamWriter writer = new StreamWriter(outputFileName))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var lprSectionType = reader.ReadByte();

                    switch (lprSectionType)
                    {
                        case V2FileSectionTypeHeaderLPRY:
                            // Extract header info
                            byte year = reader.ReadByte();
                            byte month = reader.ReadByte();
                            byte day = reader.ReadByte();

                            ReadingFrequency = ReadU16(reader);

                            try { LogDate = new DateTime(2000 + year, month, day); }
                            catch (Exception) { LogDate = new DateTime(1970, 1, 1); }
                            // The first output line names the log type before any data rows.
                            writer.WriteLine("LoadMotions");
                            break;
                        case V2FileSectionTypeDataLPRY:
                            // Extract data
                            byte numReadings = reader.ReadByte();

                            // Here the first-point time is already in milliseconds and is not
                            // multiplied by ten as it is in V1.
                            var timeAtFirstPoint = ReadU32(reader);

                            var dateFirstPoint = LogDate.AddMilliseconds(timeAtFirstPoint);

                            for (int i = 0; i < numReadings; i++)
                            {
                                string dataLine = dateFirstPoint.ToString("dd/MM/yyyy HH:mm:ss.f");

                                // Each reading holds four signed 32-bit values. The first is the
                                // load and follows the thousandths setting. The other three are
                                // divided by ten, so 253 is written as 25.3.
                                int data = ReadS32(reader);
                                dataLine += "," + (data / scaleFactor).ToString(format);
                                data = ReadS32(reader);
                                dataLine += "," + (data / 10.0).ToString("0.0");
                                data = ReadS32(reader);
                                dataLine += "," + (data / 10.0).ToString("0.0");
                                data = ReadS32(reader);
                                dataLine += "," + (data / 10.0).ToString("0.0");
                                writer.WriteLine(dataLine);
                                dateFirstPoint = dateFirstPoint.AddMilliseconds(ReadingFrequency);
                            }
                            break;
                        default:
                            // This exception is not caught here and passes out through
                            // ParseBinaryFileToFile to its caller.
                            throw new Exception("Section Type " + lprSectionType.ToString() + " is not supported");
                    }
                }
            }
        }

        /// <summary>
        /// Decode readings for V2 binary file (not bit mapping).
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="reader"></param>
        /// <param name="numReadings"></param>
        /// <param name="rlmFile"></param>
        /// <param name="thousandths"></param>
        private static void DecodeReadings(StreamWriter writer, BinaryReader reader, byte numReadings, bool rlmFile, bool thousandths)
        {
            // Shared by the V2 load and RLM data sections and the V3 condensed sections. It reads
            // a U32 millisecond offset from LogDate and then numReadings readings.
            try
            {
                uint timeAtFirstPoint = ReadU32(reader);

                DateTime dateFirstPoint = LogDate.AddMilliseconds(timeAtFirstPoint);

                double scaleFactor = thousandths ? 1000.0 : 1.0;
                string format = thousandths ? "0.000" : "0";

                for (int i = 0; i < numReadings; i++)
                {
                    // The format shows tenths of a second only, so readings closer together than
                    // 100 ms can share a printed time.
                    string dataLine = dateFirstPoint.ToString("dd/MM/yyyy HH:mm:ss.f") + ",";

                    if (rlmFile)
                    {
                        // An RLM reading is three signed values: the first follows the thousandths
                        // setting, the second is divided by 1000 and shown with three decimals,
                        // and the third is divided by 1000 and shown with two.
                        dataLine += (ReadS32(reader) / scaleFactor).ToString(format) + ",";
                        dataLine += (ReadS32(reader) / 1000.0f).ToString("0.000") + ",";
                        dataLine += (ReadS32(reader) / 1000.0f).ToString("0.00");
                    }
                    else
                    {
                        // A load reading is one value repeated in all three columns, matching the
                        // three-column layout of the RLM rows.
                        string val = (ReadS32(reader) / scaleFactor).ToString(format);
                        dataLine += val + ",";
                        dataLine += val + ",";
                        dataLine += val;
                    }
                    writer.WriteLine(dataLine);
                    // With ReadingFrequency 100 and a first-point offset of 5000, rows are stamped
                    // 00:00:05.0, 00:00:05.1, and so on.
                    dateFirstPoint = dateFirstPoint.AddMilliseconds(ReadingFrequency);
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
        }
    }
}
