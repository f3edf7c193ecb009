namespace SmartCard.ISO7816
{
    /// <summary>
    /// ISO 7816-4 command codes.
    /// </summary>
    public static class ISO7816Parser
    {
        /// <summary>Instruction bytes (INS) of ISO 7816-4.</summary>
        public enum INS : byte
        {
            VERIFY = 0x20,
            SELECT_FILE = 0xA4,
            READ_BINARY = 0xB0
        }
    }
}
