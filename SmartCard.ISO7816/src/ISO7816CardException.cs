using System;
using SmartCard.PCSC;

namespace SmartCard.ISO7816
{
    /// <summary>
    /// The ISO7816CardException is thrown when the ISO7816 card returns 
    /// an unexpected SW1SW2 value.
    /// </summary>
    public class ISO7816CardException : PCSCCardException
    {
        /// <summary>
        /// Both status bytes stay 0 when a constructor without sw1 and sw2 is used, so SW1 and SW2
        /// then read 0, the same as a card that returned 00 00.
        /// </summary>
        private byte _sw1;
        private byte _sw2;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ISO7816CardException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">message strin</param>
        public ISO7816CardException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">message string</param>
        /// <param name="inner">inner exception</param>
        public ISO7816CardException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sw1">SW1 field from card response</param>
        /// <param name="sw2">SW2 field from card response</param>
        public ISO7816CardException(byte sw1, byte sw2)
            : base(String.Format("Ошибочный ответ от карты. SW1: {0:X2} SW2: {1:X2}", sw1, sw2))
        {
            // The message above pads each byte to two uppercase hex digits, so 0x6A and 0x05 print
            // as "6A" and "05".
            _sw1 = sw1;
            _sw2 = sw2;
        }

        /// <summary>
        /// The given message replaces the formatted one, so the status bytes appear in the text
        /// only if the caller puts them there.
        /// </summary>
        public ISO7816CardException(string message, byte sw1, byte sw2)
            : base(message)
        {
            _sw1 = sw1;
            _sw2 = sw2;
        }

        /// <summary>
        /// Field SW1 of last response of card.
        /// </summary>
        public byte SW1
        {
            get { return _sw1; }
        }

        /// <summary>
        /// Field SW2 of last response of card.
        /// </summary>
        public byte SW2
        {
            get { return _sw2; }
        }


    }
}
