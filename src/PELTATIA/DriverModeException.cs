/*
 * Defines a serializable exception type that adds no fields, passing any message and inner
 * exception straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace PELTATIA
{
    [Serializable]
    class DriverModeException : Exception
    {
        public DriverModeException()
        {
        }

        public DriverModeException(string message) : base(message)
        {
        }

        public DriverModeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization calls this, and the base class restores the stored message and inner
        /// exception.
        /// </summary>
        protected DriverModeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
