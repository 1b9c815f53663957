using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TelemetryNet
{
    /// <summary>
    /// Prepares firmware files for transfer to a device.
    /// </summary>
    public static class FirmwareFileManager
    {
        /// <summary>
        /// Writes an Intel HEX file's records in binary, each as type, length, address high,
        /// address low and the data bytes, up to and including the EndOfFile record. Returns false
        /// and writes nothing for a missing file, a malformed line, a bad checksum, an unknown
        /// record type or a file without an EndOfFile record.
        /// </summary>
        public static bool CompressHexFile(string hexFileName, string outputFileName)
        {
            List<byte> output = new List<byte>();
            try
            {
                foreach (string rawLine in File.ReadAllLines(hexFileName))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    {
                        return false;
                    }

                    // Byte count, address (2), record type, data, checksum.
                    byte[] record = new byte[(line.Length - 1) / 2];
                    byte sum = 0;
                    for (int i = 0; i < record.Length; i++)
                    {
                        if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record[i]))
                        {
                            return false;
                        }
                        sum += record[i];
                    }
                    if (sum != 0 || record[0] != record.Length - 5 || !Enum.IsDefined(typeof(IHexRecordType), (int)record[3]))
                    {
                        return false;
                    }

                    output.Add(record[3]);
                    output.Add(record[0]);
                    output.Add(record[1]);
                    output.Add(record[2]);
                    for (int i = 4; i < record.Length - 1; i++)
                    {
                        output.Add(record[i]);
                    }

                    if (record[3] == (byte)IHexRecordType.EndOfFile)
                    {
                        File.WriteAllBytes(outputFileName, output.ToArray());
                        return true;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }
    }
}
