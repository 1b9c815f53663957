// Stand-in plumbing: a pseudo-terminal that the device stand-ins sit behind. The code under test
// opens SlavePath as its serial port; the stand-in reads and writes the master side.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DeviceStandIns
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buffer, UIntPtr length);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, UIntPtr count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        private readonly int master;
        private readonly object writeLock = new object();

        public string SlavePath { get; private set; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[128];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, (UIntPtr)name.Length) != 0)
            {
                throw new IOException("Cannot open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        }

        /// <summary>
        /// Reads what the slave side wrote, waiting at most timeoutMs; 0 when nothing came (or the
        /// slave side is closed).
        /// </summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            PollFd fds = new PollFd { fd = master, events = POLLIN };
            if (poll(ref fds, (UIntPtr)1, timeoutMs) <= 0)
            {
                return 0;
            }
            long count = (long)read(master, buffer, (UIntPtr)buffer.Length);
            if (count <= 0)
            {
                // The slave is not open: wait for it rather than spin.
                Thread.Sleep(timeoutMs);
                return 0;
            }
            return (int)count;
        }

        /// <summary>
        /// Sends bytes to the slave side; they are lost while it is not open.
        /// </summary>
        public void Write(byte[] data)
        {
            lock (writeLock)
            {
                write(master, data, (UIntPtr)data.Length);
            }
        }

        public void Dispose()
        {
            close(master);
        }
    }
}
