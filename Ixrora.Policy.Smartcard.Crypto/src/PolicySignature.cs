using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Ixrora.Shared.Utils.Extensions;
using Ixrora.Shared.Security.Crypto;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Policy.Smartcard.Shared;

namespace Ixrora.Policy.Smartcard.Crypto
{
   public static class PolicySignature
   {
      /// <summary>
      /// The EDS is detached during encoding so the signature covers the record without its own
      /// signature field, and it is restored afterwards, also when encoding or verification throws.
      /// A record without an EDS does not verify. Signatures over 64 bytes are treated as
      /// detached CMS, and shorter ones as raw signatures verified with the embedded certificate.
      /// </summary>
      public static bool VerifyEDS(this SMOInformation smo)
      {
         bool res = false;
         SMOInformationEDS eds = smo.EDS;
         if (eds == null)
            return false;
         smo.EDS = null;
         try
         {
            if (eds.Signature.Length > 64)
            {
               res = CryptoAPI.VerifyDetachedCMS(eds.Signature, (byte[])BERConverter.EncodeBER(smo));
            }
            else
            {
               res = CryptoAPI.CreateHashVerifySignature(eds.GetCertificate(), (byte[])BERConverter.EncodeBER(smo), eds.Signature);
            }
         }
         finally
         {
            smo.EDS = eds;
         }
         return res;
      }

      /// <summary>
      /// Hashes the BER-encoded owner record with the algorithm tied to the SOD certificate, and
      /// compares the result with the stored hash.
      /// </summary>
      public static bool VerifyEDS(this OwnerInformation owner, SecurityInformation SOD)
      {
         if (SOD == null)
         {
            throw new ArgumentException("Параметр 'SOD' не может быть равен 'null'.");
         }
         CByte hash = (CByte)CryptoAPI.CreateHash((byte[])BERConverter.EncodeBER(owner), new X509Certificate2(SOD.Certificate));

         return SOD.Hash == hash;
      }
   }
}
