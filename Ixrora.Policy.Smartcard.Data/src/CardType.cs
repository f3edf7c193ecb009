namespace Ixrora.Policy.Smartcard.Data
{
	/// <summary>
	/// Values of CardID.CardType: a card that has not been personalised carries type 0.
	/// </summary>
	public static class CardType
	{
		public const byte EMPTY_CARD = 0x00;
	}
}
