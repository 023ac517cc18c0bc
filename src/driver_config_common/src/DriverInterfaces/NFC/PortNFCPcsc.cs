/*
 * Drives an NFC reader through the Windows winscard API: Open gets a context, SetRF(true) makes a
 * card connection, and Transmit sends APDUs over it. GetElvotraTags connects and then hands the
 * tag factory a PcscTagMemory that wraps this port and reads the tag block by block through
 * Transmit. The context and card handles are shared state, so Open must come before SetRF. Close
 * disconnects the card before it releases the context. ListReaders stands apart, with its own
 * short-lived context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// A USB NFC reader reached through the system's PC/SC interface (Windows). The tag in its
    /// field is read and written with the PC/SC storage card commands READ BINARY and UPDATE
    /// BINARY, one 4-byte block each.
    /// </summary>
    public class PortNFCPcsc : IPortNFC
    {
        /// <summary>
        /// These values go straight to winscard as scope, share mode, protocols and disconnect
        /// disposition; MAX_BLOCKS caps a full read at 256 blocks of 4 bytes.
        /// </summary>
        const uint SCOPE_USER = 0;
        const uint SHARE_SHARED = 2;
        const uint PROTOCOL_T0_T1 = 3;
        const uint UNPOWER_CARD = 2;
        const int MAX_BLOCKS = 256;

        /// <summary>
        /// Mirrors SCARD_IO_REQUEST; Length holds the size of the struct itself, 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public uint Protocol;
            public uint Length;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr context);

        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        private static extern int SCardListReaders(IntPtr context, string groups, char[] readers, ref int length);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        private static extern int SCardConnect(IntPtr context, string reader, uint shareMode, uint protocols, out IntPtr card, out uint activeProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr card, uint disposition);

        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, int sendLength, IntPtr recvPci, byte[] recv, ref int recvLength);

        private readonly string readerName;
        private readonly ElvotraTagFactory tagFactory;
        private IntPtr context;
        private IntPtr card;
        private uint protocol;

        internal PortNFCPcsc(string readerName, ElvotraTagFactory tagFactory)
        {
            this.readerName = readerName;
            this.tagFactory = tagFactory;
        }

        /// <summary>
        /// The names of the PC/SC readers; none on systems other than Windows.
        /// </summary>
        internal static List<string> ListReaders()
        {
            // The operating system is checked first, so winscard is never called elsewhere; a
            // failed context also gives an empty list.
            if (!OperatingSystem.IsWindows() || SCardEstablishContext(SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out IntPtr ctx) != 0)
            {
                return new List<string>();
            }
            try
            {
                int length = 0;
                // The first call passes no buffer and only learns the needed length in chars; the
                // second call fills the buffer.
                if (SCardListReaders(ctx, null, null, ref length) != 0)
                {
                    return new List<string>();
                }
                var names = new char[length];
                if (SCardListReaders(ctx, null, names, ref length) != 0)
                {
                    return new List<string>();
                }
                // The answer is a list of names, each ended by a NUL, with an extra NUL at the
                // end; dropping empty entries leaves just the names.
                return new string(names, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            finally
            {
                SCardReleaseContext(ctx);
            }
        }

        public string GetName()
        {
            return readerName;
        }

        // The adapter box shows the port by its name
        public override string ToString()
        {
            return GetName();
        }

        public void Open()
        {
            // An existing context is kept, so a second Open does nothing.
            if (context == IntPtr.Zero)
            {
                Check(SCardEstablishContext(SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context), "SCardEstablishContext");
            }
        }

        public void Close()
        {
            // The card is disconnected first, since its handle belongs to the context released
            // below.
            SetRF(false);
            if (context != IntPtr.Zero)
            {
                SCardReleaseContext(context);
                context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The field powers the tag while it is connected; off unpowers it.
        /// </summary>
        public void SetRF(bool on)
        {
            if (on && card == IntPtr.Zero)
            {
                // A failed connect, for example with no tag in the field, is raised by Check as an
                // IOException; GetElvotraTags turns that into an empty list.
                Check(SCardConnect(context, readerName, SHARE_SHARED, PROTOCOL_T0_T1, out card, out protocol), "SCardConnect");
            }
            else if (!on && card != IntPtr.Zero)
            {
                SCardDisconnect(card, UNPOWER_CARD);
                card = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The tag in the field when it is an Elvotra tag; none when no tag answers.
        /// </summary>
        public List<IElvotraTag> GetElvotraTags()
        {
            var tags = new List<IElvotraTag>();
            try
            {
                SetRF(true);
            }
            catch (IOException)
            {
                return tags;
            }
            // A null from the factory leaves the list empty.
            IElvotraTag tag = tagFactory.Create(new PcscTagMemory(this));
            if (tag != null)
            {
                tags.Add(tag);
            }
            return tags;
        }

        // The answer with its status word (0x90 0x00 when done)
        private byte[] Transmit(byte[] apdu)
        {
            var request = new IoRequest { Protocol = protocol, Length = (uint)Marshal.SizeOf<IoRequest>() };
            // 258 bytes holds 256 data bytes plus the two status bytes; after the call, length
            // holds the bytes actually received.
            var answer = new byte[258];
            int length = answer.Length;
            Check(SCardTransmit(card, ref request, apdu, apdu.Length, IntPtr.Zero, answer, ref length), "SCardTransmit");
            return answer.Take(length).ToArray();
        }

        private static bool Done(byte[] answer)
        {
            // At least the two status bytes are needed, so a short or empty answer counts as
            // refused.
            return answer.Length >= 2 && answer[answer.Length - 2] == 0x90 && answer[answer.Length - 1] == 0x00;
        }

        private static void Check(int result, string what)
        {
            if (result != 0)
            {
                throw new IOException($"{what} failed: 0x{result:X8}");
            }
        }

        private class PcscTagMemory : ITagMemory
        {
            private readonly PortNFCPcsc port;

            public PcscTagMemory(PortNFCPcsc port)
            {
                this.port = port;
            }

            // Blocks from 0 until the tag refuses one (its end)
            public List<byte> Read()
            {
                var bytes = new List<byte>();
                for (int block = 0; block < MAX_BLOCKS; block++)
                {
                    // READ BINARY with the block number in P2, asking for 4 bytes; the cast to
                    // byte is exact because MAX_BLOCKS keeps block at 255 or below.
                    byte[] answer = port.Transmit(new byte[] { 0xFF, 0xB0, 0x00, (byte)block, 4 });
                    // A transport failure throws from Transmit rather than ending the loop; only a
                    // refused status ends it.
                    if (!Done(answer))
                    {
                        break;
                    }
                    bytes.AddRange(answer.Take(answer.Length - 2));
                }
                return bytes;
            }

            public void WriteBlock(uint block, byte[] data)
            {
                // UPDATE BINARY with the block number in P2 and the data length in Lc, each one
                // byte, followed by the data.
                byte[] apdu = new byte[] { 0xFF, 0xD6, 0x00, (byte)block, (byte)data.Length }.Concat(data).ToArray();
                if (!Done(port.Transmit(apdu)))
                {
                    throw new IOException($"Writing block {block} of the tag failed");
                }
            }
        }
    }
}
