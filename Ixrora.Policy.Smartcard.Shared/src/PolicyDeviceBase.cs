using System;
using System.ComponentModel;
using Ixrora.Policy.Smartcard.Data;
using Ixrora.Shared.Utils.Collections;
using SmartCard.PCSC;
using SmartCard.ISO7816;


namespace Ixrora.Policy.Smartcard.Shared
{
    /// <summary>
    /// Результат чтения состояния устройства
    /// </summary>
    public enum PolicyDeviceState 
    { 
        /// <summary>
        /// Returned when no card object is set, or when the reader state has neither the PRESENT
        /// nor the EMPTY flag.
        /// </summary>
        Unknown, 
        /// <summary>
        /// Карта присутствует на устройстве
        /// </summary>
        Present, 
        /// <summary>
        /// Карта отсутствует на устройстве
        /// </summary>
        Empty }

    /// <summary>
    /// Базовый класс работы с картами полиса ОМС (общие методы чтения ATR, установки соединения и др)
    /// </summary>
    public class PolicyDeviceBase
    {
        /// <summary>
        /// Прототип класса работы с картой
        /// </summary>
        protected ISCard _card;

        /// <summary>
        /// Заглушка синхронизации потоков при работе с картами
        /// </summary>
        protected object _lock_instance = new object();

        /// <summary>
        /// Конструктор класса выбора-работы с картой полиса ОМС
        /// </summary>
        /// <param name="card">Прототип класса работы с картой</param>
        public PolicyDeviceBase(ISCard card)
        {
            // A null card is accepted here. GetReaderState then returns Unknown and Connect throws
            // PolicyDeviceException.
            _card = card;
        }

        /// <summary>
        /// Атрибут карты. Будет переопределен в наследованнных классах
        /// </summary>
        public virtual string AtrTemplate { get { return "drvlic"; } }

        /// <summary>
        /// Получение свойства карты. Будет переопределен в наследованнных классах
        /// </summary>
        /// <returns>Свойства карты</returns>
        public virtual CardID GetCardID() { return null; }

        /// <summary>
        /// Подключиние к карте в разделяемом режиме
        /// </summary>
        public virtual void Connect()
        {
            // Only Connect takes this lock. Two threads cannot check presence and connect on the
            // same card at the same time.
            lock (_lock_instance)
            {
                if (_card == null)
                    throw new PolicyDeviceException("Объект работы с картой не инициализирован");

                // Unknown is rejected as well as Empty, so Connect needs a card object and a
                // reader that reports PRESENT.
                if (GetReaderState() != PolicyDeviceState.Present)
                    throw new PolicyDeviceException("Карта отсутствует в карт-ридере");

                // T1 is tried first, and any exception from it is swallowed. If the T0 fallback
                // fails, its exception reaches the caller.
                try { _card.Connect(SCARDSHAREMODE.SHARE_SHARED, SCARDPROTOCOL.PROTOCOL_T1); }
                catch { _card.Connect(SCARDSHAREMODE.SHARE_SHARED, SCARDPROTOCOL.PROTOCOL_T0); }
            }
        }

        /// <summary>
        /// Отключение от подключенной карты одновременно с отключением питания
        /// </summary>
        public virtual void Disconnect()
        {
            // UNPOWER powers the card down, so the next Connect starts from a fresh power-up.
            if (_card != null)
                _card.Disconnect(SCARDDISPOSITION.UNPOWER_CARD);
        }

        /// <summary>
        /// Определение состояния карты. 
        /// По умолчанию если считыватель не определен возвращается состояние Unknown. Каждому состоянию считывателя сопоставляется свой тип состояния. 
        /// </summary>
        /// <returns>Состояние карты</returns>
        public PolicyDeviceState GetReaderState()
        {
            if (_card == null)
                return PolicyDeviceState.Unknown;

            UInt32 res = _card.GetState(false);

            // PRESENT is tested before EMPTY, so Present wins if both bits are set.
            if ((res & (UInt32)SCARDREADERSTATE.STATE_PRESENT) == (UInt32)SCARDREADERSTATE.STATE_PRESENT)
                return PolicyDeviceState.Present;
            else if ((res & (UInt32)SCARDREADERSTATE.STATE_EMPTY) == (UInt32)SCARDREADERSTATE.STATE_EMPTY)
                return PolicyDeviceState.Empty;

            return PolicyDeviceState.Unknown;
        }

        /// <summary>
        /// Определение состояния карты. 
        /// По умолчанию если считыватель не определен возвращается состояние Unknown. Каждому состоянию считывателя сопоставляется свой тип состояния. 
        /// </summary>
        /// <returns>Состояние карты</returns>
        public PolicyDeviceState GetReaderState(ISCard card)
        {
            // Returns Unknown unless both this instance's card and the argument are set. Only the
            // argument's state is read.
            if (_card == null || card == null)
                return PolicyDeviceState.Unknown;

            UInt32 res = card.GetState(false);

            if ((res & (UInt32)SCARDREADERSTATE.STATE_PRESENT) == (UInt32)SCARDREADERSTATE.STATE_PRESENT)
                return PolicyDeviceState.Present;
            else if ((res & (UInt32)SCARDREADERSTATE.STATE_EMPTY) == (UInt32)SCARDREADERSTATE.STATE_EMPTY)
                return PolicyDeviceState.Empty;

            return PolicyDeviceState.Unknown;
        }

        #region RunCommand

        /// <summary>
        /// Транслировать команду в карту
        /// </summary>
        /// <param name="CLA">Значение CLA</param>
        /// <param name="INS">Значение INS</param>
        /// <param name="P1">Значение P1</param>
        /// <param name="P2">Значение P2</param>
        /// <param name="Lc">Значение Lc</param>
        /// <param name="Le">Значение Le</param>
        /// <param name="data">Дополнительные данные</param>
        /// <returns>Ответ карты</returns>
        public virtual IAPDUAnswer RunCommand(Byte CLA, Byte INS, Byte P1, Byte P2, Byte Lc, Int16 Le, Byte[] data = null)
        {
            return _card.RunCommand(CLA, INS, P1, P2, Lc, Le, data);
        }

        #endregion

        /// <summary>
        /// Выполнение специальной команды карте. Спец. команды карте
        /// </summary>
        /// <param name="nControlCode">Код команды</param>
        /// <param name="input">Входной массив</param>
        /// <param name="output">Выходной массив</param>
        public virtual void Control(int nControlCode, byte[] input, out byte[] output)
        {
            _card.Control(nControlCode, input, out output);
        }

        /// <summary>
        /// Получить результат от карты
        /// </summary>
        /// <param name="length">Длина выходного потока</param>
        public CByte GetResponce(Byte length)
        {
            IAPDUAnswer ans = null;
            // GET RESPONSE (INS 0xC0) fetches length pending bytes. Any status other than 90 00
            // throws.
            TESTANS(ans = _card.RunCommand(0, 0xC0, 0, 0, 0, length, null));
            return (CByte)ans.Data;
        }

        /// <summary>
        /// Получить произвольное значение
        /// </summary>
        public CByte GetChallenge(Byte length)
        {
            // GET CHALLENGE (INS 0x84) asks the card for length bytes of random data.
            IAPDUAnswer ans = _card.RunCommand(0, 0x84, 0, 0, 0, length, null);
            TESTANS(ans);
            return (CByte)ans.Data;
        }

        /// <summary>
        /// Стандартный класс обработки результата чтения/записи карты
        /// </summary>
        /// <param name="result">Результат работы команды</param>
        public virtual void TESTRESULT(int result)
        {
            if (result != PCSC_ERRORS.SCARD_S_SUCCESS)
            {
                // The message is formatted as eight hex digits plus the system text, for example
                // "0x00000005: ...".
                Win32Exception error = new Win32Exception(result);

                throw new PCSCCardException(string.Format("0x{0:X8}: {1}", result, error.Message), error);
            }
        }

        /// <summary>
        /// Стандартный класс обработки ответа карты
        /// </summary>
        /// <param name="ans">Ответ карты</param>
        /// <param name="expectedSW1">Значение ожидаемых байт ответа</param>
        /// <param name="expectedSW2">Значение ожидаемых байт ответа</param>
        /// <returns>Ответ карты</returns>
        public virtual IAPDUAnswer TESTANS(IAPDUAnswer ans, byte expectedSW1 = 0x90, byte expectedSW2 = 0x00)
        {
            // Any pair other than the expected one throws, including the default 90 00. Callers
            // that expect another status must pass it, or test SW1 before calling.
            if ((ans.SW1 != expectedSW1) || (ans.SW2 != expectedSW2))
                throw new ISO7816CardException(ans.SW1, ans.SW2);

            return ans;
        }

        /// <summary>
        /// Стандартный класс обработки ответа карты
        /// </summary>
        /// <param name="ans">Ответ карты</param>
        /// <param name="expectedSW1">Значение ожидаемых байт ответа</param>
        /// <param name="expectedSW2">Значение ожидаемых байт ответа</param>
        /// <returns>Ответ карты</returns>
        public virtual bool TESTANSBOOL(IAPDUAnswer ans, byte expectedSW1 = 0x90, byte expectedSW2 = 0x00)
        {
            // Same comparison as TESTANS, but it returns false instead of throwing.
            if ((ans.SW1 != expectedSW1) || (ans.SW2 != expectedSW2))
                return false;

            return true;
        }

        /// <summary>
        /// Базовый прототип карты 
        /// </summary>
        public ISCard BaseCard { get { return _card; } set { _card = value; } }
    }
}
