/*
 * Drives two PC/SC smart cards: a policy card that holds the data, and an authentication card that
 * checks a PIN, derives session keys and performs the session encryption and MAC operations.
 * PolicyCryptoHW2 implements IPolicySmartcardCrypto. MutualAuthentificate selects directories on
 * both cards, verifies the PIN, diversifies the key with the policy card's serial number and
 * exchanges challenges. On success it resets the shared counter _SSC and sets the session flag.
 * While that flag is set, RunCommandSM wraps each APDU in secure messaging, and BinaryRead and
 * BinaryUpdate send their chunks through it instead of as plain commands. A MAC failure or
 * ResetSession clears the flag, so secured calls then throw until MutualAuthentificate succeeds
 * again; ECB encryption is done in software with the BouncyCastle GOST 28147 engine.
 */
using System;
using System.Text;
using Ixrora.Shared.BER;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;
using SmartCard.PCSC;
using System.Collections.Generic;
using Ixrora.Policy.Smartcard.Shared;
using Ixrora.Policy.Smartcard.Data;
using SmartCard.ISO7816;


namespace Ixrora.Policy.Smartcard.Crypto
{
   /// <summary>
   /// In PolicyCryptoHW2 the key argument of the CBC and MAC methods is ignored; those operations
   /// use the session key held on the cards, while the ECB methods use the key they are given.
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

      /// <summary>
      /// Returns decrypted response data only for secured reads; the other secured paths return
      /// null.
      /// </summary>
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
      /// One method serves three uses: it adds padding, removes padding (remove), or only reports
      /// the padded length (CalculateOnly).
      /// </summary>
      short IEC97972(ref CByte data, bool remove = false, bool CalculateOnly = false);

      void PutData(CByte data, byte P1 = 0x01, byte P2 = 0xb0);

      CByte GetData(byte P1, byte P2);

      void VerifyPIN(string pin);

      void UnblockPin(string PUK, string PIN);

      #endregion

      void ResetSession();

      /// <summary>
      /// Returns the same answer when the status words match; on a mismatch PolicyCryptoHW2 lets
      /// the policy card device raise the error.
      /// </summary>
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

    /// <summary>
    /// The message depends on the status words: SW1 0x63 with a nonzero low nibble of SW2 reports
    /// the attempts left, so 0x63 0xC2 gives two attempts. Every other pair, such as 0x69 0x83,
    /// produces the "blocked" message.
    /// </summary>
    public class InvalidPINException : Ixrora.Policy.Smartcard.Shared.PolicyDeviceBaseException
    {
        private Int32 _retry_count;
        private byte _sw1;
        private byte _sw2;

        public InvalidPINException(string message, Byte SW1, Byte SW2)
            : base(SW1 == 0x63 && (SW2 & 0xF) > 0 ? string.Format("Неверный пин-код {0}. Осталось попыток {1}.", message, (SW2 & 0xF)) : string.Format("Пин-код {0} заблокирован.", message))
        {
            _sw1 = SW1;
            _sw2 = SW2;
            // The low nibble of SW2 is kept whatever SW1 is, so it is a retry count only when SW1
            // is 0x63.
            _retry_count = (SW2 & 0xF);
        }

        public Byte SW1
        {
            get { return _sw1; }
        }

        public Byte SW2
        {
            get { return _sw2; }
        }
    }

    /// <summary>
    /// The policy card receives the plain or secured APDUs, and the authentication card supplies
    /// challenges, cryptograms, session encryption and MACs. Session state is the pair _SSC and
    /// _hasSessionKey, which only MutualAuthentificate turns on.
    /// </summary>
    public class PolicyCryptoHW2 : IPolicySmartcardCrypto
    {
        /// <summary>
        /// Hex text that ExternalAuthenticate and MutualAuthentificate turn into bytes with
        /// FromHexString and select as a directory on the authentication card.
        /// </summary>
        public const string SM_AID = "414B5F53414D";
        /// <summary>
        /// Directory on the policy card that GetSerialNumber selects before reading the CardID
        /// file.
        /// </summary>
        public const string PC_ROOT = "foms_root";
        /// <summary>
        /// Directory on the policy card that is selected before authentication and before
        /// UnblockPin.
        /// </summary>
        public const string PC_INS = "FOMS_INS";
        /// <summary>
        /// Chunk size for BinaryRead and BinaryUpdate: a transfer of 220 bytes or more is split
        /// into 220-byte commands plus a shorter tail.
        /// </summary>
        public const Int32 SM_BLK = 220; // Длина зашифрованного блока

        private Ixrora.Policy.Smartcard.Shared.PolicyDeviceBase _pcard = null;
        private PolicyAuthenticationCard _acard = null;

        /// <summary>
        /// Sequence counter shared by both sides of a secured exchange. MutualAuthentificate resets
        /// it to 0, and RunCommandSM increments it once for the command MAC and again for the
        /// response MAC, left-padding it to 8 bytes.
        /// </summary>
        private UInt64 _SSC = 0;
        /// <summary>
        /// Set only at the end of a successful MutualAuthentificate. It is cleared at the start of
        /// both authentication methods, by ResetSession and by a bad or missing response MAC.
        /// </summary>
        private Boolean _hasSessionKey = false;


        public Boolean IsSMEnabled
        {
            get
            {
                return _hasSessionKey;
            }
        }

        public ISCard PolicyCardDevice
        {
            get
            {
                // Both card properties forward to the wrapper's BaseCard, so assigning a new card
                // changes the device that every later command uses.
                return _pcard.BaseCard;
            }
            set
            {
                _pcard.BaseCard = value;
            }
        }

        public ISCard PolicySMCardDevice
        {
            get
            {
                return _acard.BaseCard;
            }
            set
            {
                _acard.BaseCard = value;
            }
        }

        #region Constructor

        /// <param name="policy_card">Интерфейс карты полиса</param>
        public PolicyCryptoHW2(SmartCard.PCSC.ISCard policy_card, SmartCard.PCSC.ISCard auth_card)
        {
            // The first constructor wraps the raw authentication card; the second uses the given
            // wrapper as is, and that wrapper may be null.
            _pcard = new Ixrora.Policy.Smartcard.Shared.PolicyDeviceBase(policy_card);
            _acard = new PolicyAuthenticationCard(auth_card);
        }
        public PolicyCryptoHW2(SmartCard.PCSC.ISCard policy_card, PolicyAuthenticationCard auth_card)
        {
            _pcard = new Ixrora.Policy.Smartcard.Shared.PolicyDeviceBase(policy_card);
            _acard = auth_card;
        }

        #endregion

        #region SM Authentication methods

        /// <summary>
        /// Создает сессионное подключение к защищенной СУБД. Сессионное подключение мутуально-аутентифицируется.
        /// </summary>
        public void ConnectSM()
        {
            // The null check covers a null wrapper passed to the second constructor; when it is
            // null, connecting and disconnecting do nothing.
            if (_acard != null)
                _acard.Connect();
        }

        /// <summary>
        /// Закрывает сессионное подключение карты полиса и карты электронной подписи.
        /// </summary>
        public void DisconnectSM()
        {
            if (_acard != null)
                _acard.Disconnect();
        }

        /// <summary>
        /// Отправляет на карту полиса данные на расчет КНС или ЭП.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="P1"></param>
        /// <param name="P2"></param>
        /// <returns></returns>
        internal CByte PSO(CByte data, Byte P1 = 0x07, Byte P2 = 0x06)
            {
            IAPDUAnswer ans = null;
            // Sends INS 0x2A to the authentication card, not the policy card. P1/P2 0x07/0x06 is
            // used by EncryptCBC and 0x08/0x06 by DecryptCBC, and Lc is the data length cast to a
            // byte.
            TESTANS(ans = _acard.RunCommand(0x00, 0x2A, P1, P2, (Byte)data.Length, 0x00, data), 0x90, 0x00);
            if (P1 == 0x08 && P2 == 0x06)
            {
                // расшифрованные данные той же длины, что и шифртекст; дополнение снимает вызывающий
                short len = (short)data.Length;
                return ans.Data.GetRange(0, len);
            }
            else
            {
                return ans.Data;
            }
        }

        /// <summary>
        /// Шифрует данные на сессионном ключе, установленном на карте полиса. Если сессионный ключ не установлен, то вызывается исключение.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <exception cref="PolicyCryptoHWException">Возникает в случае выполнения метода при отсутствии установленного сессионного ключа</exception>
        public void EncryptCBC(CByte key, ref CByte data)
        {
            // The session check comes first; without it PSO would encrypt on the authentication
            // card even though no session exists. The key argument is ignored.
            if (!_hasSessionKey)
                throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой полиса ОМС.");
            data = PSO(data, 0x07, 0x06);
        }

        /// <summary>
        /// Расшифровывает данные на сессионном ключе, установленном на карте полиса. Если сессионный ключ не установлен, то вызывается исключение.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <exception cref="PolicyCryptoHWException">Возникает в случае выполнения метода при отсутствии установленного сессионного ключа</exception>
        public void DecryptCBC(CByte key, ref CByte data)
        {
            if (!_hasSessionKey)
                throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой полиса ОМС.");

            // The result has the ciphertext's length, so padding is still present; RunCommandSM
            // strips it afterwards with IEC97972.
            data = PSO(data, 0x08, 0x06);            
        }

        /// <summary>
        /// Рассчитывает имито-вставку на сессионном ключе карты полиса.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mac"></param>
        public void CalculateMAC(CByte key, CByte data, out CByte mac)
        {
            IAPDUAnswer ans = null;
            // Unlike the CBC methods, this does not check the session flag. It asks the
            // authentication card for an 8-byte answer, which RunCommandSM either cuts to 6 bytes
            // or uses in full, depending on the branch.
            TESTANS(ans = _acard.RunCommand(0x00, 0x2A, 0x03, 0x09, (Byte)data.Length, 0x08, data), 0x90, 0x00);
            mac = ans.Data;
        }

        /// <summary>
        /// Выполняет внешнюю аутентификацию на заранее определенном главном ключе.
        /// </summary>
        /// <param name="smbox_password"></param>
        /// <param name="key_num"></param>
        public void ExternalAuthenticate(String smbox_password, Byte key_num)
        {
            // Clears the session flag and never sets it, so IsSMEnabled stays false after this
            // method even when it succeeds. Secured commands still need MutualAuthentificate.
            _hasSessionKey = false;
            CByte sn = this.GetSerialNumber();
            if (sn != null)
            {
                // Only the first 4 bytes of the serial number are used for key diversification: an
                // 8-byte serial is cut to 4 bytes, and a 3-byte serial passes unchanged.
                sn = sn.Length > 4 ? sn.GetRange(0, 4) : sn;
            }

            this.SelectFile(PC_INS, true); // Корневая директория (выбор мастер-файла)
            _acard.SelectParentDF(); // Корневая директория СКЗИ
            _acard.SelectFile(StringExtensions.FromHexString(SM_AID), true); // SM_DF
            this.SelectFile(StringExtensions.GetBytes(PC_INS, Encoding.GetEncoding(1251)), true); // SM_DF
            // The 8-byte challenge comes from the policy card after both cards have been
            // positioned. It then becomes the input of the authentication card's cryptogram.
            CByte aut_data = _pcard.GetChallenge(8);
            // Security environment 3 is used here and 1 in MutualAuthentificate. The PIN must be
            // verified and the key diversified before InternalAuthenticate produces the
            // cryptogram.
            _acard.SelectSE(3);
            _acard.VerifyPIN(smbox_password);
            _acard.DiversifyKey(sn, false);
            CByte enc_data = (CByte)_acard.InternalAuthenticate(aut_data);
            // EXTERNAL AUTHENTICATE (INS 0x82) on the policy card, with the key number in P2 and
            // no expected response data.
            IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x82, 0x00, key_num, 0x06, -1, enc_data);
            TESTANS(ans, 0x90, 0x00);
        }

        public void MutualAuthentificate(String smbox_password, Int32 key_num)
        {
            // Clearing the flag first means that any exception in the steps below leaves the
            // object without a session rather than with a stale one.
            _hasSessionKey = false;
            CByte sn = this.GetSerialNumber();
            if (sn != null)
            {
                sn = sn.Length > 4 ? sn.GetRange(0, 4) : sn;
            }

            this.SelectFile(PC_INS, true); // Корневая директория (выбор мастер-файла)
            _acard.SelectParentDF(); // Корневая директория СКЗИ
            _acard.SelectFile(StringExtensions.FromHexString(SM_AID), true); // SM_DF
            _acard.SelectSE(1);
            _acard.VerifyPIN(smbox_password);
            _acard.DiversifyKey(sn, false);

            // Each card contributes a 16-byte challenge. seed1 from the policy card feeds
            // session-key generation on the authentication card; seed2 is sent back to the policy
            // card together with that result.
            CByte seed1 = _pcard.GetChallenge(16);
            CByte seed2 = _acard.GetChallenge(16);

            CByte session_key = _acard.GenSessionKey(seed1);
            
            CByte data = seed2 + session_key;
            // 22 bytes of data follow in this request: the 16-byte challenge and the 6 bytes that
            // GenSessionKey answers. The policy card's answer is then checked by the
            // security-module card before the session counts as open.
            IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x82, 0x00, 0x00, 22, 0x0006, data);
            TESTANS(ans, 0x90, 0x00);
            _acard.ExternalAuthenticateACARD((CByte)ans.Data);
            // The counter restarts at 0 only after the authentication card has accepted the policy
            // card's answer, so the first secured command MACs with counter value 1.
            _SSC = 0;
            _hasSessionKey = true;
        }

        #endregion

        /// <summary>
        /// Выполняет дополнение к байтовому массиву данных по ГОСТ Р ИСО МЭК 9797-1-2002.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="remove"></param>
        /// <param name="CalculateOnly">True - Логика работы метода изменяется. В этом случае метод не выполняет
        /// непосредственно дополнение данных, а производит расчет длины дополняемого массива данных.</param>
        /// <returns></returns>
        public short IEC97972(ref CByte data, bool remove = false, bool CalculateOnly = false)
        {
            // Pads to a multiple of 8 by appending 0x80 and then zeros. For 13 bytes, len = 8 - 5
            // = 3, so the result is 16 bytes with 0x80 at index 13. For 16 bytes, len = 8 and a
            // whole extra block is added, giving 24 bytes.
            short orilength = (short)data.Length;
            short index = (short)data.Length;
            byte len = (byte)(8 - (data.Length % 8));
            len = len == 8 ? (byte)8 : len;

            if (CalculateOnly)
            {
                // Reports the padded length without changing data: 13 gives 16 and 16 gives 24.
                return (short)(data.Length + len);
            }

            List<byte> tmp = data.ToList();

            // Removal scans back over trailing zeros to a 0x80 byte. For 16 bytes ending in 80 00
            // 00, two zeros plus the marker give len 3 and a new length of 13. If the byte before
            // the zeros is not 0x80, data is left untouched and its length is returned.
            if (remove)
            {
                len = 0;
                index = (short)(orilength - 1);
                while (data[index] == 0x00)
                {
                    index--;
                    len++;
                }

                if (data[index] != 0x80)
                {
                    return orilength;
                }

                len++;
                orilength = (short)(orilength - len);
                data = tmp.GetRange(0, orilength).ToArray();
                return orilength;               
            }

            // Zeros are appended first, and then the first appended byte, at the old length, is
            // overwritten with 0x80.
            tmp.AddRange(new byte[len]);
            data = tmp.ToArray();

            data[index] = 0x80;
            orilength = (short)(orilength + (len & 0xff));
            return orilength;
        }

        /// <summary>
        /// Данный метод необходимо вызывать каждый раз при завершении в сессии PC/SC операций со смарт-картой.
        /// </summary>
        /// <remarks>
        /// Иначе работа защищенной СУБД не будет корректной.
        /// Обусловлен конечными автоматами карты.
        /// </remarks>
        public void ResetSession()
        {
            // Only the flag is cleared; _SSC keeps its value until the next MutualAuthentificate
            // resets it.
            _hasSessionKey = false;
        }

        /// <summary>
        /// Метод преобразует выполнение метода Header.TESTANS из библиотеки РУЦ в виде исключительной ситуации. При успешном выполнении метод ничего не возвращает.
        /// </summary>
        /// <param name="ans"></param>
        /// <param name="expectedSW1"></param>
        /// <param name="expectedSW2"></param>
        /// <returns></returns>
        /// <exception cref="PolicyCryptoHWException">Возникает при неверном значении статусных слов карты.</exception>
        public IAPDUAnswer TESTANS(IAPDUAnswer ans, Byte expectedSW1 = 0x90, Byte expectedSW2 = 0x00)
        {
            return _pcard.TESTANS(ans, expectedSW1, expectedSW2);
        }

        /// <summary>
        /// Метод преобразует выполнение метода Header.TESTANS из библиотеки РУЦ в виде исключительной ситуации. При успешном выполнении метод ничего не возвращает.
        /// </summary>
        /// <param name="SW1"></param>
        /// <param name="SW2"></param>
        /// <exception cref="SmartCard.ISO7816.ISO7816CardException">Возникает при неверном значении статусных слов карты.</exception>
        internal void TESTANS(Byte SW1, Byte SW2)
        {
            // Used for the two status bytes carried inside a secured response. Anything other than
            // 0x90 0x00 raises ISO7816CardException.
            if (SW1 != 0x90 || SW2 != 0x00)
            {
                throw new SmartCard.ISO7816.ISO7816CardException(SW1, SW2);
            }
        }

        /// <summary>
        /// Отличается от метода TESTANS(IAPDUAnswer, Byte, Byte) только тем, что метод возвращает результат проверки ответа.
        /// </summary>
        /// <param name="ans"></param>
        /// <param name="expectedSW1"></param>
        /// <param name="expectedSW2"></param>
        /// <returns></returns>
        public virtual bool TESTANSBOOL(IAPDUAnswer ans, Byte expectedSW1 = 0x90, Byte expectedSW2 = 0x00)
        {
            // Reports a mismatch instead of throwing, so callers such as VerifyPIN can choose the
            // exception from the status words.
            if (ans.SW1 != expectedSW1 || ans.SW2 != expectedSW2)
                return false;
            return true;
        }

        /// <summary>
        /// Выбирает файл/каталог с указанным идентификатором.
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="IsDF">True - выбирается каталог, False - рабочий файл.</param>
        protected void SelectFile(UInt16 Id, Boolean IsDF = false)
        {
          // Splits the identifier high byte first, so 0x0003 becomes {0x00, 0x03}.
          Byte[] tmp = new Byte[2];
          tmp[0] =  (Byte)(Id >> 8);
          tmp[1] = (Byte)Id;
          SelectFile(tmp, IsDF);
        }

        /// <summary>
        /// Выбирает файл/каталог с указанным идентификатором.
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="IsDF">True - выбирается каталог, False - рабочий файл.</param>
        protected void SelectFile(CByte Id, Boolean IsDF = false)
        {
            // SELECT with P1 0x04 for a directory name or 0x02 for a file under the current
            // directory. P2 0x0C asks for no response data, which is why Le is -1.
            IAPDUAnswer ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.SELECT_FILE, IsDF ? (Byte)0x04 : (Byte)0x02,
                                                            0xC, (Byte)Id.Length, -1, Id);
            TESTANS(ans, 0x90, 0x00);
        }

        public void PutData(CByte data, byte P1 = 0x01, byte P2 = 0xB0)
        {
            // Always goes through RunCommandSM, so PUT DATA throws unless a session is open.
            // Passing data with Le -1 selects its encrypt-and-MAC branch.
            RunCommandSM(0x00, 0xDA, P1, P2, -1, data);
        }

        /// <summary>
        /// Возвращает данные объекта с заданным тегом.
        /// </summary>
        /// <param name="P1"></param>
        /// <param name="P2"></param>
        /// <returns></returns>
        public CByte GetData(Byte P1, byte P2)
        {
            IAPDUAnswer ans = null;
            // GET DATA is sent unsecured, with no data field and an expected length of 2, even
            // when a session is open.
            TESTANS(ans = _pcard.RunCommand(0x00, 0xCA, P1, P2, 0x00, 0x02), 0x90, 0x00);
            return ans.Data;
        }

        /// <summary>
        /// Читает данные из файла смарт-карты текущей DF. Если существует сессионное соединение выполняется команда безопасности.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public CByte BinaryRead(Int16 offset, Int16 length)
        {
            // Lengths under 220 take one command, with P1/P2 holding the high and low bytes of the
            // offset: offset 300 gives P1 0x01, P2 0x2C.
            if (length / SM_BLK == 0)
            {
                if (_hasSessionKey)
                {
                    // In session mode the length is passed as Le with no data. A length of 0
                    // therefore takes RunCommandSM's MAC-only branch, which returns null.
                    return RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(offset >> 8), (byte)offset, (byte)length, null);
                }
                else
                {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(offset >> 8), (byte)offset, 0x00, (byte)length), 0x90, 0x00);
                    return ans.Data;
                }
            }
            CByte ret = (CByte)0;
            Int32 i;
            // Offset 0, length 500: the loop reads 220 bytes at 0 and at 220, then stops at i =
            // 440 because 660 is not below 500; the tail reads the remaining 60 bytes at 440.
            for (i = offset; i + SM_BLK - offset < length; i += SM_BLK)
            {
                if (_hasSessionKey)
                {
                    ret += RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)i, SM_BLK, null);
                }
                else
                {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)i, 0x00, (byte)SM_BLK), 0x90, 0x00);
                    ret += ans.Data;
                }
            }
            // Offset 100, length 300: the loop reads 220 bytes at 100 and leaves i = 320, so this
            // reads the last 80 bytes at 320.
            if (i < offset + length)
            {
                if (_hasSessionKey)
                {
                    ret += RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)i, (byte)(offset + length - i), null);
                }
                else
                {
                    IAPDUAnswer ans = null;
                    TESTANS(ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)(i >> 8), (byte)i, 0x00, (byte)(offset + length - i)), 0x90, 0x00);
                    ret += ans.Data;
                }
            }
            return ret;
        }

        /// <summary>
        /// Пишет данные в файл смарт-карты текущей DF. Если существует сессионное соединение выполняется команда безопасности.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public void BinaryUpdate(CByte data, Int16 offset)
        {
            // A null buffer writes nothing and raises no error.
            if (data == null)
                return;

            if (data.Length / SM_BLK == 0)
            {
                if (_hasSessionKey)
                {
                    // Secured writes pass Le -1 together with data, so RunCommandSM encrypts the
                    // chunk and checks the response MAC.
                    RunCommandSM(0x00, 0xD6, (byte)(offset >> 8), (byte)offset, Le: -1, Data: data);
                    return;
                }

                TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)(offset >> 8), (byte)offset, (byte)data.Length, -1, data), 0x90, 0x00);
                return;
            }
            Int32 i;
            // Writes follow the same chunking as BinaryRead. data[i - offset, SM_BLK] takes 220
            // bytes starting at the chunk's position within the buffer.
            for (i = offset; i + SM_BLK - offset < data.Length; i += SM_BLK)
            {
                if (_hasSessionKey)
                {
                    RunCommandSM(0x00, 0xD6, (byte)(i >> 8), (byte)i, Le: -1, Data: data[i - offset, SM_BLK]);
                }
                else
                {
                    TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)(i >> 8), (byte)i, (byte)SM_BLK, -1, data[i - offset, SM_BLK]), 0x90, 0x00);
                }
            }
            if (i < offset + data.Length)
            {
                if (_hasSessionKey)
                {
                    // The tail slice holds offset + data.Length - i bytes: 500 bytes at offset 0
                    // end with 60 bytes written at 440.
                    RunCommandSM(0x00, 0xD6, (byte)(i >> 8), (byte)i, Le: -1, Data: data[i - offset, offset + data.Length - i]);
                    return;
                }
                TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)(i >> 8), (byte)i, (byte)(offset + data.Length - i), -1, data[i - offset, offset + data.Length - i]), 0x90, 0x00);
            }
        }

        public void VerifyPIN(String pin)
        {
            // Null or empty PINs become an empty string. The PIN is encoded with code page 1251
            // and cut to 8 bytes; shorter values go through PadRight(8, 0xFF).
            pin = String.IsNullOrEmpty(pin) ? "" : pin;
            CByte data = pin.GetBytes(Encoding.GetEncoding(1251));
            if (data.Length < 8)
            {
                data.PadRight(8, 0xFF);
            }
            else if (data.Length > 8)
            {
                data = data[0, 8];
            }
            
            // Plain VERIFY to PIN reference 0x01 with 8 data bytes; it never uses secure
            // messaging.
            IAPDUAnswer ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.VERIFY, 0x00, 0x01, 8, -1, data);

            if (!TESTANSBOOL(ans, 0x90, 0x00))
            {
                Byte SW1 = ans.SW1;
                // Status 0x63xx or 0x69xx means a wrong or blocked PIN and raises
                // InvalidPINException. Any other status, such as 0x6A88, becomes a generic error
                // that quotes "0x6A88".
                if (SW1 == 0x63 || SW1 == 0x69)
                {
                    throw new InvalidPINException("карты полиса ОМС", ans.SW1, ans.SW2);
                }

                throw new PolicyCryptoHWException(String.Format("Ошибка презентации пин-кода. Ответ карты 0x{0:X2}{1:X2}", ans.SW1, ans.SW2));
            }
        }

        /// <summary>
        /// Метод используется для выполнения разблокирования пин-кода.
        /// </summary>
        /// <remarks>
        /// Метод выполняется в относительное время.
        /// </remarks>
        /// <param name="PUK"></param>
        /// <param name="PIN"></param>
        public void UnblockPin(String PUK, String PIN)
        {
            // Unlike VerifyPIN, this selects the PC_INS directory first, so the current directory
            // changes after an unblock.
            SelectFile(PC_INS, true);

            PIN = String.IsNullOrEmpty(PIN) ? "" : PIN;
            PUK = String.IsNullOrEmpty(PUK) ? "" : PUK;

            CByte pin = PIN.GetBytes(Encoding.GetEncoding(1251));
            if (pin.Length < 8)
            {
                pin.PadRight(8, 0xFF);
            }
            else if (pin.Length > 8)
            {
                pin = pin[0, 8];
            }
            
            CByte puk = PUK.GetBytes(Encoding.GetEncoding(1251));
            if (puk.Length < 8)
            {
                puk.PadRight(8, 0xFF);
            }
            else if (puk.Length > 8)
            {
                puk = puk[0, 8];
            }
            
            // RESET RETRY COUNTER (INS 0x2C) to reference 0x01 with 16 bytes: the 8-byte PUK
            // first, then the 8-byte new PIN, prepared like the PIN in VerifyPIN.
            CByte data = puk + pin;
            TESTANS(_pcard.RunCommand(0x00, 0x2C, 0x00, 0x01, 16, -1, data), 0x90, 0x00);
        }

        /// <summary>
        /// Метод запускает команду смарт-карты в защищенном режиме.
        /// </summary>
        /// <param name="CLA"></param>
        /// <param name="INS"></param>
        /// <param name="P1"></param>
        /// <param name="P2"></param>
        /// <param name="Le"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public CByte RunCommandSM(Byte CLA, Byte INS, Byte P1, Byte P2, Int16 Le, CByte Data)
        {
            // The counter is raised before any APDU is sent. A card error therefore still advances
            // _SSC, and the sides stay in step only when both exchanges count the same way.
            if (!_hasSessionKey)
                throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой");

            _SSC += 1;
            // Setting bits 0x0C in CLA marks the command as secured: CLA 0x00 becomes 0x0C.
            CLA = (byte)(CLA | 0x0C);
            // KC is the MAC input: the 8-byte counter followed by the header padded to 8 bytes
            // with 0x80 and zeros.
            CByte KC = _SSC.ToArray().PadLeft(8) + new CByte(new byte[8] { CLA, INS, P1, P2, 0x80, 00, 00, 00 });
            if (Data == null || Data.Length == 00)
            {
                // With no data and Le 0, only a 6-byte MAC is sent. The response is neither parsed
                // nor MAC-checked, and _SSC is not advanced a second time.
                if (Le == 0)
                {
                    CByte CC; CalculateMAC(null, KC, out CC);
                    BERObject DO8E = new BERObject(14, CC.GetRange(0, 6));
                    TESTANS(_pcard.RunCommand(CLA, INS, P1, P2, (byte)DO8E.RawValue.Length, Le, DO8E.RawValue), 0x90, 0x00);
                }
                else
                {
                    // For reads, the object holding Le is added to the MAC input before the MAC is
                    // computed, so the expected length is authenticated too.
                    BERObject DO97 = new BERObject(23, Le);
                    KC.AddRange(DO97.RawValue);
                    CByte CC; CalculateMAC(null, KC, out CC);
                    BERObject DO8E = new BERObject(14, CC);
                    BERSequence cmdDATA = new BERSequence(DO97, DO8E);
                    IAPDUAnswer ans;
                    TESTANS(ans = _pcard.RunCommand(CLA, INS, P1, P2, (byte)cmdDATA.Encode().Length, 00, cmdDATA.Encode()), 0x90, 0x00);
                    // The response MAC uses the next counter value: right after authentication the
                    // command uses 1 and the response 2, so the next command uses 3.
                    KC.Clear();
                    _SSC += 1;
                    KC.AddRange(_SSC.ToArray().PadLeft(8));
                    BERSequence ansDATA = new BERSequence(ans.Data, 0);
                    BERObject ansDO87 = ansDATA.FindByTagFirst(0x07, BERTagType.Context);
                    BERObject ansDO8E = ansDATA.FindByTagFirst(0x0E, BERTagType.Context);
                    BERObject ansDO99 = ansDATA.FindByTagFirst(0x19, BERTagType.Context);
                    // The response MAC covers the counter plus the raw encoded data and status
                    // objects, in that order, when they are present.
                    if (ansDO87 != null)
                    {
                        KC.AddRange(ansDO87.RawValue);
                    }
                    if (ansDO99 != null)
                    {
                        KC.AddRange(ansDO99.RawValue);
                    }
                    CalculateMAC(null, KC, out CC);
                    if (ansDO8E != null)
                    {
                        // The whole computed MAC is compared as hex text with the received value.
                        Boolean isHashEqual = ansDO8E.Data.ToHexString() == CC.ToHexString();
                        if (!isHashEqual)
                        {
                            // Clearing the flag makes every later RunCommandSM, EncryptCBC and
                            // DecryptCBC call throw until MutualAuthentificate succeeds again.
                            _hasSessionKey = false;
                            throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверное значение имито-вставки ответа карты");
                        }
                    }
                    else
                    {
                        _hasSessionKey = false;
                        throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Отсутствует значение имито-вставки ответа карты");
                    }

                    if (ansDO99 != null)
                    {
                        // The status words inside the response object are checked only after the
                        // MAC has been verified.
                        TESTANS(ansDO99.Data[0], ansDO99.Data[1]);
                    }
                    if (ansDO87 == null)
                    {
                        throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверный ответ карты. Нет данных");
                    }
                    // After the leading indicator byte, the ciphertext must be whole 8-byte
                    // blocks. A 10-byte read comes back as 17 bytes: 1 + 16 passes, and 16 bytes
                    // remain to decrypt.
                    if (ansDO87.Data.Length > 1 && (ansDO87.Data.Length - 1) % 8 != 0)
                    {
                        throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверный ответ карты. Неверная длина данных ответа карты");
                    }
                    CByte toReturn = ansDO87.Data.GetRange(1, ansDO87.Data.Length - 1); // отрезаем байтик 01
                    // Decryption runs on the authentication card; IEC97972 then strips the 0x80
                    // padding, so 16 decrypted bytes return as the original 10.
                    DecryptCBC(null, ref toReturn);
                    IEC97972(ref toReturn, true, false);
                    return toReturn;
                }
            }
            else
            {
                if (Le <= 0)
                {
                    // Write data is encrypted on the authentication card, then wrapped with a
                    // leading 0x01 byte in the object that is MACed and sent.
                    CByte encData = Data.ToArray();
                    EncryptCBC(null, ref encData);
                    BERObject DO87 = new BERObject(0x07, new CByte(new byte[] { 0x01 }) + encData);
                    KC.AddRange(DO87.RawValue);
                    CByte CC; CalculateMAC(null, KC, out CC);
                    BERObject DO8E = new BERObject(0x0E, CC);
                    BERSequence cmdDATA = new BERSequence(DO87, DO8E);
                    IAPDUAnswer ans;
                    TESTANS(ans = _pcard.RunCommand(CLA, INS, P1, P2, (byte)cmdDATA.Encode().Length, 00, cmdDATA.Encode()), 0x90, 0x00);
                    KC.Clear();
                    _SSC += 1;
                    KC.AddRange(_SSC.ToArray().PadLeft(8));
                    BERSequence ansDATA = new BERSequence(ans.Data, 0);
                    BERObject ansDO87 = ansDATA.FindByTagFirst(0x07, BERTagType.Context);
                    BERObject ansDO8E = ansDATA.FindByTagFirst(0x0E, BERTagType.Context);
                    BERObject ansDO99 = ansDATA.FindByTagFirst(0x19, BERTagType.Context);
                    if (ansDO87 != null)
                    {
                        KC.AddRange(ansDO87.RawValue);
                    }
                    if (ansDO99 != null)
                    {
                        KC.AddRange(ansDO99.RawValue);
                    }
                    // The response to a write is verified like the one to a read, but no data
                    // object is required and nothing is returned.
                    CalculateMAC(null, KC, out CC);
                    if (ansDO8E != null)
                    {
                        Boolean isHashEqual = ansDO8E.Data.ToHexString() == CC.ToHexString();
                        if (!isHashEqual)
                        {
                            _hasSessionKey = false;
                            throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверное значение имито-вставки ответа карты");
                        }
                    }
                    else
                    {
                        _hasSessionKey = false;
                        throw new Ixrora.Policy.Smartcard.Crypto.PolicyCryptoHWException("Ошибка выполнения ЗОС. Отсутствует значение имито-вставки ответа карты");
                    }

                    if (ansDO99 != null)
                    {
                        TESTANS(ansDO99.Data[0], ansDO99.Data[1]);
                    }
                }
            }
            // Every path except a secured read with Le set ends here with null.
            return null;
        }

        #region ECB and internal authentication

        /// <summary>
        /// Узлы замены id-tc26-gost-28147-param-Z: ГОСТ 28147-89 с ними - шифр «Магма» ГОСТ Р 34.12-2015.
        /// </summary>
        private static readonly byte[] SBOX_Z = {
            0xC, 0x4, 0x6, 0x2, 0xA, 0x5, 0xB, 0x9, 0xE, 0x8, 0xD, 0x7, 0x0, 0x3, 0xF, 0x1,
            0x6, 0x8, 0x2, 0x3, 0x9, 0xA, 0x5, 0xC, 0x1, 0xE, 0x4, 0x7, 0xB, 0xD, 0x0, 0xF,
            0xB, 0x3, 0x5, 0x8, 0x2, 0xF, 0xA, 0xD, 0xE, 0x1, 0x7, 0x4, 0xC, 0x9, 0x6, 0x0,
            0xC, 0x8, 0x2, 0x1, 0xD, 0x4, 0xF, 0x6, 0x7, 0x0, 0xA, 0x5, 0x3, 0xE, 0x9, 0xB,
            0x7, 0xF, 0x5, 0xA, 0x8, 0x1, 0x6, 0xD, 0x0, 0x9, 0x3, 0xE, 0xB, 0x4, 0x2, 0xC,
            0x5, 0xD, 0xF, 0x6, 0x9, 0x2, 0xC, 0xA, 0xB, 0x7, 0x8, 0x1, 0x4, 0x3, 0xE, 0x0,
            0x8, 0xE, 0x2, 0x5, 0x6, 0x9, 0x1, 0xC, 0xF, 0x4, 0xB, 0x0, 0xD, 0xA, 0x3, 0x7,
            0x1, 0x7, 0xE, 0xD, 0x0, 0x5, 0x8, 0x3, 0x4, 0xF, 0xA, 0x6, 0x9, 0xC, 0xB, 0x2 };

        /// <summary>
        /// Шифрует данные (кратные 8 байтам) в режиме простой замены на 32-байтовом ключе key
        /// (ГОСТ Р 34.12-2015 «Магма», порядок байт стандарта).
        /// </summary>
        public void EncryptECB(CByte key, ref CByte data)
        {
            // Runs entirely in software: it needs no card and no session, and unlike the CBC
            // methods it uses the key it is given.
            data = ECB(key, data, true);
        }

        /// <summary>
        /// Расшифровывает данные, зашифрованные EncryptECB на том же ключе.
        /// </summary>
        public void DecryptECB(CByte key, ref CByte data)
        {
            data = ECB(key, data, false);
        }

        /// <summary>
        /// The key must be exactly 32 bytes and the data a whole number of 8-byte blocks. Empty
        /// data passes both checks and yields an empty result.
        /// </summary>
        private static CByte ECB(CByte key, CByte data, Boolean encrypt)
        {
            if (key == null || key.Length != 32)
                throw new PolicyCryptoHWException("Неверная длина ключа. Ожидается 32 байта.");
            if (data == null || data.Length % 8 != 0)
                throw new PolicyCryptoHWException("Длина данных должна быть кратна 8 байтам.");
            // The engine takes the key as little-endian words and the block as two little-endian
            // halves, low half first: the standard's big-endian words and block are reversed.
            Byte[] k = new Byte[32];
            // Reverses each 4-byte group: key bytes a b c d at positions 0 to 3 become d c b a,
            // because index i reads key[(i/4)*4 + 3 - i%4].
            for (int i = 0; i < 32; i++)
                k[i] = key[(i / 4) * 4 + 3 - i % 4];
            // A new engine is created for each call with the SBOX_Z substitution table, so calls
            // share no cipher state.
            var engine = new Org.BouncyCastle.Crypto.Engines.Gost28147Engine();
            engine.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.ParametersWithSBox(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(k), SBOX_Z));
            CByte res = new CByte();
            for (int i = 0; i < data.Length; i += 8)
            {
                // Each 8-byte block is reversed before processing and the output reversed back.
                // With the same reversals in both directions, DecryptECB undoes EncryptECB.
                Byte[] block = data.GetRange(i, 8).Reverse().ToArray();
                Byte[] outBlock = new Byte[8];
                engine.ProcessBlock(block, 0, outBlock, 0);
                res += new CByte(outBlock).Reverse();
            }
            return res;
        }

        /// <summary>
        /// Внутренняя аутентификация карты полиса: карта полиса отвечает на вызов модуля безопасности
        /// на ключе KeyNum, модуль безопасности проверяет ответ (как на последнем шаге MutualAuthentificate).
        /// </summary>
        public void InternalAuthenticate(Byte KeyNum)
        {
            // INTERNAL AUTHENTICATE (INS 0x88) on the policy card with an 8-byte challenge from
            // the authentication card and the key number in P2, expecting 6 bytes back. The
            // session flag and counter are left as they are.
            CByte challenge = _acard.GetChallenge(8);
            IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x88, 0x00, KeyNum, (Byte)challenge.Length, 0x0006, challenge);
            TESTANS(ans, 0x90, 0x00);
            _acard.ExternalAuthenticateACARD((CByte)ans.Data);
        }

        #endregion

        #region Private methods


        /// <summary>
        /// Reads the CardID file in two steps: first its 2-byte tag and length header, then as many
        /// bytes as that length byte gives, starting at offset 2.
        /// </summary>
        protected CByte GetSerialNumber()
        {
            // Рассчитать серийный номер карты из файла CardID полиса
            SelectFile(PC_ROOT, true);
            // File 0x0003 is selected under the PC_ROOT directory.
            SelectFile(0x0003, false);
            IAPDUAnswer ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, 0x00, 0x00, 0x00, 0x02);
            TESTANS(ans, 0x90, 0x00);
            Int32 index = 0;
            BERTag ridTag = null;
            // Errors are raised for a missing header, a header that is not exactly 2 bytes long, a
            // first byte of zero, or a failed check of the parsed tag.
            if (ans.Data == null || ans.Data.Length != 2 || ans.Data[0] == 0x00 || ((ridTag = BERTag.Parse(ans.Data, ref index)).Identifier != (int)CardDataTags.CardID_ROOT && !ridTag.IsConstructed && ridTag.Type != BERTagType.Universal))
            {
                throw new PolicyCryptoHWException("Ошибка чтения серийного номера карты. Неверный формат данных файла <CardID> карты полиса ОМС.");
            }

            List<Byte> dataTlv = new List<byte>();
            dataTlv.AddRange(ans.Data);
            // The second read asks for dataTlv[1] bytes: a header of {tag, 0x20} leads to 32 more
            // bytes, for a 34-byte TLV.
            ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, 0x00, 0x02, 0x00, dataTlv[1]);
            TESTANS(ans, 0x90, 0x00);

            dataTlv.AddRange(ans.Data);
            // Joining the header and the body restores the complete encoded object before parsing.
            BERSequence tlvData = new BERSequence(dataTlv.ToArray(), 0);
            // The serial number is the value of application tag 0x11 inside the first top-level
            // object.
            BERObject ridTlvTag = tlvData[0].Children.FindByTagFirst((int)CardDataTags.CardID_UniqNumber, BERTagType.Application);
            // If the unique-number object is absent, the same format error is raised as for a bad
            // header.
            if (ridTlvTag != null)
            {
                return ridTlvTag.Data;
            }

            throw new PolicyCryptoHWException("Ошибка чтения серийного номера карты. Неверный формат данных файла <CardID> карты полиса ОМС.");            
         }

        #endregion
    }
}
