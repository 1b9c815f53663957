/*
 * All state is guarded by one lock, so settings changes from the window and readings arriving on
 * other threads cannot interleave. Each reading becomes one line, formatted with the invariant
 * culture so the CSV is the same on any locale. Stop is one-way: no method clears the stopped
 * flag.
 */
using System;
using System.Globalization;
using System.IO;
using TelemetryNet;

namespace BaseStationNet.CentralisedLogger
{
    /// <summary>
    /// Appends every reading as a CSV line to one file per day (yyyy-MM-dd.csv) in the logging
    /// directory, while logging is enabled and the directory exists. A new file starts with a
    /// header line. Nothing is written once stopped.
    /// </summary>
    internal class CentralisedLogManager
    {
        private const string Header = "Time,Cell Name,Address,Reading,Peak,Battery,Signal Strength";

        private readonly object logLock = new object();
        /// <summary>
        /// The setter does not check the directory. It is checked on every reading, so a directory
        /// created later starts receiving lines without a restart.
        /// </summary>
        private string loggingDirectory;
        private bool enabled;
        private bool stopped;

        public CentralisedLogManager(string loggingDirectory, bool enabled)
        {
            this.loggingDirectory = loggingDirectory;
            this.enabled = enabled;
        }

        public void SetLoggingEnabled(bool enabled)
        {
            lock (logLock)
            {
                this.enabled = enabled;
            }
        }

        public void SetLoggingDirectory(string loggingDirectory)
        {
            lock (logLock)
            {
                this.loggingDirectory = loggingDirectory;
            }
        }

        public void LogDetailedReading(DetailedDataReceivedEventArgs reading, string cellName)
        {
            lock (logLock)
            {
                if (!enabled || stopped || string.IsNullOrEmpty(loggingDirectory) || !Directory.Exists(loggingDirectory))
                {
                    return;
                }

                DateTime now = DateTime.Now;
                // The file name uses the local date at the moment of writing, so the first reading
                // after midnight opens a new file with its own header.
                string fileName = Path.Combine(loggingDirectory, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv");
                // Commas in the cell name become spaces so each line keeps exactly seven columns.
                // The address is cut to its low 32 bits and printed as 8 hex digits, so
                // 0x1_0000ABCD becomes 0000ABCD.
                string line = string.Join(",",
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    cellName.Replace(",", " "),
                    (reading.SenderAddress & 0xFFFFFFFF).ToString("X8"),
                    reading.Reading.ToString(CultureInfo.InvariantCulture),
                    reading.PeakValue.ToString(CultureInfo.InvariantCulture),
                    reading.BatteryLevel.ToString(CultureInfo.InvariantCulture),
                    reading.SignalStrength.ToString(CultureInfo.InvariantCulture));
                try
                {
                    // The existence check and the append happen under the lock, so two readings
                    // cannot both see a missing file and write the header twice.
                    bool newFile = !File.Exists(fileName);
                    File.AppendAllText(fileName, (newFile ? Header + Environment.NewLine : "") + line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A directory that cannot be written to loses the reading; the program goes on.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void Stop()
        {
            lock (logLock)
            {
                stopped = true;
            }
        }
    }
}
