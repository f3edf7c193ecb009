/*
 * Declares an interface that reads byte-array parameters by name and stores CByte values under
 * names.
 */
using Ixrora.Shared.Utils.Collections;

namespace Ixrora.Policy.Smartcard.Crypto
{
   public interface IPolicyCryptoParameters
   {
      byte[] GetParameter(string name);

      void SetParameter(string name, CByte value);
   }
}
