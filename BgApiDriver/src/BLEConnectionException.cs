using System;

namespace BgApiDriver
{
    /// <summary>
    /// Raised when a transmitter cannot be reached or does not answer.
    /// </summary>
    public class BLEConnectionException : Exception
    {
        public BLEConnectionException(string msg) : base(msg) { }
    }
}
