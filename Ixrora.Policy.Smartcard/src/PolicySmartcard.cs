using System;
using SmartCard.PCSC;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Policy.Smartcard.Shared;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.BER;
using Ixrora.Policy.Smartcard.Pinpad;
using Ixrora.Policy.Smartcard.Crypto;
using Ixrora.Shared.Utils.Extensions;
using Ixrora.Shared.BER.Converter;

namespace Ixrora.Policy.Smartcard
{
  /// <summary>
  /// Контроллер для прочитки карты полиса ОМС
  /// </summary>
  public class PolicySmartcard : PolicySmartcardBase, IPolicySmartcard
  {
    internal IPolicySmartcardCrypto _crypto;

    /// <summary>
    /// Конструктор класа PolicySmartcard
    /// </summary>
    /// <param name="policy_card">Карта полиса ОМС</param>
    /// <param name="crypto">Объект для проведения крипто-преобразований</param>
    public PolicySmartcard(ISCard policy_card, IPolicySmartcardCrypto crypto)
      : base(policy_card)
    {
      _crypto = crypto;
    }

    /// <summary>
    /// Конструктор класа PolicySmartcard
    /// </summary>
    /// <param name="policy_card">Карта полиса ОМС</param>
    public PolicySmartcard(ISCard policy_card)
      : base(policy_card)
    {
      // No authorization card is given, so authentication needs a security-module device set later
      // through PolicySMCardDevice.
      _crypto = new PolicyCryptoHW2(policy_card, (ISCard)null);
    }

    /// <summary>
    /// Конструктор класа PolicySmartcard
    /// </summary>
    /// <param name="policy_card">Карта полиса ОМС</param>
    /// <param name="auth_card">Карта авторизации</param>
    public PolicySmartcard(ISCard policy_card, ISCard auth_card)
      : base(policy_card)
    {
      _crypto = new PolicyCryptoHW2(policy_card, auth_card);
    }

    /// <summary>
    /// Конструктор класа PolicySmartcard
    /// </summary>
    /// <param name="policy_card">Карта полиса ОМС</param>
    /// <param name="auth_card">Карта авторизации</param>
    public PolicySmartcard(ISCard policy_card, PolicyAuthenticationCard auth_card)
      : base(policy_card)
    {
      _crypto = new PolicyCryptoHW2(policy_card, auth_card);
    }

    /// <summary>
    /// Аутентификация (MUTUAL)
    /// </summary>
    /// <param name="smbox_psw">пароль доступа к СМО</param>
    /// <param name="ConnectSMCard">Подключить устройство, содержащее карту модуля безопасности</param>
    public void Authentificate_Mutual(string smbox_psw, bool ConnectSMCard = false)
    {
      if (_crypto == null)
        throw new PolicyCardException("Объект крипто-преобразований не инициализирован.");
      // The security-module card must be present before authentication. Any failure after this
      // check is wrapped as PolicyAuthentificateException.
      if (GetReaderState(_crypto.PolicySMCardDevice) != PolicyDeviceState.Present)
        throw new PolicyCardException("Карта модуля безопасности СМО отсутствует в ридере.");
      try
      {
        if (ConnectSMCard)
          _crypto.ConnectSM();
        _crypto.MutualAuthentificate(smbox_psw, 1);
      }
      catch (Exception ex)
      {
        throw new PolicyAuthentificateException(ex);
      }
    }

    /// <summary>
    /// Аутентификация (EXTERNAL)
    /// </summary>
    /// <param name="smbox_psw">пароль доступа к СМО</param>
    /// <param name="ConnectSMCard">Подключить устройство, содержащее карту модуля безопасности</param>
    public void Authentificate_External(string smbox_psw, bool ConnectSMCard = false)
    {
      if (_crypto == null)
        throw new PolicyCardException("Объект крипто-преобразований не инициализирован.");
      if (GetReaderState(_crypto.PolicySMCardDevice) != PolicyDeviceState.Present)
        throw new PolicyCardException("Карта модуля безопасности СМО отсутствует в ридере.");
      try
      {
        if (ConnectSMCard)
          _crypto.ConnectSM();
        _crypto.ExternalAuthenticate(smbox_psw, 0x02);
      }
      catch (Exception ex)
      {
        throw new PolicyAuthentificateException(ex);
      }
    }

    /// <summary>
    /// Открывает соединение с ридером
    /// </summary>
    public override void Connect()
    {      
      base.Connect();
    }

    /// <summary>
    /// Закрывает соединение
    /// </summary>
    public override void Disconnect()
    {
      // The security-module connection is closed before the policy card.
      if (_crypto != null)      
        _crypto.DisconnectSM();      
      base.Disconnect();
    }

    /// <summary>
    /// Возвращает историю выбора СМО
    /// </summary>
    /// <returns>История выбора СМО</returns>
    public System.Collections.Generic.List<SMOInformation> GetSMOHistory()
    {
      System.Collections.Generic.List<SMOInformation> result = new System.Collections.Generic.List<SMOInformation>(); 
      if (_crypto == null)
        throw new PolicyCardException("Объект крипто-преобразований не инициализирован.");
      SelectFile(FOMS_INS, true, false);
      CByte addr = _crypto.GetData(0x01, 0xB0);
      // Anything other than a two-byte address is taken as an empty history and gives an empty
      // list.
      if (addr.Length == 2)
      {
        // The card stores the address of the last written record, so the walk starts there and
        // goes back to FIRST_HIST, listing the newest insurer first. For an address of 0x8012 and
        // a FIRST_HIST of 0x8010 it reads 0x8012, 0x8011 and then 0x8010.
        for (ushort i = (ushort)((addr[0] << 8) | addr[1]); i >= (ushort)((FIRST_HIST[0] << 8) | FIRST_HIST[1]); i--)
        {
          BERObject berInfo;
          addr = new byte[] { (byte)(i >> 8), (byte)i };
          SelectFile(addr, false, false);
          berInfo = ReadObject(CardDataTags.SMO_ROOT, BERTagType.Application);
          // A record that is blank or has the wrong root tag gives null and is left out, so the
          // list may be shorter than the span of addresses.
          if (berInfo != null)          
            result.Add(berInfo.RawValue.DecodeBER<SMOInformation>());
        }
      }
      return result;
    }

    /// <summary>
    /// Создает запись о новом СМО
    /// </summary>
    /// <param name="information">Информация о СМО</param>
    public void CreateNewSMO(SMOInformation information)
    {
      if (_crypto == null)
        throw new PolicyCardException("Объект крипто-преобразований не инициализирован.");
      CByte addr = _crypto.GetData(0x01, 0xB0);
      // With no stored address, the first record goes to 0x8010. Otherwise it goes one past the
      // stored address, so a stored 0x8012 gives 0x8013.
      ushort next = 0x8010;
      if (addr.Length >= 2)
        next = (ushort)(1 + ((addr[0] << 8) | addr[1]));
      // 0x801A is the last record file, which leaves room for eleven records from 0x8010. Past it
      // the method throws, and nothing is selected or written.
      if (next > 0x801A)
        throw new PolicyCardException("Нет места для записи информации о новом СМО");
      addr = new byte[] { (byte)(next >> 8), (byte)next };
      SelectFile(addr, false, false);
      // The record body is written before its address is stored. If the write fails, the stored
      // address still names the previous last record.
      _crypto.BinaryUpdate(BERConverter.EncodeBER(information), 0x0000);
      _crypto.PutData(addr, 0x01, 0xB0);
    }

    public void VerifyPIN(ref VerifyPINArguments args)
    {
      // A null PIN becomes an empty string so the keyboard path never passes null on.
      if (String.IsNullOrEmpty(args.PinValue))
        args.PinValue = String.Empty;      
      if (args.UsePinpad)
      {
        PolicyPinpad reader = new PolicyPinpad(_card) { BaseTimeout = args.BaseTimeout, FirstKeyStrokeTimeout = args.FirstKeyStrokeTimeout };
        // The cancel handler is set before the device check, so the caller can abort even while
        // the check or the entry is still running.
        args.CancelHandler = new VerifyPINCancelEventHandler(reader.Abort);
        // This check must run before any protected command is sent to the card.
        if (!PolicyPinpad.IsDeviceSupported(_card, false)) //вызывать аболютно точно до обращения к защищенным командам
          throw new UnsupportedDevicePinpadException();
        reader.VerifyPIN(args.EnteredDigitHandler); //обработка ошибок происходит в reader
      }
      else
      {
        if (_crypto == null)
          throw new PolicyCardException("Объект крипто-преобразований не инициализирован.");
        _crypto.VerifyPIN(args.PinValue);
      }
    }

    /// <summary>
    /// Выбор приложения/области
    /// </summary>
    /// <param name="app">Файл приложения</param>
    public override void SelectApplication(PolicyApplication app)
    {
      // The secure session is reset before a new application is selected.
      _crypto.ResetSession();
      base.SelectApplication(app);
    }

    protected override BERObject ReadObject(CardDataTags RootId, BERTagType type)
    {      
      if (_crypto != null
        && _crypto.IsSMEnabled)
      {
        CByte temp;
        BERTag tag;
        BERLength len;
        CByte body;
        int pos = 0;
        // With secure messaging on, the object is read in pieces. The first byte is the tag, and a
        // zero there means the file is empty.
        temp = _crypto.BinaryRead(0x00, 0x01);
        if (temp[0] == 0)
          return null;
        tag = (BERTag)temp;
        if (tag.Identifier != (int)RootId ||
            tag.Type != type)
          return null;
        temp = _crypto.BinaryRead(0x01, 0x01);
        if (temp[0] == 0)
          return null;
        // If bit 7 of the first length byte is set, the low seven bits give the count of length
        // bytes that follow. For 0x82, two more bytes are read from offset 2.
        if (temp[0].GetBitState(7))
          temp += _crypto.BinaryRead(0x02, (short)(temp[0] & 0x7F));
        len = (BERLength)temp;
        body = null;
        if (len.Value > 0)
          body = _crypto.BinaryRead((short)(tag.RawValue.Length + len.LengthByteCount), (short)len.Value);
        return BERObject.Parse(tag.RawValue + len.RawValue + body, ref pos);
      }
      // Without a crypto object or secure messaging, the base class does a plain read.
      return base.ReadObject(RootId, type);
    }

    /// <summary>
    /// Возвращает шаблон ATR
    /// </summary>
    public override string AtrTemplate
    {
      get { return "FOMSOMS"; }
    }

    /// <summary>
    /// Устройство работы с картой полиса
    /// </summary>
    public ISCard PolicyCardDevice
    {
      get
      {
        // Both device properties pass through to _crypto and throw if it is null.
        return _crypto.PolicyCardDevice;
      }
      set
      {
        _crypto.PolicyCardDevice = value;
      }
    }

    /// <summary>
    /// Устройство работы с картой безопасности
    /// </summary>
    public ISCard PolicySMCardDevice
    {
      get
      {
        return _crypto.PolicySMCardDevice;
      }
      set
      {
        _crypto.PolicySMCardDevice = value;
      }
    }
  }

  public class PolicyAuthentificateException : PolicyCardException
  {
    public PolicyAuthentificateException(Exception innerException)
      : base("Ошибка аутентификации карты полиса ОМС", innerException)
    {
    }
  }

}
