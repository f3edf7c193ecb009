/*
 * Describes the card identification record to the BER converter: one application-tagged
 * constructed root holding five application-tagged fields, ordered by FieldIndex 0 to 4.
 */
using System;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	[BERDataRoot((int)CardDataTags.CardID_ROOT,Type=BERTagType.Application)]
	public class CardID
	{
		[BERDataFieldBinary((int)CardDataTags.CardID_UniqNumber,Type=BERTagType.Application,FieldIndex=0)]
		public byte[] SerialNumber{get;set;}
		/// <summary>
		/// CardType and CardVersion go through the number converter as a byte and an Int16, while
		/// the other three fields stay raw byte arrays.
		/// </summary>
		[BERDataFieldNumber((int)CardDataTags.CardID_CardType,Type=BERTagType.Application,FieldIndex=1)]
		public byte CardType{get;set;}
		[BERDataFieldNumber((int)CardDataTags.CardID_CardVersion,Type=BERTagType.Application,FieldIndex=2)]
		public Int16 CardVersion{get;set;}
		[BERDataFieldBinary((int)CardDataTags.CardID_InstitutionID,Type=BERTagType.Application,FieldIndex=3)]
		public byte[] InstitutionID{get;set;}
		[BERDataFieldBinary((int)CardDataTags.CardID_AdditionalInfo,Type=BERTagType.Application,FieldIndex=4)]
		public byte[] AdditionalInfo{get;set;}
	}
}
