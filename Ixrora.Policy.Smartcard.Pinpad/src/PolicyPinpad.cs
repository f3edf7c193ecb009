using System;
using System.Collections.Generic;
using System.Threading;
using Ixrora.Policy.Smartcard.Crypto;
using Ixrora.Policy.Smartcard.Shared;
using SmartCard.PCSC;

namespace Ixrora.Policy.Smartcard.Pinpad
{
    /// <summary>
    /// Клавиша пин-пада (коды bKey функции GET_KEY_PRESSED стандарта PC/SC часть 10)
    /// </summary>
    public enum PinpadKey : byte
    {
        None = 0x00,
        Backspace = 0x08,
        Clear = 0x0A,
        Enter = 0x0D,
        Cancel = 0x1B,
        Digit = 0x2B,
        Timeout = 0x40
    }

    /// <summary>
    /// Нажатие клавиши пин-пада при вводе ПИН-кода
    /// </summary>
    public delegate void EnteredDigitEventHandler(PinpadKey key);

    /// <summary>
    /// Считыватель не поддерживает ввод ПИН-кода с пин-пада
    /// </summary>
    public class UnsupportedDevicePinpadException : PolicyDeviceBaseException
    {
        public UnsupportedDevicePinpadException()
            : base("Устройство чтения карт не поддерживает ввод пин-кода с пин-пада") { }
    }

    /// <summary>
    /// Ввод ПИН-кода карты полиса ОМС на пин-паде считывателя (PC/SC часть 10): VERIFY PIN
    /// (00 20 00 01, 8 байт ПИН-кода, дополненного FF) формирует сам считыватель.
    /// </summary>
    public class PolicyPinpad
    {
        private const byte FEATURE_VERIFY_PIN_START = 0x01;
        private const byte FEATURE_VERIFY_PIN_FINISH = 0x02;
        private const byte FEATURE_GET_KEY_PRESSED = 0x05;
        private const byte FEATURE_VERIFY_PIN_DIRECT = 0x06;
        private const byte FEATURE_ABORT = 0x0B;

        private readonly ISCard _card;
        private volatile bool _aborted;

        public PolicyPinpad(ISCard card)
        {
            _card = card;
            BaseTimeout = 30;
            FirstKeyStrokeTimeout = 15;
        }

        /// <summary>
        /// Общий таймаут ввода, секунд
        /// </summary>
        public byte BaseTimeout { get; set; }

        /// <summary>
        /// Таймаут нажатия первой клавиши, секунд
        /// </summary>
        public byte FirstKeyStrokeTimeout { get; set; }

        /// <summary>
        /// Код управляющей команды SCARD_CTL_CODE(code): у pcsclite и у WinSCard он разный
        /// </summary>
        private static int CtlCode(int code)
        {
            return Environment.OSVersion.Platform == PlatformID.Unix ? 0x42000000 + code : (0x31 << 16) | (code << 2);
        }

        /// <summary>
        /// Функции считывателя (тэг функции -> управляющий код) по CM_IOCTL_GET_FEATURE_REQUEST
        /// </summary>
        private static Dictionary<byte, int> GetFeatures(ISCard card)
        {
            var res = new Dictionary<byte, int>();
            byte[] output;
            card.Control(CtlCode(3400), new byte[0], out output);
            // TLV: tag, length 4, big-endian control code.
            for (int i = 0; output != null && i + 6 <= output.Length; i += 2 + output[i + 1])
            {
                if (output[i + 1] == 4)
                    res[output[i]] = output[i + 2] << 24 | output[i + 3] << 16 | output[i + 4] << 8 | output[i + 5];
            }
            return res;
        }

        /// <summary>
        /// Поддерживает ли считыватель карты ввод ПИН-кода с пин-пада.
        /// withKeyEvents - нужна ещё и передача нажатий клавиш (ввод по шагам START/GET_KEY_PRESSED/FINISH).
        /// </summary>
        public static bool IsDeviceSupported(ISCard card, bool withKeyEvents)
        {
            if (card == null)
                return false;
            try
            {
                var features = GetFeatures(card);
                if (withKeyEvents)
                    return features.ContainsKey(FEATURE_VERIFY_PIN_START) && features.ContainsKey(FEATURE_GET_KEY_PRESSED) && features.ContainsKey(FEATURE_VERIFY_PIN_FINISH);
                return features.ContainsKey(FEATURE_VERIFY_PIN_DIRECT) || features.ContainsKey(FEATURE_VERIFY_PIN_START);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Отмена ввода. CheckForFeature - посылать команду отмены считывателю, только если он её поддерживает.
        /// </summary>
        public void Abort(bool CheckForFeature = true)
        {
            _aborted = true;
            try
            {
                var features = GetFeatures(_card);
                if (!CheckForFeature || features.ContainsKey(FEATURE_ABORT))
                {
                    byte[] output;
                    _card.Control(features[FEATURE_ABORT], new byte[0], out output);
                }
            }
            catch (Exception)
            {
                // Ввод по шагам прервётся по флагу отмены.
            }
        }

        /// <summary>
        /// PIN_VERIFY_STRUCTURE: ASCII ПИН-код 4-8 цифр в блоке 8 байт, подтверждение клавишей OK
        /// </summary>
        private byte[] VerifyStructure()
        {
            byte[] apdu = { 0x00, 0x20, 0x00, 0x01, 0x08, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            var res = new List<byte>
            {
                BaseTimeout, FirstKeyStrokeTimeout,
                0x82, // bmFormatString: байты, ПИН-код с начала данных, выравнивание влево, ASCII
                0x08, // bmPINBlockString: блок ПИН-кода 8 байт
                0x00, // bmPINLengthFormat
                0x08, 0x04, // wPINMaxExtraDigit: от 4 до 8 цифр
                0x02, // bEntryValidationCondition: клавиша OK
                0x01, // bNumberMessage
                0x19, 0x04, // wLangId: русский
                0x00, // bMsgIndex
                0x00, 0x00, 0x00, // bTeoPrologue
                (byte)apdu.Length, 0x00, 0x00, 0x00 // ulDataLength
            };
            res.AddRange(apdu);
            return res.ToArray();
        }

        /// <summary>
        /// Ввод и проверка ПИН-кода на пин-паде. Нажатия клавиш передаются в handler, если считыватель их сообщает.
        /// </summary>
        public void VerifyPIN(EnteredDigitEventHandler handler)
        {
            _aborted = false;
            var features = GetFeatures(_card);
            byte[] answer;
            if (features.ContainsKey(FEATURE_VERIFY_PIN_START) && features.ContainsKey(FEATURE_GET_KEY_PRESSED) && features.ContainsKey(FEATURE_VERIFY_PIN_FINISH))
            {
                byte[] output;
                _card.Control(features[FEATURE_VERIFY_PIN_START], VerifyStructure(), out output);
                PinpadKey key = PinpadKey.None;
                while (!_aborted && key != PinpadKey.Enter && key != PinpadKey.Cancel && key != PinpadKey.Timeout)
                {
                    _card.Control(features[FEATURE_GET_KEY_PRESSED], new byte[0], out output);
                    key = output == null || output.Length == 0 ? PinpadKey.None : (PinpadKey)output[0];
                    if (key == PinpadKey.None)
                        Thread.Sleep(100);
                    else if (handler != null)
                        handler(key);
                }
                _card.Control(features[FEATURE_VERIFY_PIN_FINISH], new byte[0], out answer);
            }
            else if (features.ContainsKey(FEATURE_VERIFY_PIN_DIRECT))
            {
                _card.Control(features[FEATURE_VERIFY_PIN_DIRECT], VerifyStructure(), out answer);
            }
            else
            {
                throw new UnsupportedDevicePinpadException();
            }

            if (answer == null || answer.Length < 2)
                throw new PolicyCardException("Нет ответа пин-пада на ввод пин-кода");
            byte sw1 = answer[answer.Length - 2], sw2 = answer[answer.Length - 1];
            if (sw1 == 0x90 && sw2 == 0x00)
                return;
            if (sw1 == 0x64 && sw2 == 0x00)
                throw new PolicyCardException("Истекло время ввода пин-кода");
            if (sw1 == 0x64 && sw2 == 0x01)
                throw new PolicyCardException("Ввод пин-кода отменён");
            if (sw1 == 0x63 || sw1 == 0x69)
                throw new InvalidPINException("карты полиса ОМС", sw1, sw2);
            throw new PolicyCardException(string.Format("Ошибка ввода пин-кода с пин-пада. Ответ карты 0x{0:X2}{1:X2}", sw1, sw2));
        }
    }
}
