/*
 * Maps the security-module record to BER under the SM_DATA root and to XML, with the same two
 * ASCII OGRN and OKATO fields and tags as SMOInformation.
 */
using System;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
using System.Xml.Serialization;
namespace Ixrora.Policy.Smartcard.Data
{
	[BERDataRoot((int)CardDataTags.SM_DATA,Type=BERTagType.Application)]
	[XmlRoot]
	public class SecurityModuleData
	{
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.SMO_OGRN,Type=BERTagType.Application,FieldIndex=0,CodePage=20127)]
		public string OGRN{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.SMO_OKATO,Type=BERTagType.Application,FieldIndex=1,CodePage=20127)]
		public string OKATO{get;set;}
	}
}
