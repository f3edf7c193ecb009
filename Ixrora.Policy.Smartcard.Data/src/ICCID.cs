/*
 * Maps the ICCID record to an application-tagged BER root with two fields: a one-byte issuer code
 * read as a number, and issuer data kept as raw bytes.
 */
using System;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	[BERDataRoot((int)CardDataTags.ICCID_ROOT,Type=BERTagType.Application)]
	public class ICCID
	{
		[BERDataFieldNumber((int)CardDataTags.ICCID_ISSUER_CODE,Type=BERTagType.Application,FieldIndex=0)]
		public byte IssuerCode{get;set;}
		[BERDataFieldBinary((int)CardDataTags.ICCID_ISSUER_DATA,Type=BERTagType.Application,FieldIndex=1)]
		public byte[] IssuerData{get;set;}
	}
}
