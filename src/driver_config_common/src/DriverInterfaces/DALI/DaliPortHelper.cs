using System;
using driver_config_common.Ports;
using static driver_config_common.src.Driver.IO.DaliCommandConstants;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Sends DALI frames through an adapter port. A request payload is [kind, addressByte,
    /// opcodeOrData]; the reply payload starts with a status byte and carries the answer of a
    /// query as its last byte.
    /// </summary>
    public class DaliPortHelper
    {
        /// <summary>
        /// No control gear answered the query (adapter status 0x6B).
        /// </summary>
        public class NoResponseException : Exception
        {
            public NoResponseException() : base("No response") { }
        }

        /// <summary>
        /// Several control gear answered at once (adapter status 0x6C).
        /// </summary>
        public class MultipleResponseException : Exception
        {
            public MultipleResponseException() : base("Multiple response") { }
        }

        const int DALI_RETRIES = 10;

        const byte KIND_FORWARD_16 = 0x51;
        const byte KIND_QUERY_16 = 0x55;
        const byte KIND_TWICE = 0x80;

        const byte STATUS_NO_RESPONSE = 0x6B;
        const byte STATUS_MULTIPLE_RESPONSE = 0x6C;
        const byte STATUS_BUSY = 0x74;

        private readonly IDaliFramePort port;

        public DaliPortHelper(ICompatibleDaliPort port)
        {
            this.port = (IDaliFramePort)port;
        }

        /// <summary>
        /// Sends a forward frame (optionally twice). WRITE MEMORY LOCATION gets a second reply
        /// from the adapter, the gear's answer to the write; it is read and dropped.
        /// </summary>
        internal void SendCommand(byte addressByte, byte data, bool twice = false)
        {
            byte kind = KIND_FORWARD_16;
            if (twice)
            {
                kind |= KIND_TWICE;
            }
            Transfer(new byte[] { kind, addressByte, data });

            if (addressByte == WRITE_MEMORY_LOCATION)
            {
                port.Recv();
            }
        }

        /// <summary>
        /// Sends a query frame and returns the answer of the one gear that answered.
        /// </summary>
        internal byte SendQuery(byte addressByte, byte data)
        {
            return Transfer(new byte[] { KIND_QUERY_16, addressByte, data });
        }

        /// <summary>
        /// Sends the payload, again while the adapter answers busy (up to DALI_RETRIES sends in
        /// all), and maps the status of the last reply. A reply without an answer byte gives 0.
        /// </summary>
        private byte Transfer(byte[] payload)
        {
            byte[] reply = null;
            for (int i = 0; i < DALI_RETRIES; ++i)
            {
                port.Send(payload);
                reply = port.Recv();
                if (reply == null || reply[0] != STATUS_BUSY)
                {
                    break;
                }
            }

            if (reply == null)
            {
                return 0;
            }
            if (reply[0] == STATUS_NO_RESPONSE)
            {
                throw new NoResponseException();
            }
            if (reply[0] == STATUS_MULTIPLE_RESPONSE)
            {
                throw new MultipleResponseException();
            }
            if (reply[0] == STATUS_BUSY)
            {
                throw new TimeoutException("DALI adapter stayed busy");
            }
            if (reply.Length > 1)
            {
                return reply[reply.Length - 1];
            }
            return 0;
        }
    }
}
