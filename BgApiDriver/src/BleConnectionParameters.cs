namespace BgApiDriver
{
    /// <summary>
    /// Parameters of an open connection, as the dongle reports them.
    /// </summary>
    class BleConnectionParameters
    {
        private readonly int m_interval;
        private readonly int m_latency;
        private readonly int m_timeout;

        public BleConnectionParameters(int interval, int latency, int timeout)
        {
            m_interval = interval;
            m_latency = latency;
            m_timeout = timeout;
        }
    }
}
