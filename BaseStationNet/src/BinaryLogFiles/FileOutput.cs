/*
 * Passes each line to a StreamWriter, which adds its own line terminator. Flushing and closing
 * belong to whoever owns the writer.
 */
using System.IO;

namespace BaseStationNet.BinaryLogFiles
{
    /// <summary>
    /// IFileOutput over a StreamWriter.
    /// </summary>
    public class FileOutput : IFileOutput
    {
        private readonly StreamWriter writer;

        public FileOutput(StreamWriter writer)
        {
            this.writer = writer;
        }

        public void WriteLine(string toOutput)
        {
            writer.WriteLine(toOutput);
        }
    }
}
