/*
 * Holds the owner's citizenship as two UTF-8 strings (code page 65001), written to XML and to BER
 * as OwnerInformation's nested Citizenship element.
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
	public class OwnerCitizenship
	{
		/// <summary>
		/// Presets both values, so a new instance keeps them, and so does one read from XML that
		/// lacks these elements.
		/// </summary>
		public OwnerCitizenship()
		{
			CoutryCode="РОФ";
			CoutryCyrillicName="Российская Федерация";
		}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.Citizenship_CountryCode,Type=BERTagType.Application,FieldIndex=0,CodePage=65001)]
		public string CoutryCode{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.Citizenship_CountryCyrillicName,Type=BERTagType.Application,FieldIndex=1,CodePage=65001)]
		public string CoutryCyrillicName{get;set;}
	}
}
