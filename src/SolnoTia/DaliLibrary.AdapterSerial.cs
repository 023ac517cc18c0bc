/*
 * Carries DaliLibrary frames over a serial port at 19200 baud with one-second read and write
 * timeouts. Send writes a length byte followed by the payload, and Recv reads a length byte and
 * then that many bytes, returning null for a zero length so that SendRetry resends. Open connects
 * only to a name the system currently lists, flushes both buffers and completes one Send/Recv
 * exchange before reporting success; any exception there closes the port and is rethrown. Close,
 * Finish and the finalizer all release the port and reset m_serialPort to null, so later calls do
 * nothing.
 */
using System;
using System.IO.Ports;
using System.Runtime.ExceptionServices;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        public class AdapterSerial : Adapter
        {
            private DaliLibrary m_dali;
            byte[] m_outputBuffer;
            SerialPort m_serialPort;

            public AdapterSerial(DaliLibrary dali)
            {
                m_dali = dali;
                // One length byte plus up to 36 payload bytes, so Send needs bytes.Length of 36 or
                // less.
                m_outputBuffer = new byte[37];
            }

            public bool Open(string port)
            {
                var ports = SerialPort.GetPortNames();
                
                try
                {
                    foreach (var i in ports)
                    {
                        if (i.Equals(port))
                        {
                            m_serialPort = new SerialPort(port, 19200);
                            m_serialPort.RtsEnable = true;
                            m_serialPort.ReadTimeout = 1000;
                            m_serialPort.WriteTimeout = 1000;
                            m_serialPort.DtrEnable = false;
                            m_serialPort.Open();
                            m_serialPort.DiscardInBuffer();
                            m_serialPort.DiscardOutBuffer();
                            // Switch logging off, just in case
                            var outputBuffer = new byte[3] { 0x82, 0x02, 0x00 }; // Set Logging command
                            Send(outputBuffer);
                            // Reads and discards the reply so it is not taken as the answer to the
                            // first real command.
                            Recv();
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Releases the half-opened port before rethrowing; DaliLibrary.Open swallows
                    // the exception and tries the next adapter.
                    Close();
                    throw;
                }
                // Reached when no listed port name matches exactly.
                return false;
            }

            public string[] ListAvailablePorts()
            {
                return SerialPort.GetPortNames();
            }

            public void Close()
            {
                Finish();
            }

            ~AdapterSerial()
            {
                Finish();
            }
            public void Finish()
            {
                if (m_serialPort != null)
                {
                    m_serialPort.Close();
                    m_serialPort.Dispose();
                    m_serialPort = null;
                }
            }

            public void Send(byte[] bytes)
            {
                m_outputBuffer[0] = (byte)(bytes.Length);
                int i = 1;
                foreach(var val in bytes)
                {
                    m_outputBuffer[i] = val;
                    i++;
                }
                try
                {
                    // Writes only the filled prefix, e.g. a 3-byte frame writes 4 bytes.
                    m_serialPort.Write(m_outputBuffer, 0, bytes.Length + 1);
                } catch(TimeoutException) { throw; }
                catch (Exception)
                {
                    throw;
                }
            }

            public byte[] Recv()
            {
                try
                {
                    // Each ReadByte blocks up to the 1000 ms ReadTimeout; a silent adapter raises
                    // TimeoutException, which SendRetry passes on without retrying.
                    byte length = (byte)(m_serialPort.ReadByte());
                    if (length > 0)
                    {
                        byte[] retVal = new byte[length];
                        for (int i = 0; i < length; ++i)
                        {
                            retVal[i] = (byte)(m_serialPort.ReadByte());
                        }

                        return retVal;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (TimeoutException) { throw; }
                catch (Exception)
                {
                    throw;
                }

            }
        }
    }
}
