/*
 * Maps the insurer's data to BER under the SMO root and to XML: two ASCII identifiers, a start
 * date, an optional end date and an optional signature block.
 */
using System;
using System.Xml.Serialization;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	[XmlRoot]
	[BERDataRoot((int)CardDataTags.SMO_ROOT,Type=BERTagType.Application)]
	public class SMOInformation
	{
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.SMO_OGRN,Type=BERTagType.Application,FieldIndex=0,CodePage=20127)]
		public string OGRN{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.SMO_OKATO,Type=BERTagType.Application,FieldIndex=1,CodePage=20127)]
		public string OKATO{get;set;}
		/// <summary>
		/// The start date is a plain DateTime with no IsRequired=false, unlike the nullable,
		/// optional expire date.
		/// </summary>
		[XmlElement]
		[BERDataFieldBCDDate((int)CardDataTags.SMO_InsuranceStartDate,Type=BERTagType.Application,FieldIndex=2)]
		public DateTime InsuranceStartDate{get;set;}
		[XmlElement]
		[BERDataFieldBCDDate((int)CardDataTags.SMO_InsuranceExpireDate,Type=BERTagType.Application,FieldIndex=3,IsRequired=false)]
		public DateTime? InsuranceExpireDate{get;set;}
		/// <summary>
		/// The signature block is left out of XML but is nested in BER as the constructed SMO_EDS
		/// element.
		/// </summary>
		[XmlIgnore]
		[BERDataFieldConstructed((int)CardDataTags.SMO_EDS,Type=BERTagType.Application,FieldIndex=4,IsRequired=false)]
		public SMOInformationEDS EDS{get;set;}
	}
}
