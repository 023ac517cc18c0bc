using System;
using System.Collections.Generic;
using System.IO.Ports;
using NLog;

namespace driver_config_common.Ports
{
    /// <summary>
    /// DALI adapter on a serial port (COMx, or any serial device path). 19200 baud with the
    /// port's default line settings, 1 s read and write timeouts. Bus logging packets that come
    /// while a reply is read are set aside for the poller.
    /// </summary>
    public class PortSerial : ICompatibleDaliPort, IDaliFramePort, IDaliActivityPort
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        const int BAUD_RATE = 19200;
        const int TIMEOUT_MS = 1000;
        const byte LOG_PACKET = 0x83;

        private readonly string portName;
        private SerialPort serialPort;
        private readonly object readLock = new object();
        private readonly Queue<byte[]> activity = new Queue<byte[]>();
        private readonly Queue<byte[]> replies = new Queue<byte[]>();

        public PortSerial(string portName)
        {
            this.portName = portName;
        }

        public string GetName()
        {
            return portName;
        }

        // The adapter box shows the port by its name
        public override string ToString()
        {
            return GetName();
        }

        /// <summary>
        /// Opens the port and switches the adapter's bus logging off. An open port stays as it
        /// is. Any failure (no such port, no answer to the logging command) closes the port again
        /// and returns false.
        /// </summary>
        public bool Open()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                return true;
            }

            try
            {
                // RTS and DTR are left as the port has them: a pseudo-terminal has no modem lines.
                serialPort = new SerialPort(portName, BAUD_RATE);
                serialPort.ReadTimeout = TIMEOUT_MS;
                serialPort.WriteTimeout = TIMEOUT_MS;
                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();

                // Switch logging off, so that only replies to our own requests come back
                Send(new byte[] { 0x82, 0x02, 0x00 });
                Recv();
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Opening serial port {portName} failed");
                Close();
                return false;
            }
        }

        public void Close()
        {
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort.Dispose();
                serialPort = null;
            }
        }

        void IDaliFramePort.Send(byte[] payload)
        {
            Send(payload);
        }

        byte[] IDaliFramePort.Recv()
        {
            return Recv();
        }

        private void Send(byte[] payload)
        {
            byte[] buffer = new byte[payload.Length + 1];
            buffer[0] = (byte)payload.Length;
            Array.Copy(payload, 0, buffer, 1, payload.Length);
            serialPort.Write(buffer, 0, buffer.Length);
        }

        void IDaliActivityPort.SetLogging(bool on)
        {
            Send(new byte[] { 0x82, 0x02, (byte)(on ? 0x01 : 0x00) });
            Recv();
        }

        /// <summary>
        /// A packet set aside, else one that has arrived; a reply read here waits for Recv.
        /// </summary>
        byte[] IDaliActivityPort.RecvActivity()
        {
            lock (readLock)
            {
                if (activity.Count == 0 && serialPort.BytesToRead > 0)
                {
                    byte[] packet = ReadPacket();
                    (IsActivity(packet) ? activity : replies).Enqueue(packet);
                }
                return activity.Count > 0 ? activity.Dequeue() : null;
            }
        }

        private static bool IsActivity(byte[] packet)
        {
            return packet != null && packet[0] == LOG_PACKET;
        }

        private byte[] Recv()
        {
            lock (readLock)
            {
                if (replies.Count > 0)
                {
                    return replies.Dequeue();
                }
                byte[] packet = ReadPacket();
                while (IsActivity(packet))
                {
                    activity.Enqueue(packet);
                    packet = ReadPacket();
                }
                return packet;
            }
        }

        private byte[] ReadPacket()
        {
            // The first byte is the reply length; a timeout on any byte throws TimeoutException
            int length = serialPort.ReadByte();
            if (length == 0)
            {
                return null;
            }
            byte[] reply = new byte[length];
            for (int i = 0; i < length; ++i)
            {
                reply[i] = (byte)serialPort.ReadByte();
            }
            return reply;
        }
    }
}
