/*
 * Declares the log file types, the numbered section identifiers and the output and reader
 * interfaces for binary log files; readers report position and length and read fixed-width
 * integers.
 */
namespace BaseStationNet.BinaryLogFiles
{
    internal enum FileType
    {
        Unknown,
        Standard,
        RLM,
        PRY
    }

    public interface IFileOutput
    {
        void WriteLine(string toOutput);
    }

    public enum V3BinaryFileSections
    {
        /// <summary>
        /// Values 9 to 12 are set explicitly.
        /// </summary>
        FileDateHeader = 9,
        LoadData = 10,
        RlmLoadData = 11,
        PryLoadData = 12,
    }

    public interface IFileReader
    {
        long GetPosition();
        long GetLength();
        byte ReadByte();
        ushort ReadU16LE();
        uint ReadU32LE();
        int ReadS32LE();
        short ReadS16LE();
    }
}
