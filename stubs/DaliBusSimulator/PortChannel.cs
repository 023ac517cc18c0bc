// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// The byte stream the adapter serves on: on Linux a pseudo-terminal linked at the port path, on
// Windows one end of a virtual COM pair opened as a serial port.
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace DaliBusSimulator
{
    public interface IPortChannel : IDisposable
    {
        // Blocks until one byte arrives; -1 when the stream has ended.
        int ReadByte();
        void Write(byte[] bytes);
        // Writes the bytes only when the other end can take them at once; false when dropped.
        bool TryWrite(byte[] bytes);
    }

    public class SerialChannel : IPortChannel
    {
        SerialPort _port;

        public SerialChannel(string path)
        {
            _port = new SerialPort(path, 19200);
            _port.ReadTimeout = SerialPort.InfiniteTimeout;
            _port.Open();
        }

        public int ReadByte()
        {
            return _port.ReadByte();
        }

        public void Write(byte[] bytes)
        {
            _port.Write(bytes, 0, bytes.Length);
        }

        public bool TryWrite(byte[] bytes)
        {
            // A write the other end does not take within the timeout is given up
            _port.WriteTimeout = 1;
            try
            {
                _port.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            finally
            {
                _port.WriteTimeout = SerialPort.InfiniteTimeout;
            }
        }

        public void Dispose()
        {
            _port.Close();
        }
    }

    public class PseudoTerminal : IPortChannel
    {
        const int O_RDWR = 0x0002;
        const int O_NOCTTY = 0x0100;
        const int TCSANOW = 0;
        const int EINTR = 4;
        const int FIONREAD = 0x541B;
        // The client's unread bytes past which a write may block: the terminal's input buffer holds 4096
        const int UnreadLimit = 1024;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern int ioctl(int fd, UIntPtr request, out int count);

        int _master = -1;
        int _slave = -1;
        string _link;
        byte[] _one = new byte[1];

        public string SlavePath { get; private set; }

        public PseudoTerminal(string link)
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            Check(_master, "posix_openpt");
            Check(grantpt(_master), "grantpt");
            Check(unlockpt(_master), "unlockpt");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            // Our own descriptor of the slave side keeps the terminal alive between clients, so a
            // client closing the port does not give EIO here.
            _slave = open(SlavePath, O_RDWR | O_NOCTTY);
            Check(_slave, "open " + SlavePath);
            // Raw mode: no echo, no line editing, no translation of bytes. The buffer is larger
            // than struct termios on any libc.
            var termios = new byte[256];
            Check(tcgetattr(_slave, termios), "tcgetattr");
            cfmakeraw(termios);
            Check(tcsetattr(_slave, TCSANOW, termios), "tcsetattr");

            _link = link;
            File.Delete(link);
            File.CreateSymbolicLink(link, SlavePath);
        }

        static void Check(int result, string what)
        {
            if (result < 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), what + " failed");
            }
        }

        public int ReadByte()
        {
            while (true)
            {
                long n = (long)read(_master, _one, (IntPtr)1);
                if (n == 1)
                {
                    return _one[0];
                }
                if (n == 0)
                {
                    return -1;
                }
                if (Marshal.GetLastWin32Error() != EINTR)
                {
                    return -1;
                }
            }
        }

        public void Write(byte[] bytes)
        {
            int done = 0;
            while (done < bytes.Length)
            {
                var rest = new byte[bytes.Length - done];
                Array.Copy(bytes, done, rest, 0, rest.Length);
                long n = (long)write(_master, rest, (IntPtr)rest.Length);
                if (n < 0)
                {
                    if (Marshal.GetLastWin32Error() == EINTR)
                    {
                        continue;
                    }
                    throw new IOException("write to pseudo-terminal failed");
                }
                done += (int)n;
            }
        }

        public bool TryWrite(byte[] bytes)
        {
            // What the client has not read yet waits on the slave side, which our descriptor sees
            if (ioctl(_slave, (UIntPtr)FIONREAD, out int unread) < 0 || unread > UnreadLimit)
            {
                return false;
            }
            Write(bytes);
            return true;
        }

        public void Dispose()
        {
            if (_link != null)
            {
                File.Delete(_link);
                _link = null;
            }
            if (_slave >= 0)
            {
                close(_slave);
                _slave = -1;
            }
            if (_master >= 0)
            {
                close(_master);
                _master = -1;
            }
        }
    }
}
