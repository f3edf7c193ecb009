/*
 * Defines an exception type for card errors that adds no state of its own. Each constructor passes
 * its arguments unchanged to PolicyDeviceBaseException, so a handler for the base type also
 * catches this one.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Ixrora.Policy.Smartcard.Shared
{
    public class PolicyCardException : PolicyDeviceBaseException
    {
        public PolicyCardException()
        {
        }


        public PolicyCardException(string message) : base(message)
        {
        }


        /// <summary>
        /// Runtime serialization calls this to rebuild the exception, and it restores only the base
        /// fields.
        /// </summary>
        [SecuritySafeCritical]
        protected PolicyCardException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }


        public PolicyCardException(string message, Exception innerException) : base(message, innerException)
        {
        }


    }
}
