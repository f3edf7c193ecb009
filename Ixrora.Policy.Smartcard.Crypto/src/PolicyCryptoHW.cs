/*
 * Runs a policy card and a second authentication card together so that the policy card can be
 * driven under secure messaging. Both authentication methods read the policy card's serial number,
 * select applications on both cards, and take a challenge from the policy card. The authentication
 * card then diversifies a key with that serial number and produces the answer that the policy card
 * checks. Only MutualAuthentificate resets the sequence counter and sets the session flag. While
 * the flag is set, binary reads and writes and PutData go through RunCommandSM, which has the
 * authentication card do all encryption and MAC work through PSO. When the flag is not set, reads
 * and writes are sent as plain APDUs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Ixrora.Policy.Smartcard.Crypto;
using Ixrora.Shared.BER;
using Ixrora.Shared.Utils.Collections;
using Ixrora.Shared.Utils.Extensions;
using Ixrora.Policy.Smartcard.Shared;
using Ixrora.Policy.Smartcard.Data;
using SmartCard.PCSC;
using SmartCard.ISO7816;

namespace Ixrora.Policy.Smartcard.Crypto
{
   public class PolicyCryptoHW : IPolicySmartcardCrypto
   {
      /// <summary>
      /// AID приложения НСМО карты полиса ОМС
      /// </summary>
      public const string SM_AID = "414B5F53414D";

      /// <summary>
      /// AID корневого каталога карты полиса ОМС
      /// </summary>
      public const string PC_ROOT = "foms_root";

      /// <summary>
      /// AID приложения инициализации карты полиса ОМС
      /// </summary>
      public const string PC_INS = "FOMS_INS";

      /// <summary>
      /// Длина сегмента данных, считываемого за 1 команду карте 
      /// </summary>
      public const int SM_BLK = 220;

      /// <summary>
      /// Policy card device. Every plain APDU and every secure-messaging APDU goes out through it,
      /// and its TESTANS checks status words for this class.
      /// </summary>
      private PolicyDeviceBase _pcard;
      /// <summary>
      /// Authentication card. It performs key diversification, session key generation and every
      /// cipher and MAC operation. ConnectSM and DisconnectSM tolerate null here; the other methods
      /// call it directly.
      /// </summary>
      private PolicyAuthenticationCard _acard;
      /// <summary>
      /// Send sequence counter. MutualAuthentificate sets it to 0, and RunCommandSM increments it
      /// before each command MAC and again before checking a response MAC. For example, right after
      /// authentication the first PutData uses 1 for the command and 2 for the response, and the
      /// next command uses 3.
      /// </summary>
      private UInt64 _SSC;
      /// <summary>
      /// Set only at the end of a successful MutualAuthentificate. It is cleared at the start of
      /// either authentication, by ResetSession, and when a response MAC is missing or wrong.
      /// EncryptCBC, DecryptCBC and RunCommandSM refuse to run without it.
      /// </summary>
      private bool _hasSessionKey;

      /// <summary>
      /// Конструктор класса для доступа к нескольким устройствам
      /// </summary>
      /// <param name="policy_card">Устройство чтения карты полиса ОМС</param>
      /// <param name="auth_card">Устройство чтения sm-карты платежной системы страховых медицинских организации субъекта РФ</param>
      public PolicyCryptoHW(ISCard policy_card, ISCard auth_card)
      {
         _pcard = new PolicyDeviceBase(policy_card);
         _acard = new PolicyAuthenticationCard(auth_card);
      }

      /// <summary>
      /// Конструктор класса для доступа к нескольким устройствам
      /// </summary>
      /// <param name="policy_card">Устройство чтения карты полиса ОМС</param>
      /// <param name="auth_card">sm-карта платежной системы страховых медицинских организации субъекта РФ</param>
      public PolicyCryptoHW(ISCard policy_card, PolicyAuthenticationCard auth_card)
      {
         _pcard = new PolicyDeviceBase(policy_card);
         // The given card object is stored as is rather than wrapped, unlike in the other
         // constructor.
         _acard = auth_card;
      }

      /// <summary>
      /// Connects only the authentication card; the policy card device is not connected here.
      /// </summary>
      public void ConnectSM()
      {
         if (_acard != null)
         {
            _acard.Connect();
         }
      }

      public void DisconnectSM()
      {
         if (_acard != null)
         {
            _acard.Disconnect();
         }
      }

      #region AuthenticationCard

      /// <summary>
      /// Sends INS 0x2A to the authentication card, expects status 0x61 with the output length, and
      /// fetches the output with GetResponce. The default P1/P2 are used by EncryptCBC, and the
      /// swapped pair by DecryptCBC.
      /// </summary>
      internal CByte PSO(CByte data, byte P1 = 0x82, byte P2 = 0x80)
      {
         IAPDUAnswer ans = _acard.RunCommand(0x00, 0x2A, P1, P2, (byte)data.Length, (short)data.Length, data);
         if (P1 == 0x82 && P2 == 0x80)
         {
            // CalculateOnly leaves data unchanged and returns the padded length. For example, 13
            // bytes gives 16 and 16 bytes gives 24, because a full block is added when the input
            // is already aligned.
            short val = IEC97972(ref data, false, true);
            TESTANS(ans, 0x61, (byte)val);
            return _acard.GetResponce((byte)val);
         }
         else
         {
            // With any P1/P2 other than the encrypt pair, the output is expected to be exactly as
            // long as the input. Padding left in decrypted data is removed by the caller, as
            // RunCommandSM does.
            TESTANS(ans, 0x61, (byte)data.Length);
            return _acard.GetResponce((byte)data.Length);
         }
      }

      /// <summary>
      /// The key argument is not used; the operation runs on the authentication card.
      /// </summary>
      public void EncryptCBC(CByte key, ref CByte data)
      {
         if (!_hasSessionKey)
         {
            throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой полиса ОМС.");
         }

         data = PSO(data);
      }

      public void DecryptCBC(CByte key, ref CByte data)
      {
         if (!_hasSessionKey)
         {
            throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой полиса ОМС.");
         }

         data = PSO(data, 0x80, 0x82);
      }

      /// <summary>
      /// Uses P1 0x8E and expects 61 08, then fetches SW2 bytes, so mac is 8 bytes when the card
      /// answers as expected. The key argument is not used, and no session check is made here.
      /// </summary>
      public void CalculateMAC(CByte key, CByte data, out CByte mac)
      {
         IAPDUAnswer ans = _acard.RunCommand(0x00, 0x2A, 0x8E, 0x80, (byte)data.Length, 8, data);
         TESTANS(ans, 0x61, 8);
         mac = _acard.GetResponce(ans.SW2);
      }

      /// <summary>
      /// One-way authentication. The policy card checks a cryptogram computed by the authentication
      /// card from its 8-byte challenge, and the session flag is left cleared.
      /// </summary>
      public void ExternalAuthenticate(string smbox_password, byte key_num)
      {
         // Cleared first so that a throw anywhere below leaves no session marked as open.
         _hasSessionKey = false;

         // GetSerialNumber changes the policy card's current file, so it has to run before the
         // application selections that follow.
         CByte sn = GetSerialNumber();
         if (sn != null)
         {
            // Only the first 4 bytes are used for diversification; for example, an 8-byte number
            // keeps bytes 0 to 3. A shorter or null value is passed through unchanged.
            sn = sn.Length > 4 ? sn.GetRange(0, 4) : sn;
         }

         //SELECT MFID
         SelectFile((CByte)PC_INS, true);

         //SELECT SM AID
         _acard.SelectFile(SM_AID.FromHexString(), true);

         //SELECT PC AID
         SelectFile((CByte)PC_INS.GetBytes(Encoding.GetEncoding(1251)), true);
         // The challenge is taken after the application is selected, and the cryptogram below must
         // answer exactly this value.
         CByte card_challenge = _pcard.GetChallenge(8);

         //SELECT PC DF
         _acard.SelectFile(0xF001, false);
         // The DF F001 on the authentication card has to be selected before its PIN is presented
         // and its key is diversified.
         _acard.VerifyPIN(smbox_password);

         _acard.DiversifyKey(key_num, sn);
         CByte cryptogram = _acard.InternalAuthenticate(key_num, card_challenge);

         //Проверяем криптограмму
         IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x82, 0x00, key_num, 6, -1, cryptogram);
         TESTANS(ans, 0x90, 0x00);
      }

      /// <summary>
      /// Both cards exchange 16-byte challenges. The authentication card builds its session-key
      /// value from the policy card's challenge, and the policy card's reply is handed back to the
      /// authentication card for checking. Only when every step passes are the counter reset and
      /// the flag set.
      /// </summary>
      public void MutualAuthentificate(string smbox_password, int key_num)
      {
         _hasSessionKey = false;

         CByte sn = GetSerialNumber();
         if (sn != null)
         {
            sn = sn.Length > 4 ? sn.GetRange(0, 4) : sn;
         }
           

         //SELECT MFID
         SelectFile((CByte)PC_INS, true);

         //SELECT SM AID
         _acard.SelectFile(SM_AID.FromHexString(), true);

         //ВЗАИМНАЯ ПРОВЕРКА
         //1.1 Карта ОМС формирует запрос к сессионной карте и сохраняет хост-вызов
         CByte card_challenge = _pcard.GetChallenge(16);

         //1.2 Сессионная карта формирует запрос к карте и сохраняет хост-вызов
         CByte host_challenge = _acard.GetChallenge(16);

         //1.3 Сессионная карта unlock pin
         _acard.SelectFile(0xF001, false);
         // The PIN unlocks DF F001 on the authentication card, which has to happen before
         // DiversifyKey and GenSessionKey.
         _acard.VerifyPIN(smbox_password);

         //2. Сессионная карта diversify key
         _acard.DiversifyKey(key_num, sn);

         //3. Сессионная карта формирует ключ
         CByte host_session_key = _acard.GenSessionKey(card_challenge, key_num);

         //5. Проверяем криптограмму на карте ОМС
         CByte cryptogram = host_challenge + host_session_key;
         // Lc is fixed at 22, which matches a 16-byte host challenge followed by a 6-byte value
         // from GenSessionKey. Le is 6.
         IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x82, 0x00, 0x00, 22, 6, cryptogram);
         TESTANS(ans, 0x90, 0x00);
         // The policy card's response data is forwarded so that the authentication card verifies
         // the policy card in turn.
         _acard.ExternalAuthenticate(ans.Data);

         // The counter restarts for the new session, so the first secure-messaging command MACs
         // with 1.
         _SSC = 0;

         //ВЗАИМНАЯ ПРОВЕРКА ЗАКОНЧЕНА, МОЖНО РАБОТАТЬ
         _hasSessionKey = true;
      }

      #endregion

      #region Utils

      /// <summary>
      /// Pads data with 0x80 followed by zeros up to a multiple of 8, removes such padding, or only
      /// reports the padded length, depending on the flags. It returns the resulting length.
      /// </summary>
      public short IEC97972(ref CByte data, bool remove = false, bool CalculateOnly = false)
      {
         short length = (short)data.Length;
         short index = (short)data.Length;
         // nums is always 1 to 8: 8 minus (length mod 8), so aligned data gets a whole extra
         // block.
         byte nums = (byte)(8 - (data.Length % 8));
         nums = nums == 0x08 ? (byte)0x08 : nums;

         if (CalculateOnly)
         {
            return (short)(data.Length + nums);
         }

         List<byte> tmp = data.ToList();
         //Удаляем паддинг
         if (remove)
         {
            nums = 0;
            index = (short)(length - 1);
            // Counts trailing zeros backwards from the last byte. The data is expected to contain
            // the 0x80 marker before them.
            while (data[index] == 0)
            {
               index--;
               nums++;
            }
            // Without a 0x80 marker, data is left unchanged and its original length is returned.
            if (data[index] != 0x80)
            {
               return length;
            }

            nums++;
            length = (short)(length - nums);
            // Drops the zeros and the marker. For example, 10 bytes ending in 80 00 give nums 2
            // and return the first 8 bytes.
            data = tmp.GetRange(0, length).ToArray();
            return length;
         }

         //Добавляем паддинг
         tmp.AddRange(new byte[nums]);
         data = tmp.ToArray();
         // The marker goes at the old length, followed by zeros. For example, 5 bytes become 8,
         // with byte 5 set to 0x80 and bytes 6 and 7 set to 0.
         data[index] = 0x80;
         length += (short)(nums & 0xFF);

         return length;
      }

      #endregion

      /// <summary>
      /// Only clears the flag; the counter is reset by the next MutualAuthentificate.
      /// </summary>
      public void ResetSession()
      {
         _hasSessionKey = false;
      }

      #region TESTANS

      public IAPDUAnswer TESTANS(IAPDUAnswer ans, byte expectedSW1 = 0x90, byte expectedSW2 = 0x00)
      {
         return _pcard.TESTANS(ans,expectedSW1,expectedSW2);
      }

      /// <summary>
      /// Checks a status carried inside a secure-messaging response, where it arrives as raw bytes
      /// rather than an answer object. It throws ISO7816CardException unless the status is exactly
      /// 90 00.
      /// </summary>
      internal void TESTANS(byte SW1, byte SW2)
      {
         if (SW1 != 0x90 || SW2 != 0x00)
            throw new ISO7816CardException(SW1, SW2);
      }

      /// <summary>
      /// Compares the status without throwing, so VerifyPIN can map the status word to its own
      /// exceptions.
      /// </summary>
      public virtual bool TESTANSBOOL(IAPDUAnswer ans, byte expectedSW1 = 0x90, byte expectedSW2 = 0x00)
      {
         if (ans.SW1 != expectedSW1 || ans.SW2 != expectedSW2)
            return false;
         return true;
      }
      #endregion

      #region External Protected Command

      protected void SelectFile(ushort Id, bool IsDF = false)
      {
         // Splits the identifier big-endian; for example, 0xF001 becomes F0 01 and 0x03 becomes 00
         // 03.
         SelectFile(new CByte(new byte[2] { (byte)(Id >> 8), (byte)Id }), IsDF);
      }

      protected void SelectFile(CByte Id, bool IsDF = false)
      {
         // P1 0x04 selects by name and P1 0x02 selects an EF under the current DF. P2 0x0C asks
         // for no response data.
         IAPDUAnswer ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.SELECT_FILE, (byte)(IsDF ? 0x04 : 0x02), 0x0C, (byte)Id.Length, -1, Id);
         TESTANS(ans, 0x90, 0x00);
      }

      public void PutData(CByte data, byte P1 = 0x01, byte P2 = 0xb0)
      {
         // Goes through RunCommandSM, so a session is required. With data and Le -1, it takes the
         // encrypted-command path, which returns null.
         RunCommandSM(0x00, 0xDA, P1, P2, -1, data);
      }

      public CByte GetData(byte P1, byte P2)
      {
         // Plain APDU with Le 2, sent whether or not a session is open.
         IAPDUAnswer ans = _pcard.RunCommand(0x00, 0xCA, P1, P2, 0x00, 2);
         TESTANS(ans, 0x90, 0x00);
         return ans.Data;
      }

      public CByte BinaryRead(short offset, short length)
      {
         // Lengths 0 to 219 are read with one command. Under a session a zero length takes
         // RunCommandSM's Le == 0 path, which returns null.
         if (length / SM_BLK == 0)
         {
            //Считываем за один раз
            if (_hasSessionKey)
            {
               return RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((offset & 0xFF00) >> 8), (byte)offset, (byte)length, null);
            }
            else
            {
               IAPDUAnswer ans_tmp = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((offset & 0xFF00) >> 8), (byte)offset, 0x00, (byte)length);
               TESTANS(ans_tmp, 0x90, 0x00);
               return ans_tmp.Data;
            }
         }

         //Считываем блоками по SM_BLK
         CByte res = (CByte)0;
         int p = offset;
         // Reads full 220-byte blocks while another full block still fits, then reads the
         // remainder below. For example, offset 0 and length 500 read 220 bytes at 0, 220 bytes at
         // 220 and 60 bytes at 440. A length of exactly 220 skips the loop and reads 220 bytes as
         // the remainder.
         while (p + SM_BLK - offset < length)
         {
            if (_hasSessionKey)
            {
               // P1 and P2 carry the high and low bytes of the current file offset.
               res += RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((p & 0xFF00) >> 8), (byte)p, SM_BLK, null);
            }
            else
            {
               IAPDUAnswer ans_tmp = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((p & 0xFF00) >> 8), (byte)p, 0x00, SM_BLK);
               TESTANS(ans_tmp, 0x90, 0x00);
               res += ans_tmp.Data;
            }

            p += SM_BLK;
         }
         if (p < (offset + length))
         {
            //Считываем остаток
            if (_hasSessionKey)
            {
               res += RunCommandSM(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((p & 0xFF00) >> 8), (byte)p, (byte)(offset + length - p), null);
            }
            else
            {
               IAPDUAnswer ans_tmp = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, (byte)((p & 0xFF00) >> 8), (byte)p, 0x00, (byte)(offset + length - p));
               TESTANS(ans_tmp, 0x90, 0x00);
               res += ans_tmp.Data;
            }
         }

         return res;
      }

      public void BinaryUpdate(CByte data, short offset)
      {
         // Null data writes nothing.
         if (data == null)
            return;
         if ((ushort)(data.Length / SM_BLK) == 0)
         {
            //пишем за один раз

            if (_hasSessionKey)
            {
               RunCommandSM(0x00, 0xD6, (byte)((offset & 0xFF00) >> 8), (byte)offset, -1, data);
            }
            else
            {
               TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)((offset & 0xFF00) >> 8), (byte)offset, (byte)data.Length, -1, data), 0x90, 0x00);
            }

            return;
         }

         //пишем блоками по SM_BLK
         int p = offset;
         // Same split as BinaryRead. For example, 300 bytes at offset 100 write data[0..219] at
         // 100, then 80 bytes from data[220] at 320.
         while (p + SM_BLK - offset < data.Length)
         {
            if (_hasSessionKey)
            {
               // Under a session, each chunk is sent with Le -1, so RunCommandSM encrypts it and
               // MACs the command.
               RunCommandSM(0x00, 0xD6, (byte)((p & 0xFF00) >> 8), (byte)p, -1, data[p - offset, SM_BLK]);
            }
            else
            {
               TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)((p & 0xFF00) >> 8), (byte)p, SM_BLK, -1, data[p - offset, SM_BLK]), 0x90, 0x00);
            }

            p += SM_BLK;
         }
         if (p < (offset + data.Length))
         {
            //пишем остаток
            if (_hasSessionKey)
            {
               RunCommandSM(0x00, 0xD6, (byte)((p & 0xFF00) >> 8), (byte)p, -1, data[p - offset, offset + data.Length - p]);
            }
            else
            {
               TESTANS(_pcard.RunCommand(0x00, 0xD6, (byte)((p & 0xFF00) >> 8), (byte)p, (byte)(offset + data.Length - p), -1, data[p - offset, offset + data.Length - p]), 0x90, 0x00);
            }
         }
      }

      public void VerifyPIN(string pin)
      {
         // Null and empty PINs are both treated as an empty string, which is then brought to 8
         // bytes with 0xFF.
         pin = string.IsNullOrEmpty(pin) ? "" : pin;
         // The PIN is encoded with code page 1251 and must end up exactly 8 bytes long.
         CByte cpin = (CByte)pin.GetBytes(Encoding.GetEncoding(1251));
         if (cpin.Length < 8)
         {
            cpin.PadRight(8, 0xFF);
         }
         else if (cpin.Length > 8)
         {
            // Only the first 8 bytes are sent; for example, a 10-character PIN loses its last two
            // characters.
            cpin = cpin[0, 8];
         }

         //Проверяем PIN-код
         IAPDUAnswer ans = _pcard.RunCommand(0x00,
                              (byte)ISO7816Parser.INS.VERIFY,
                              0x00,
                              0x01,
                              0x08,
                              -1,
                              cpin);
         if (!TESTANSBOOL(ans, 0x90, 0x00))
         {
            // Statuses beginning 0x63 or 0x69 become InvalidPINException; any other failure
            // becomes PolicyCryptoHWException with the status word in hex.
            switch (ans.SW1)
            {
               case 0x63:
               case 0x69:
                  {
                     throw new InvalidPINException("карты полиса ОМС",ans.SW1,ans.SW2);
                  }
               default:
                  {
                     throw new PolicyCryptoHWException(string.Format("Ошибка презентации пин-кода. Ответ карты 0x{0:X2}{1:X2}", ans.SW1, ans.SW2));
                  }
            }
         }
      }

      /// <summary>
      /// Разблокировка EF для записи.
      /// </summary>
      public void UnblockPin(string PUK, string PIN)
      {
         // The FOMS_INS application is selected first so that the command reaches its PIN.
         SelectFile((CByte)PC_INS, true);
         PIN = string.IsNullOrEmpty(PIN) ? "" : PIN;
         PUK = string.IsNullOrEmpty(PUK) ? "" : PUK;

         CByte cpin = (CByte)PIN.GetBytes(Encoding.GetEncoding(1251));
         if (cpin.Length < 8)
         {
            cpin.PadRight(8, 0xFF);
         }
         else if (cpin.Length > 8)
         {
            cpin = cpin[0, 8];
         }

         CByte cpuk = (CByte)PUK.GetBytes(Encoding.GetEncoding(1251));
         if (cpuk.Length < 8)
         {
            cpuk.PadRight(8, 0xFF);
         }
         else if (cpuk.Length > 8)
         {
            cpuk = cpuk[0, 8];
         }

         // INS 0x2C with P2 0x01. The 16 data bytes are the 8-byte PUK followed by the 8-byte new
         // PIN, each built by the same rules as in VerifyPIN.
         IAPDUAnswer ans = _pcard.RunCommand(0x00, 0x2C, 0x00, 0x01, 0x10, -1, cpuk + cpin);

         TESTANS(ans);
      }

      /// <summary>
      /// Sends one APDU under secure messaging to the policy card. Commands without data either
      /// carry only a MAC (Le 0) or also ask for encrypted response data (other Le). Commands with
      /// data and Le of 0 or less are encrypted and MACed, and their response is verified.
      /// </summary>
      public CByte RunCommandSM(byte CLA, byte INS, byte P1, byte P2, short Le, CByte Data)
      {
         if (!_hasSessionKey)
         {
            throw new PolicyCryptoHWException("Не установлено сессионное соединение с картой");
         }

         this._SSC++;
         // Sets the secure-messaging bits of CLA; for example, 0x00 becomes 0x0C.
         CLA = (byte)(CLA | 0x0C);

         // MAC input starts with the counter as 8 bytes, then the header padded to one block. For
         // PutData's defaults, the header block is 0C DA 01 B0 80 00 00 00.
         CByte HD = _SSC.ToArray().PadLeft(8) + new CByte(new byte[8] { CLA, INS, P1, P2, 0x80, 0x00, 0x00, 0x00 });

         IAPDUAnswer ans = null;
         BERObject T87 = null;
         BERObject T97 = null;
         BERObject T8E = null;
         BERSequence BERSM = null;

         BERObject SW12 = null;

         CByte mac;
         CByte chksum;
         if (Data == null || Data.Length == 0)
         {
            //Apdu без данных
            if (Le == 0)
            {
               //Формирование MAC
               CalculateMAC(null, (CByte)HD.ToArray(), out chksum);

               //Конструируем для него результирующую BER-TLV-C последовательность
               T8E = new BERObject(0x0E, chksum.GetRange(0, 0x06), BERTagType.Context);

               //Выполнение APDU ЗОС
               TESTANS(_pcard.RunCommand(CLA, INS, P1, P2, (byte)T8E.RawValue.Length, Le, T8E.RawValue));
               return null;
            }

            //Пакет включает дополнительные данные для перехода к открытому режиму
            T97 = new BERObject(0x17, Le, BERTagType.Context);
            // The raw encoding of the Le object is added to the MAC input, so the card can check
            // the requested length as well.
            HD += T97.RawValue;

            //Формирование MAC
            CalculateMAC(null, (CByte)HD.ToArray(), out mac);

            //Конструируем смарт-сообщение для выполнения запроса
            T8E = new BERObject(0x0E, mac, BERTagType.Context);
            BERSM = new BERSequence(T97, T8E);

            //Выполнение APDU ЗОС
            TESTANS(ans = _pcard.RunCommand(CLA, INS, P1, P2, (byte)BERSM.Encode().Length, 0, BERSM.Encode()));

            // Вычисление значений для проверки вставки
            HD.Clear();
            // The response MAC uses the next counter value, so command and response never share
            // one.
            _SSC++;
            HD.AddRange(_SSC.ToArray().PadLeft(8));

            //Разбор и проверка ответа 
            BERSM = new BERSequence(ans.Data);
            // The response is parsed as context tags 0x07 (encrypted data), 0x0E (MAC) and 0x19
            // (status). The MAC input is the counter, then raw T87 if present, then raw SW12 if
            // present, in that order.
            T87 = BERSM.FindByTagFirst(0x07, BERTagType.Context);
            T8E = BERSM.FindByTagFirst(0x0E, BERTagType.Context);
            SW12 = BERSM.FindByTagFirst(0x19, BERTagType.Context);
            if (T87 != null)
            {
               HD += T87.RawValue;
            }
            if (SW12 != null)
            {
               HD += SW12.RawValue;
            }

            // Формирование значения для проверки отклика имитовставки

            CalculateMAC(null, (CByte)HD.ToArray(), out mac);

            // A missing or wrong response MAC ends the session, so a new MutualAuthentificate is
            // needed before any further secure-messaging call.
            if (T8E == null)
            {
               _hasSessionKey = false;
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Отсутствует значение имито-вставки ответа карты");
            }
            bool check = (T8E.Data.ToHexString() == mac.ToHexString());
            if (!check)
            {
               _hasSessionKey = false;
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверное значение имито-вставки ответа карты");
            }

            // The status inside the protected response has to be 90 00, independent of the outer
            // status already checked.
            if (SW12 != null)
            {
               // Сравнение отклика КС с 9000 при наличии объекта SW12               
               TESTANS(SW12.Data[0], SW12.Data[1]);
            }

            CByte clear_resdata;
            if (T87 == null)
            {
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверный ответ карты. Нет данных");
            }
            else if (T87.Data.Length > 1 && ((T87.Data.Length - 1) % 8) != 0)
            {
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверный ответ карты. Неверная длина данных ответа карты");
            }
            else
            {
               // Расшифровка данных T87 для полученного отклика КС
               clear_resdata = T87.Data.GetRange(1, T87.Data.Length - 1);
               // The authentication card decrypts the data, and IEC97972 then strips the 0x80
               // padding before the data is returned.
               DecryptCBC(null, ref clear_resdata);

               // Удаление паддинга
               IEC97972(ref clear_resdata, true);
            }
            return clear_resdata;
         }

         //Apdu с данными
         if (Le <= 0)
         {
            // Шифрование данных  для передачи Т87
            CByte crypd = (CByte)Data.ToArray();
            // The data goes to the card unpadded, and PSO expects the padded length back; for
            // example, 13 bytes come back as 16.
            EncryptCBC(null, ref crypd);

            // Конструирование объекта T87 для посылаемых данных
            T87 = new BERObject(0x07, new CByte(new Byte[1] { 0x01 }) + crypd, BERTagType.Context);

            HD += T87.RawValue;

            // Формирование MAC
            CalculateMAC(null, (CByte)HD.ToArray(), out mac);

            // Продолжение построения смарт-сообщения            
            T8E = new BERObject(0x0E, mac, BERTagType.Context);

            // Выполнение APDU ЗОС
            BERSM = new BERSequence(T87, T8E);

            TESTANS(ans = _pcard.RunCommand(CLA, INS, P1, P2, (byte)BERSM.Encode().Length, 0, BERSM.Encode()));

            // Вычисление значений для проверки вставки
            HD.Clear();
            // The response is checked the same way as on the read path, but any T87 returned is
            // not decrypted and the method returns null.
            _SSC++;
            HD.AddRange(_SSC.ToArray().PadLeft(8));

            // Разбор и проверка ответа
            BERSM = new BERSequence(ans.Data);
            T87 = BERSM.FindByTagFirst(0x07, BERTagType.Context);
            T8E = BERSM.FindByTagFirst(0x0E, BERTagType.Context);
            SW12 = BERSM.FindByTagFirst(0x19, BERTagType.Context);

            if (T87 != null)
            {
               HD += T87.RawValue;
            }
            if (SW12 != null)
            {
               HD += SW12.RawValue;
            }

            // Формирование значения для проверки отклика имитовставки
            CalculateMAC(null, (CByte)HD.ToArray(), out mac);

            if (T8E == null)
            {
               _hasSessionKey = false;
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Отсутствует значение имито-вставки ответа карты");
            }
            bool check = (T8E.Data.ToHexString() == mac.ToHexString());

            if (!check)
            {
               _hasSessionKey = false;
               throw new PolicyCryptoHWException("Ошибка выполнения ЗОС. Неверное значение имито-вставки ответа карты");
            }


            if (SW12 != null)
            {
               // Сравнение отклика КС с 9000 при наличии объекта SW12               
               TESTANS(SW12.Data[0], SW12.Data[1]);
            }

            return null;
         }

         return null;
      }

      /// <summary>
      /// Reads the CardID file (EF 0003 under foms_root). The first 2 bytes give a BER tag and
      /// length, and the rest is read from offset 2. The serial number is the value of application
      /// tag 0x11 in the first object. It throws if the format differs.
      /// </summary>
      protected CByte GetSerialNumber()
      {
         //PC_ROOT
         SelectFile((CByte)PC_ROOT, true);
         //MF_AO
         SelectFile((ushort)0x03);
         // The first 2 bytes of the file are read as tag and length.
         IAPDUAnswer ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, 0x00, 0x00, 0x00, 2);
         TESTANS(ans, 0x90, 0x00);

         int index = 0;
         BERTag T = null;
         // Parsing continues only when exactly 2 bytes came back and the first one is nonzero.
         if (ans.Data != null && ans.Data.Length == 2 && ans.Data[0] != 0)
         {
            // The header is accepted if the tag identifier matches CardID_ROOT, or if it is
            // constructed, or if it has application class.
            if ((T = BERTag.Parse((CByte)ans.Data, ref index)).Identifier == (int)CardDataTags.CardID_ROOT ||
                T.IsConstructed ||
                T.Type == BERTagType.Application)
            {
               List<byte> buf = new List<byte>();
               buf.AddRange(ans.Data);
               // The second byte is used as a one-byte length; for example, 0x20 reads 32 bytes at
               // offset 2, giving a 34-byte buffer to parse.
               ans = _pcard.RunCommand(0x00, (byte)ISO7816Parser.INS.READ_BINARY, 0x00, 0x02, 0x00, buf[1]);
               TESTANS(ans, 0x90, 0x00);
               buf.AddRange(ans.Data);
               BERSequence seq = new BERSequence((CByte)buf.ToArray());
               BERObject ch = seq[0].Children.FindByTagFirst((int)CardDataTags.CardID_UniqNumber, BERTagType.Application);
               if (ch != null)
               {
                  return ch.Data;
               }
            }
         }
         throw new PolicyCryptoHWException("Ошибка чтения серийного номера карты. Неверный формат данных файла <CardID> карты полиса ОМС.");

      }

      #endregion

      /// <summary>
      /// Tells callers whether RunCommandSM can run right now.
      /// </summary>
      public bool IsSMEnabled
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
            return _pcard.BaseCard;
         }
         // Replacing the device leaves the session flag and counter untouched.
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
         // Replacing the device leaves the session flag and counter untouched.
         set
         {
            _acard.BaseCard = value;
         }
      }

      #region Not Used

      /// <summary>
      /// ECB is not offered by this hardware-backed implementation; the method always throws.
      /// </summary>
      public void EncryptECB(CByte key, ref CByte data)
      {
         throw new NotSupportedException();
      }

      public void DecryptECB(CByte key, ref CByte data)
      {
         throw new NotSupportedException();
      }

      /// <summary>
      /// Always throws; ExternalAuthenticate and MutualAuthentificate handle authentication
      /// instead.
      /// </summary>
      public void InternalAuthenticate(byte KeyNum)
      {
         throw new NotSupportedException();
      }

      #endregion
   }

   /// <summary>
   /// Thrown in this file when no session is open, when a secure-messaging response lacks a valid
   /// MAC or data, on a PIN failure with an unexpected status, and when the card ID file has an
   /// unexpected format.
   /// </summary>
   public class PolicyCryptoHWException : Exception
   {
      public static short ILLEGAL_VALUE = 0x0001;
      public static short UNINITIALIZED_KEY = 0x0002;
      public static short NO_SUCH_ALGORITHM = 0x0003;
      public static short INVALID_INIT = 0x0004;
      public static short ILLEGAL_USE = 0x0005;

      public PolicyCryptoHWException(short statusWord)
      {
      }

      public PolicyCryptoHWException(string message)
         : base(message)
      {
      }
   }

   public enum SECommandType
   {
      Select = 0x03,
      Add = 0x02
   }
}
