/*
 * Defines a serializable exception that falls back to a fixed default message when no message is
 * given, and can also carry a custom message or a wrapped inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace PcPosClassLibrary
{
    [Serializable]
    public class POSNotFoundException : Exception
    {
        /// <summary>
        /// Used only by the parameterless constructor.
        /// </summary>
        private static string defaultMessage = "عدم امکان اتّصال به دستگاه";

        public POSNotFoundException() : base(defaultMessage)
        {
        }

        public POSNotFoundException(string message) : base(message)
        {
        }

        public POSNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Rebuilds the exception from serialized data; required for the Serializable attribute to
        /// work.
        /// </summary>
        protected POSNotFoundException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
