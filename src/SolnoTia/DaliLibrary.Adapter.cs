/*
 * Defines the transport contract DaliLibrary drives: SendRetry calls Send then Recv for each
 * frame, and Open and ListAvailablePorts select and announce ports.
 */
using System;

using Microsoft.Win32.SafeHandles;
using System.Management;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        #region Interfaces
        public interface Adapter
        {
            void Send(byte[] bytes);
            byte [] Recv();
            String [] ListAvailablePorts();
            bool Open(String port);
            void Close();
            void Finish();
        }
        #endregion

    }
}
