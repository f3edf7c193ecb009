/*
 * Maps the policy record to BER under the SMO_Policy root and to XML. It reuses the OwnerInfo tags
 * for policy number, SNILS and blank serial number, all ASCII.
 */
using System;
using System.Xml.Serialization;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	[BERDataRoot((int)CardDataTags.SMO_Policy_ROOT,Type=BERTagType.Application)]
	[XmlRoot]
	public class SMOPolicyInformation
	{
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_PolicyNumber,Type=BERTagType.Application,FieldIndex=0,CodePage=20127)]
		public string PolicyNumber{get;set;}
		/// <summary>
		/// FieldIndex numbers these fields, not declaration order: BlankSerialNumber is 1 and SNILS
		/// is 2.
		/// </summary>
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_SNILS,Type=BERTagType.Application,FieldIndex=2,IsRequired=false,CodePage=20127)]
		public string SNILS{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_BlankSerialNumber,Type=BERTagType.Application,FieldIndex=1,IsRequired=false,CodePage=20127)]
		public string BlankSerialNumber{get;set;}
	}
}
