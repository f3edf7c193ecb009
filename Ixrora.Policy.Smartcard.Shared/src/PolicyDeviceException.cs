/*
 * Reports reader-level faults by message alone, such as those Connect throws when the card object
 * is missing or no card is present.
 */
namespace Ixrora.Policy.Smartcard.Shared
{
    public class PolicyDeviceException : PolicyDeviceBaseException
    {
        public PolicyDeviceException(string message) : base(message) { }
    }
}
