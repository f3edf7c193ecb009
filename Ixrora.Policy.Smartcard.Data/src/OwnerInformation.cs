/*
 * Maps the card owner's record to BER under the OwnerInfo root, and to XML through the same
 * properties. FieldIndex orders the fields 0 to 11. PolicyNumber and SNILS are ASCII (code page
 * 20127), and names and birthplace are UTF-8. Dates go through the BCD date converter, and
 * Citizenship and Photo nest their own classes as constructed elements.
 */
using System;
using System.Xml.Serialization;
using Ixrora.Shared.Utils;
using Ixrora.Shared.BER;
using Ixrora.Shared.BER.Converter;
using Ixrora.Shared.BER.Converter.Convertors;
namespace Ixrora.Policy.Smartcard.Data
{
	[BERDataRoot((int)CardDataTags.OwnerInfo_ROOT,Type=BERTagType.Application)]
	[XmlRoot]
	public class OwnerInformation
	{
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_PolicyNumber,Type=BERTagType.Application,FieldIndex=0,CodePage=20127)]
		public string PolicyNumber{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_Identity_1,Type=BERTagType.Application,FieldIndex=1,CodePage=65001)]
		public string Identity_1{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_Identity_2,Type=BERTagType.Application,FieldIndex=2,CodePage=65001)]
		public string Identity_2{get;set;}
		/// <summary>
		/// Only Identity_3 and the fields from Citizenship onward are marked IsRequired=false;
		/// PolicyNumber, Identity_1, Identity_2, Sex and BirthDate carry no such flag.
		/// </summary>
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_Identity_3,Type=BERTagType.Application,FieldIndex=3,IsRequired=false,CodePage=65001)]
		public string Identity_3{get;set;}
		[XmlElement]
		[BERDataFieldNumber((int)CardDataTags.OwnerInfo_Sex,Type=BERTagType.Application,FieldIndex=4)]
		public byte? Sex{get;set;}
		[XmlElement]
		[BERDataFieldBCDDate((int)CardDataTags.OwnerInfo_BirthDate,Type=BERTagType.Application,FieldIndex=5)]
		public DateTime? BirthDate{get;set;}
		[XmlElement]
		[BERDataFieldConstructed((int)CardDataTags.Citizenship_ROOT,Type=BERTagType.Application,FieldIndex=6,IsRequired=false)]
		public OwnerCitizenship Citizenship{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_SNILS,Type=BERTagType.Application,FieldIndex=7,IsRequired=false,CodePage=20127)]
		public string SNILS{get;set;}
		[XmlElement]
		[BERDataFieldBCDDate((int)CardDataTags.OwnerInfo_ExpireDate,Type=BERTagType.Application,FieldIndex=8,IsRequired=false)]
		public DateTime? ExpireDate{get;set;}
		[XmlElement]
		[BERDataFieldString((int)CardDataTags.OwnerInfo_BirthPlace,Type=BERTagType.Application,FieldIndex=9,IsRequired=false,CodePage=65001)]
		public string BirthPlace{get;set;}
		/// <summary>
		/// The property is named IssueDate but is stored under the OwnerInfo_RegistrationDate tag,
		/// 0x2A, while its XML element takes the property name.
		/// </summary>
		[XmlElement]
		[BERDataFieldBCDDate((int)CardDataTags.OwnerInfo_RegistrationDate,Type=BERTagType.Application,FieldIndex=10,IsRequired=false)]
		public DateTime? IssueDate{get;set;}
		[XmlElement]
		[BERDataFieldConstructed((int)CardDataTags.OwnerPhoto_ROOT,Type=BERTagType.Application,FieldIndex=11,IsRequired=false)]
		public OwnerPhoto Photo{get;set;}
	}
}
