/*
 * Declares the port-availability callback type and the exceptions SendCommand and SendQuery throw
 * when an adapter reply signals no response or multiple responses.
 */
using System;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        public delegate void AdapterAvailabilityChangedCallback(String adapter, bool available);
        #region Classes
        public class NoResponseException : Exception
        {
            public NoResponseException(String message) : base(message) { }
        }

        public class MultipleResponseException : Exception
        {
            public MultipleResponseException(String message) : base(message) { }
        }
        #endregion
    }
}
