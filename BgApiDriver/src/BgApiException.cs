/*
 * Exception subclass carrying only a message, passed straight to the base Exception.
 */
using System;

namespace BgApiDriver
{
    public class BgApiException : Exception
    {
        public BgApiException(string msg) : base(msg) { }
    }
}
