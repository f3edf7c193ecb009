/*
 * Assigns the numbers of the BER application tags that the card data classes in this namespace
 * cast to int in their BERData attributes. The ..._ROOT entries tag constructed elements, and the
 * other entries tag the fields inside them.
 */
namespace Ixrora.Policy.Smartcard.Data
{
	public enum CardDataTags
	{
		/// <summary>
		/// Several numbers repeat, such as 0x01 and 0x02, so a raw tag value maps back to more than
		/// one name in this enum.
		/// </summary>
		SMO_Policy_ROOT=0x2,
		SMO_EDS=0x60,
		SMO_ROOT=0x04,
		ICCID_ROOT=0x00,
		ICCID_ISSUER_CODE=0x01,
		ICCID_ISSUER_DATA=0x02,
		CardID_ROOT=0x01,
		CardID_UniqNumber=0x11,
		CardID_CardType=0x12,
		CardID_CardVersion=0x13,
		CardID_InstitutionID=0x14,
		CardID_AdditionalInfo=0x15,
		SM_DATA=0x08,
		OwnerInfo_ROOT=0x02,
		OwnerInfo_PolicyNumber=0x26,
		OwnerInfo_Identity_1=0x21,
		OwnerInfo_Identity_2=0x22,
		OwnerInfo_Identity_3=0x23,
		OwnerInfo_Sex=0x25,
		OwnerInfo_BirthDate=0x24,
		Citizenship_ROOT=0x30,
		Citizenship_CountryCode=0x31,
		Citizenship_CountryCyrillicName=0x32,
		OwnerInfo_SNILS=0x27,
		OwnerInfo_ExpireDate=0x28,
		OwnerInfo_BirthPlace=0x29,
		OwnerInfo_RegistrationDate=0x2A,
		OwnerInfo_BlankSerialNumber=0x2B,
		OwnerPhoto_ROOT=0x40,
		OwnerPhoto_Type=0x41,
		OwnerPhoto_Image=0x42,
		SMO_OGRN=0x51,
		SMO_OKATO=0x52,
		SMO_InsuranceStartDate=0x53,
		SMO_InsuranceExpireDate=0x54,
		SMO_EDS_Value=0x61,
		SMO_EDS_Certificate=0x62,
		SMO_EDS_Certificate_GZip=0x63,
	}
}
