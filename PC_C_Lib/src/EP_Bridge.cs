/*
 * Exposes static operations that list PC/SC smart-card readers, read the policy card in a named
 * reader, and write new insurer (SMO) data to it. Each returns an EP_Bridge_Result carrying
 * resultCode, errorCode and errorMessage instead of throwing. All of them share one
 * PCSCReadersManager held in PCSCManagerHolder, which sets up a user-scope context again when
 * reading its reader count fails or the count is zero. Every card operation first calls
 * getReadersList, which connects to each reader to fill the reader list. It then checks that the
 * requested reader name is present, opens a policy session, and releases the manager context when
 * done. changeSMO also needs a second reader holding the security module, a mutual authentication
 * and a PIN check before the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Ixrora.Policy.Smartcard;
using PCSC_Lib;
using Ixrora.Policy.Smartcard.Data;
using SmartCard.PCSC;
using SmartCard.PCSC.Native;
using System.Security.Cryptography.X509Certificates;
using Ixrora.Policy.Smartcard.Pinpad;
using Ixrora.Shared.Security.Crypto;
using Ixrora.Shared.BER.Converter;
using Ixrora.Policy.Smartcard.Shared;
using Ixrora.Shared.Utils.Extensions;

namespace PC_C_Lib
{
	/// <summary>
	/// Serialized result returned to callers. Beyond the reader list and status fields it inherits,
	/// it carries the owner data, insurer data and card identity that only readCardInf fills in.
	/// </summary>
	[DataContract]
	public class EP_Bridge_Result : PCSC_Result
	{
		[DataMember]
		public Polis_Result polisResult;
		[DataMember]
		public Person_Result personResult;			
		[DataMember]
		public string serialNumber
		{
			get;
			set;
		}
		/// <summary>
		/// Set to 2 whenever readCardInf gets a card ID, whatever that ID's own card type is;
		/// otherwise it stays 0.
		/// </summary>
		[DataMember]
		public int cardType
		{ get; set; }
		[DataMember]
		public int cardVersion
		{ get; set; }
	}
	
	public static class EP_Bridge
	{		
		/// <summary>
		/// Holds the single manager shared by every public method, so a context released by one
		/// operation is set up again by the next getInstance call.
		/// </summary>
		private static class PCSCManagerHolder
		{
			/// <summary>
			/// Created when the holder type is first used; getInstance and updateContext establish
			/// its context.
			/// </summary>
			private static SmartCard.PCSC.Native.PCSCReadersManager manager = new SmartCard.PCSC.Native.PCSCReadersManager();

			public static SmartCard.PCSC.Native.PCSCReadersManager getInstance()
			{
				// If reading ReadersCount throws, the catch establishes a fresh context. A count
				// of zero also triggers a release and a new context before the manager is
				// returned.
				try
				{
					if (manager.ReadersCount == 0)
					{
						try
						{
							// Release errors are ignored so that a context already gone does not
							// stop the new one being established.
							manager.ReleaseContext();
						}
						catch { };
						manager.EstablishContext(SmartCard.PCSC.READERSCONTEXTSCOPE.SCOPE_USER);
					}
				}
				catch
				{
					manager.EstablishContext(SmartCard.PCSC.READERSCONTEXTSCOPE.SCOPE_USER);
				}
				return manager;
			}

			/// <summary>
			/// Unconditionally replaces the context, even when readers are present; refreshReaders
			/// calls it before listing.
			/// </summary>
			public static void updateContext()
			{
				try
				{
					manager.ReleaseContext();
				}
				catch { };
				manager.EstablishContext(SmartCard.PCSC.READERSCONTEXTSCOPE.SCOPE_USER);
			}
		}

		/// <summary>
		/// Replaces result.readers with one entry per enumerated reader, connecting to each to
		/// decide whether to report its ATR. Errors for one reader are caught inside the loop and
		/// leave that reader listed with an empty ATR. Only a failure in obtaining or enumerating
		/// the manager reaches the outer catch and sets resultCode and errorCode to 1.
		/// </summary>
		public static EP_Bridge_Result getReadersList(EP_Bridge_Result result)
		{
			try
			{
				result.readers = new List<PCSCReader>();
				PCSCManagerHolder.getInstance().OfType<ISCard>().ToList().ForEach(reader =>                {
				PolicySmartcardBase policy = null;
				try
				{
					policy = new PolicySmartcardBase(reader);
					policy.Connect();
					CardID id = policy.GetCardID();
					// The ATR is reported only when the card answers with a type other than
					// EMPTY_CARD. An empty card, or an exception from Connect or GetCardID, gives
					// an empty ATR.
					if (id.CardType != CardType.EMPTY_CARD)
						result.readers.Add(new PCSCReader() { ReaderName = reader.ReaderName, ATR = reader.Atr});
					else
						result.readers.Add(new PCSCReader() { ReaderName = reader.ReaderName, ATR = String.Empty });
				}
				catch
				{
					
						result.readers.Add(new PCSCReader() { ReaderName = reader.ReaderName, ATR = String.Empty });
				}
				finally
				{
					// policy is null only when the constructor threw, so Disconnect runs for every
					// reader that got a session object.
					if (policy != null)
						policy.Disconnect();
				}
				return;
			});
					
			}
			catch (System.Exception ex)
			{
				result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка: " + ex.Message;
				return result;
			}
			return result;
		}

		public static EP_Bridge_Result getReadersList()
		{
			EP_Bridge_Result ep_er = new EP_Bridge_Result() { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция" , polisResult = null, personResult = null, readers = new List<PCSCReader>() };						
			ep_er = getReadersList(ep_er);
            // A listing failure recorded by the overload above is returned as it is.
            if ((ep_er.errorCode == 1) && (ep_er.resultCode == 1)) return ep_er;
            // Example: the initializer gives 0/1, the overload leaves that pair unchanged when
            // listing succeeds, and these lines turn it into 2/0. A thrown listing error gives
            // 1/1, which is returned above.
            ep_er.resultCode = 2;
            ep_er.errorCode = 0;
            ep_er.errorMessage = "";			
			return ep_er;

		}

		/// <summary>
		/// Same as getReadersList, but drops and re-creates the manager context first. An exception
		/// from that step is caught and reported as 1/1, like a listing failure.
		/// </summary>
		public static EP_Bridge_Result refreshReaders()
		{
            EP_Bridge_Result ep_er = new EP_Bridge_Result() { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция", polisResult = null, personResult = null, readers = new List<PCSCReader>() };
			try
			{
				PCSCManagerHolder.updateContext();
				ep_er = getReadersList(ep_er);
                if ((ep_er.errorCode == 1) && (ep_er.resultCode == 1)) return ep_er;
                ep_er.resultCode = 2;
                ep_er.errorCode = 0;
                ep_er.errorMessage = "";				
			}			
			catch (System.Exception ex)
			{
                ep_er.resultCode = 1;
                ep_er.errorCode = 1;
                ep_er.errorMessage = "Ошибка: " + ex.Message;
                return ep_er;
			}
            return ep_er;
		}

		/// <summary>
		/// Reports whether the card in readerName can be connected to and asked for its ID; the ID
		/// itself is discarded. Outcomes are 2/0 on success, 0/1 when the name is not among the
		/// enumerated readers, and 1/1 on any exception, including a failed Connect or GetCardID.
		/// </summary>
		public static EP_Bridge_Result readCardStatus(string readerName)
		{
            EP_Bridge_Result ep_er = new EP_Bridge_Result() { resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция", polisResult = null, personResult = null, readers = new List<PCSCReader>() };
			try
			{
                ep_er = getReadersList(ep_er);
                if ((ep_er.errorCode == 1)&&(ep_er.resultCode==1)) return ep_er;
				// The name match is exact string equality against the enumerated reader names, so
				// the caller must pass the name as getReadersList reports it.
				if (PCSCManagerHolder.getInstance().OfType<ISCard>().Select(s => s.ReaderName).ToList().Contains(readerName))
				{
					ISCard card = PCSCManagerHolder.getInstance()[readerName];
					PolicySmartcardBase policy = new PolicySmartcardBase(card);
					policy.Connect();
					try
					{
						policy.GetCardID();
					}
					finally
					{
						policy.Disconnect();
					}
					// The context is released after each card operation; the next getInstance call
					// establishes a new one through its count check or its catch.
					PCSCManagerHolder.getInstance().ReleaseContext();
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 0;
                    ep_er.errorMessage = "";		
				}
				else
				{
                    ep_er.resultCode = 0;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Устройство чтения смарт-карт с именем [" + readerName + "] не найдено в системе.";
				}				
			}			
			catch (System.Exception ex)
			{
                ep_er.resultCode = 1;
                ep_er.errorCode = 1;
                ep_er.errorMessage = "Ошибка: " + ex.Message;
                return ep_er;
			}
			finally
			{
				// Runs on every exit, including the early returns inside the try.
				GC.Collect();
			}
            return ep_er;
		}
        private static bool needReadSmo(string fieldFlags)
        {
            if (fieldFlags.Length == 0)
                return true;
            if (!((fieldFlags[15] == '0') && (fieldFlags[14] == '0') && (fieldFlags[12] == '0')))
                return true;
            return false;
        }
        private static bool needReadOwnerInfo(string fieldFlags)
        {            
            if (fieldFlags.Length == 0)
                return true;
            if (!((fieldFlags[0] == '0') && (fieldFlags[1] == '0') && (fieldFlags[2] == '0') && (fieldFlags[9] == '0') && (fieldFlags[3] == '0') && (fieldFlags[4] == '0') && (fieldFlags[11] == '0') && (fieldFlags[16] == '0') && (fieldFlags[17] == '0') && (fieldFlags[10] == '0')))
                return true;
            return false;
        }
        /// <summary>
        /// Reads insurer, owner, card ID and ICCID in one session and maps them into the result.
        /// Outcomes are 0/0 when any of the four is non-null, 3/1 when all are null, 2/1 when the
        /// reader name is unknown, and 1/1 on an exception.
        /// </summary>
        public static EP_Bridge_Result readCardInf(string readerName)
		{
            EP_Bridge_Result ep_er = new EP_Bridge_Result() {resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция", serialNumber = "", cardType = 0, cardVersion = 0, polisResult = null, personResult = null, readers = new List<PCSCReader>() };
			try
			{
                ep_er = getReadersList(ep_er);
                if ((ep_er.errorCode == 1) && (ep_er.resultCode == 1)) return ep_er;
				if (PCSCManagerHolder.getInstance().OfType<ISCard>().Select(s => s.ReaderName).ToList().Contains(readerName))
				{
					ISCard card = PCSCManagerHolder.getInstance()[readerName];                    
					PolicySmartcardBase policy = new PolicySmartcardBase(card);
					policy.Connect();
					SMOInformation smo = null;                    
					OwnerInformation own = null;
					CardID id = null;
					ICCID icc = null;
					// If any getter throws, the later ones are not called, the finally
					// disconnects, and the outer catch reports 1/1. The all-null test below
					// therefore only sees getters that returned null.
					try
					{
						smo = policy.GetCurrentSMOInformation();
						own = policy.GetOwnerInformation();
						id = policy.GetCardID();
						// icc is used only in the all-null test; none of its data goes into the
						// result.
						icc = policy.GetICCD();
					}
					finally
					{
						policy.Disconnect();
					}
					PCSCManagerHolder.getInstance().ReleaseContext();
					if (id == null && icc == null && own == null && smo==null)
					{
                        ep_er.resultCode = 3;
                        ep_er.errorCode = 1;
                        ep_er.errorMessage = "Данные отсутствуют на карте";	
					}
					else
					{
                        ep_er.resultCode = 0;
                        ep_er.errorCode = 0;
                        ep_er.errorMessage = "";	
						if (id != null)
						{							
							// The serial number bytes become a hex string through ToHexString.
							ep_er.serialNumber = id.SerialNumber.ToHexString();
							ep_er.cardType = 2;								
							ep_er.cardVersion = id.CardVersion;
						}
						if (own != null)
						{
							ep_er.personResult = new Person_Result();
							ep_er.personResult.surname = own.Identity_1;
							ep_er.personResult.firname = own.Identity_2;
							ep_er.personResult.secname = own.Identity_3;
							// Sex code 1 maps to М, 2 to Ж, and any other value or a missing one
							// to an empty string; for example, Sex = 2 gives Ж.
							ep_er.personResult.gender = own.Sex.HasValue ? (own.Sex.Value == 1 ? "М" : (own.Sex.Value == 2 ? "Ж" : "")) : "";
							ep_er.personResult.birthDay = own.BirthDate;
							ep_er.personResult.birthPlace = own.BirthPlace;
							ep_er.personResult.PoliceNum = own.PolicyNumber;
							ep_er.personResult.cardBegDate = own.IssueDate;
							ep_er.personResult.cardEndDate = own.ExpireDate;
							ep_er.personResult.SNILS = own.SNILS;
						}
						if (smo != null)
						{
							ep_er.polisResult = new Polis_Result();
							ep_er.polisResult.smoOGRN = smo.OGRN;
							ep_er.polisResult.smoOKATO = smo.OKATO;
							ep_er.polisResult.smoInsuranceStartDate = smo.InsuranceStartDate;
							ep_er.polisResult.smoInsuranceExpireDate = smo.InsuranceExpireDate;
						}
					}
				}
				else
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Устройство чтения смарт-карт с именем [" + readerName + "] не найдено в системе.";
				}
                
                return ep_er;
			}
			catch (System.Exception ex)
			{
                ep_er.resultCode = 1;
                ep_er.errorCode = 1;
                ep_er.errorMessage = "Ошибка: " + ex.Message;
                return ep_er;
			}
			finally
			{
				GC.Collect();
			}            
		}

		

		/// <summary>
		/// Writes new insurer data (OGRN, OKATO and insurance period) to the policy card in
		/// readerNameSMO, using the security module in readerNameSec for mutual authentication.
		/// Returns 2/1 for a missing reader or empty required argument, 1/1 for an error during the
		/// card session, and 0/0 after CreateNewSMO.
		/// </summary>
		public static EP_Bridge_Result changeSMO(string readerNameSMO, string readerNameSec, string securePin, string smoPin,
																 string smoOGRN, string smoOKATO, DateTime dateStart, DateTime dateEnd)
		{
            EP_Bridge_Result ep_er = new EP_Bridge_Result() {resultCode = 0, errorCode = 1, errorMessage = "Незавершенная операция", serialNumber = "", cardType = 0, cardVersion = 0, polisResult = null, personResult = null, readers = new List<PCSCReader>() };
			try
			{
                ep_er = getReadersList(ep_er);
                if ((ep_er.errorCode == 1) && (ep_er.resultCode == 1)) return ep_er;
				// Inputs are checked in this order, and the first failing one decides the message:
				// SMO reader, security reader, card PIN, module PIN, OGRN, OKATO. The insurance
				// dates are not checked.
				if (!PCSCManagerHolder.getInstance().OfType<ISCard>().Select(s=>s.ReaderName).ToList().Contains(readerNameSMO))
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Устройство чтения смарт-карт с именем [" + readerNameSMO + "] не найдено в системе.";
                    return ep_er;
				}
				if (!PCSCManagerHolder.getInstance().OfType<ISCard>().Select(s => s.ReaderName).ToList().Contains(readerNameSec))
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Устройство чтения смарт-карт с именем [" + readerNameSec + "] не найдено в системе.";
					return ep_er;
				}
				if (smoPin == "")
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Не указан пин-код карты электронного полиса.";
					return ep_er;
				}
				if (securePin == "")
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Не указан пин-код модуля безопасности.";
					return ep_er;
				}
				if (smoOGRN == "")
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Не указан ОГРН страховой медицинской организации.";					
                    return ep_er;
				}
				if (smoOKATO == "")
				{
                    ep_er.resultCode = 2;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Не указан ОКАТО страховой медицинской организации.";
					return ep_er;
				}

				PolicySmartcard policySMO = null;
				try
				{
					ISCard cardSMO = PCSCManagerHolder.getInstance()[readerNameSMO];
					ISCard cardSecure = PCSCManagerHolder.getInstance()[readerNameSec];
                    
					policySMO = new PolicySmartcard(cardSMO, cardSecure);
					policySMO.Connect();                
					// Mutual authentication with the security module (securePin) has to come before
					// verification of the policy card's PIN (smoPin) and the write.
					policySMO.Authentificate_Mutual(securePin, true);
					                    
					// The PIN is passed as a value with the pinpad disabled, so the digit handler
					// is an empty delegate and no cancel handler is set.
					VerifyPINArguments verifyArgs = new VerifyPINArguments()
					{
						UsePinpad = false,
						PinValue = smoPin,
						CancelHandler = null,
						EnteredDigitHandler = delegate(PinpadKey key) { }
					};
					policySMO.VerifyPIN(ref verifyArgs);					

					SMOInformation smo = new SMOInformation()
					{
						OGRN = smoOGRN,
						OKATO = smoOKATO,
						InsuranceStartDate = dateStart,
						InsuranceExpireDate = dateEnd,
						EDS = null,
					};
					// The user picks a signing certificate from the current user's personal store
					// in a dialog. Choosing none leaves EDS null, and the record is written
					// without a signature.
					X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.ReadOnly);
					X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(store.Certificates, "Сертификата", "Выберите сертификат для формирования ЭЦП СМО",X509SelectionFlag.SingleSelection);
					if(col.Count > 0)
					{										
						// The signature is made over the BER encoding of smo taken while EDS is
						// still null. The signer's certificate is stored beside it in DER form.
						SignatureEncoder encoder = new SignatureEncoder(col[0]);
						smo.EDS = new SMOInformationEDS()
						{
							Signature = encoder.CreateSignHash(BERConverter.EncodeBER(smo)),
							Certificate = col[0].Export(X509ContentType.Cert),
						};
					}
					policySMO.CreateNewSMO(smo);
					policySMO.Disconnect();					
					PCSCManagerHolder.getInstance().ReleaseContext();
                    ep_er.resultCode = 0;
                    ep_er.errorCode = 0;
                    ep_er.errorMessage = "";
				}
				catch (System.Exception ex)
				{
                    ep_er.resultCode = 1;
                    ep_er.errorCode = 1;
                    ep_er.errorMessage = "Ошибка: " + ex.Message;
                    return ep_er;
				}
				finally
				{
					// Cards left connected by a failed authentication, PIN or write are disconnected
					// here; after the disconnect above this does nothing.
					if (policySMO != null)
						policySMO.Disconnect();
				}
			}
			finally
			{
				// The outer try has no catch; its finally runs GC.Collect after every return,
				// including the validation returns above.
				GC.Collect();
			}            
            return ep_er;
        }
    }
}
