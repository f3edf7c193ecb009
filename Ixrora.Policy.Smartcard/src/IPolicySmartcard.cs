/*
 * Declares the policy-card controller operations: password-based mutual or external
 * authentication, reading and appending insurer history records, and PIN verification.
 */
using System.Collections.Generic;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Policy.Smartcard.Shared;

namespace Ixrora.Policy.Smartcard
{
  /// <summary>
  /// Интерфейс контроллера карты полиса ОМС
  /// </summary>
  public interface IPolicySmartcard : IPolicySmartcardBase
  {
    void Authentificate_Mutual(string smbox_psw, bool ConnectSMCard = false);

    void Authentificate_External(string smbox_psw, bool ConnectSMCard = false);

    List<SMOInformation> GetSMOHistory();

    void CreateNewSMO(SMOInformation information);

    /// <summary>
    /// On the pinpad path the implementation stores the reader's abort in args.CancelHandler, so
    /// callers can cancel entry.
    /// </summary>
    void VerifyPIN(ref VerifyPINArguments args);
  }
}
