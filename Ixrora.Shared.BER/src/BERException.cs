/*
 * Exception type for this BER library, adding nothing beyond Exception's message and inner
 * exception.
 */
using System;

namespace Ixrora.Shared.BER
{
    public class BERException : Exception
    {
        public BERException(string message) : base(message) { }
        /// <summary>
        /// Keeps the wrapped exception as InnerException, so its cause and stack trace survive.
        /// </summary>
        public BERException(string message, Exception innerException) : base(message, innerException) { }
    }
}
