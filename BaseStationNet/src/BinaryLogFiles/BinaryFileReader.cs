/*
 * Adapts a BinaryReader to IFileReader so a decoder can read fixed-width little-endian fields one
 * at a time. A decoder loops while GetPosition is below GetLength.
 */
using System.IO;

namespace BaseStationNet.BinaryLogFiles
{
    /// <summary>
    /// IFileReader over a BinaryReader, which reads little-endian and throws EndOfStreamException
    /// past the end of the stream.
    /// </summary>
    public class BinaryFileReader : IFileReader
    {
        private readonly BinaryReader reader;

        public BinaryFileReader(BinaryReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// Position and Length come from the underlying stream. Both throw NotSupportedException on
        /// a stream that cannot seek, so the reader must wrap a seekable stream such as a file.
        /// </summary>
        public long GetPosition()
        {
            return reader.BaseStream.Position;
        }

        public long GetLength()
        {
            return reader.BaseStream.Length;
        }

        public byte ReadByte()
        {
            return reader.ReadByte();
        }

        public ushort ReadU16LE()
        {
            return reader.ReadUInt16();
        }

        public uint ReadU32LE()
        {
            return reader.ReadUInt32();
        }

        public int ReadS32LE()
        {
            return reader.ReadInt32();
        }

        public short ReadS16LE()
        {
            return reader.ReadInt16();
        }
    }
}
