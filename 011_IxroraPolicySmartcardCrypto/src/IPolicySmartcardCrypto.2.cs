using Ixrora.Shared.Utils.Collections;
using Ixrora.Policy.Smartcard.Shared;
using SmartCard.PCSC;

namespace Ixrora.Policy.Smartcard.Crypto
{
   /// <summary>
   /// Policy card operations, with cipher and MAC done on a separate security card. Commands listed
   /// under Crypto Commands other than ECB need an established session.
   /// </summary>
   public interface IPolicySmartcardCrypto
   {
      void ConnectSM();

      void DisconnectSM();

      #region Crypto Commands

      void EncryptECB(CByte key, ref CByte data);

      void DecryptECB(CByte key, ref CByte data);

      void EncryptCBC(CByte key, ref CByte data);

      void DecryptCBC(CByte key, ref CByte data);

      void CalculateMAC(CByte key, CByte data, out CByte mac);

      CByte RunCommandSM(byte CLS, byte INS, byte P1, byte P2, short Le, CByte Data);

      #endregion

      #region Authenticate Card

      void ExternalAuthenticate(string smbox_password, byte KeyNum);

      void InternalAuthenticate(byte KeyNum);

      void MutualAuthentificate(string smbox_password, int key_num);

      #endregion

      #region Elementary Commands

      CByte BinaryRead(short offset, short length);

      void BinaryUpdate(CByte data, short offset);

      /// <summary>
      /// ISO/IEC 9797-1 method 2 padding. Returns the new length, the stripped length, or the
      /// padded length when CalculateOnly is set.
      /// </summary>
      short IEC97972(ref CByte data, bool remove = false, bool CalculateOnly = false);

      void PutData(CByte data, byte P1 = 0x01, byte P2 = 0xb0);

      CByte GetData(byte P1, byte P2);

      void VerifyPIN(string pin);

      void UnblockPin(string PUK, string PIN);

      #endregion

      void ResetSession();

      IAPDUAnswer TESTANS(IAPDUAnswer ans, byte expectedSW1 = 0x90, byte expectedSW2 = 0x00);

      bool IsSMEnabled
      {
         get;
      }

      ISCard PolicyCardDevice
      {
         get;
         set;
      }

      ISCard PolicySMCardDevice
      {
         get;
         set;
      }
   }
}
