/*
 * Records every frame passed to Send in m_outputLog instead of transmitting it, length byte first
 * as AdapterSerial writes it, so a test can check a sequence of DaliLibrary calls against expected
 * bytes with Compare. Open accepts only the GetName value and starts a fresh log,
 * ListAvailablePorts returns null so the port is never announced, and Recv always returns the same
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        public class AdapterLogger : Adapter
        {
            /// <summary>
            /// Null until Open or ResetLog runs, so Send and Compare need one of them first.
            /// </summary>
            List<byte> m_outputLog;

            public void Finish() 
            {
            }

            public AdapterLogger ()
            {
                
            }

            public String[] ListAvailablePorts()
            {
                return null; // Not real adapter, don't show it in port list
            }

            public bool Open(string port)
            {
                if (port.Equals(GetName()))
                {
                    ResetLog();
                    return true;
                }
                return false;
            }

            public void Close() { }

            public void ResetLog()
            {
                m_outputLog = new List<byte>();
            }

            /// <summary>
            /// Clears the log on both outcomes, so each call checks only the frames logged since
            /// the last Compare, Open or ResetLog.
            /// </summary>
            public bool Compare(byte [] referenceOutput)
            {
                if (referenceOutput.Length != m_outputLog.Count)
                {
                    Util.PrintByteArray("reference", referenceOutput);
                    Util.PrintByteArray("result", m_outputLog.ToArray());
                    ResetLog();
                    return false;
                }
                for (int i = 0; i < referenceOutput.Length; ++i )
                {
                    if (m_outputLog[i] != referenceOutput[i])
                    {
                        Util.PrintByteArray("reference", referenceOutput);
                        Util.PrintByteArray("result", m_outputLog.ToArray());
                        ResetLog();
                        return false;
                    }
                }
                ResetLog();
                return true;
            }

            public string GetName()
            {
                return "Logger";

            }

            public void Send(byte[] bytes)
            {
                // Length prefix first, e.g. Send({0x51, 0x01, 0x05}) appends 3, 0x51, 0x01, 0x05.
                m_outputLog.Add((byte)bytes.Length);
                foreach (var b in bytes)
                {
                    m_outputLog.Add(b);
                }

            }

            public byte[] Recv()
            {
                // SendRetry reads status 3, which is neither busy (0x74) nor a response error
                // code, so commands succeed and queries return the last byte, 0.
                return new byte[4] {3, 0, 0, 0 };
            }
        }
    }
}
