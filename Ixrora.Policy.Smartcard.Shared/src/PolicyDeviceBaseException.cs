/*
 * Base exception for device errors that derives directly from Exception. Each constructor forwards
 * to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Ixrora.Policy.Smartcard.Shared
{
    public class PolicyDeviceBaseException : Exception
    {
        public PolicyDeviceBaseException()
        {
        }

        public PolicyDeviceBaseException(string message) : base(message)
        {
        }

        /// <summary>
        /// The protected serialization constructor lets derived types such as PolicyCardException
        /// chain their own deserialization through here.
        /// </summary>
        [SecuritySafeCritical]
        protected PolicyDeviceBaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public PolicyDeviceBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
