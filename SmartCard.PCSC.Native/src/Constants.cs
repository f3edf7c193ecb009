using System;

namespace SmartCard.PCSC.Native
{
    /// <summary>
    /// PC/SC constants that the native calls take (values of the PC/SC standard).
    /// </summary>
    static class Constants
    {
        /// <summary>SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0303): the card's answer to reset.</summary>
        public const UInt32 SCARD_ATTR_ATR_STRING = 0x00090303;

        /// <summary>The application does not know the reader's state.</summary>
        public const UInt32 SCARD_STATE_UNAWARE = 0x0000;
    }
}
