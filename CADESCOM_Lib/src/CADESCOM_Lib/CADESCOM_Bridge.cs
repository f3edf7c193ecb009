/*
 * Lists the current user's GOST certificates that have a readable key container, and produces
 * CAdES signatures with them through the CAdESCOM COM objects, wrapping each outcome in a
 * Rutoken_Result. Both public methods open the current user's "My" store read-only. Both keep only
 * certificates whose private key provider type matches one of the two GOST constants.
 * getCertificates fills its list through GatherCertificates, while getSignature finds a
 * certificate by thumbprint, signs with it and gets a timestamp from SERVICE_URL. Results use
 * resultCode 0 for unfinished, 1 for failure and 2 for success, with errorCode 0 only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rutoken_Lib;

namespace CADESCOM_Lib
{
    public class CADESCOM_Bridge
    {
        /// <summary>
        /// Neither value is declared in CAPICOM_PROV_TYPE; the cast compiles because a C# enum can
        /// hold any value of its underlying type, and both store filters compare ProviderType
        /// against these two.
        /// </summary>
        private const CAPICOM.CAPICOM_PROV_TYPE PROV_GOST_2001_DH = (CAPICOM.CAPICOM_PROV_TYPE)75;
        private const CAPICOM.CAPICOM_PROV_TYPE PROV_GOST_2012_256 = (CAPICOM.CAPICOM_PROV_TYPE)80;

        /// <summary>
        /// Appends one Rutoken_Certificate for each certificate in the current user's "My" store
        /// that qualifies: it needs a non-null private key, a GOST provider type and a non-empty
        /// container name. Exceptions other than the cancellation case propagate to the caller.
        /// </summary>
        private static void GatherCertificates (StoreLocation location, List<Rutoken_Certificate> list) {
            CAdESCOM.CPStore objStore = new CAdESCOM.CPStore();
            objStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "My", CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);

            foreach (CAdESCOM.CPCertificate cer in objStore.Certificates)
            {
                if (cer.PrivateKey != null)
                {
                    string uniqueName = "";

                    // Reading the container name can throw; when the message contains the
                    // cancellation phrase the exception is swallowed, uniqueName stays empty and
                    // the certificate is skipped below.
                    try {
                        uniqueName = cer.PrivateKey.UniqueContainerName;
                    }
                    catch (Exception exc)
                    {
                        if (exc.Message.ToLower().Contains("отменено пользователем"))
                        {
                        }
                        else
                        {
                            throw exc;
                        }
                    }

                    CAPICOM.CAPICOM_PROV_TYPE type = cer.PrivateKey.ProviderType;
                    if ((type == PROV_GOST_2001_DH) || (type == PROV_GOST_2012_256))
                    {
                        if (uniqueName != "")
                        {
                            string Subject = cer.SubjectName;
                        
                            // Label takes the first comma-separated fragment containing "CN=" with
                            // that text removed: "CN=Test User, O=Org" gives "Test User", but
                            // "O=Org, CN=Test" gives " Test" with a leading space, and a subject
                            // without CN gives null.
                            string[] strs = Subject.Split(',');
                            string Label = ((from i in strs where i.Contains("CN=") select i.Replace("CN=", "")).FirstOrDefault());

                            if (!list.Exists(o => o.key_id == cer.IssuerName))
                            {
                                 // key_id holds the container name and hash holds the thumbprint,
                                 // which getSignature later matches against its hash argument.
                                 list.Add(new Rutoken_Certificate()
                                {
                                    key_id = uniqueName,
                                    label = Label,
                                    date_beg = cer.ValidFromDate,
                                    date_end = cer.ValidToDate,
                                    hash = cer.Thumbprint,
                                    cert_base64 = ""
                                }
                                );
                            }
                        }
                    }        
                }
            }
        }

        /// <summary>
        /// Returns the gathered list with resultCode 2, or resultCode 1 and the exception message
        /// if opening the store or reading a certificate fails; on failure certificates stays the
        /// empty list set at construction.
        /// </summary>
        public static Rutoken_Result getCertificates()
        {
            Rutoken_Result result = new Rutoken_Result() {
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция чтения сертификатов",
                tokens = new List<Rutoken_Token>(),
                certificates = new List<Rutoken_Certificate>()
            };

            List<Rutoken_Certificate> list = new List<Rutoken_Certificate>();

            string user = "";
            try
            {
                GatherCertificates(StoreLocation.CurrentUser, list);

                result.certificates = list;
                result.resultCode = 2;
                result.errorCode = 0;
                result.errorMessage = "";
            }
            catch (Exception exc)
            {
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка чтения сертификатов (user=" + user + "): " + exc.Message;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Copied into each signer's TSAAddress, so changing this static field affects every later
        /// getSignature call.
        /// </summary>
        public static string SERVICE_URL = "http://tsa.example/tsp_root/tsp.srf";

        /// <summary>
        /// Signs dataBase64 with the certificate whose thumbprint equals hash, passing PIN to the
        /// signer for the key container. If no certificate matches, the loop ends without signing
        /// and the result keeps resultCode 0, errorCode 1 and its unfinished-operation message; if
        /// several match, the last one's signature is kept.
        /// </summary>
        public static Rutoken_Result getSignature(string PIN, string hash, string dataBase64, bool useRHash = true)
        {
            Rutoken_Result result = new Rutoken_Result()
            {
                signature = "",
                resultCode = 0,
                errorCode = 1,
                errorMessage = "Незавершенная операция подписания",
                tokens = new List<Rutoken_Token>(),
                certificates = new List<Rutoken_Certificate>()
            };

            // Any validation or signing exception lands in the catch, which sets resultCode 1 and
            // prefixes the message.
            try {
                // Проверяем, base64 ли переданная строка
                if (!String.IsNullOrEmpty(dataBase64))
                {
                    Convert.FromBase64String(dataBase64); // Если не base64 - вылетает исключение
                }
                else
                {
                    throw new ArgumentNullException("Пустая строка для подписания");
                }

                if (String.IsNullOrEmpty(PIN))
                {
                    throw new ArgumentNullException("Не указан ПИН");
                }

                CAdESCOM.CPStore objStore = new CAdESCOM.CPStore();
                objStore.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "My", CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);

                foreach (CAdESCOM.CPCertificate cert in objStore.Certificates)
                {
                    if ((cert.PrivateKey != null) && (hash == cert.Thumbprint))
                    {
                        CAPICOM.CAPICOM_PROV_TYPE type = cert.PrivateKey.ProviderType;
                        if ((type == PROV_GOST_2001_DH) || (type == PROV_GOST_2012_256))
                        {
                            CAdESCOM.CPSigner signer = new CAdESCOM.CPSigner();
                            signer.Certificate = cert;
                            ((CAdESCOM.ICPSigner6)signer).Options = CAPICOM.CAPICOM_CERTIFICATE_INCLUDE_OPTION.CAPICOM_CERTIFICATE_INCLUDE_END_ENTITY_ONLY;

                            signer.KeyPin = PIN;
                            // The timestamp server is needed because the X Long Type 1 format
                            // requested below embeds a timestamp obtained from it.
                            signer.TSAAddress = SERVICE_URL;

                            CAdESCOM.CadesSignedData cadesSignedData = new CAdESCOM.CadesSignedData();


                            // Указываем кодировку контента
                            cadesSignedData.ContentEncoding = CAdESCOM.CADESCOM_CONTENT_ENCODING_TYPE.CADESCOM_BASE64_TO_BINARY;


                            // Устанавливаем содержимое для подписывания
                            cadesSignedData.Content = dataBase64;

                            // SignCades is reached through the ICPSignedData5 interface; because
                            // CADESCOM_BASE64_TO_BINARY is set above, the decoded bytes are
                            // signed, not the Base64 text.
                            CAdESCOM.ICPSignedData5 signedDataObj = (CAdESCOM.ICPSignedData5)cadesSignedData;

                            // bDetached false makes the signature attached, carrying the content
                            // inside it, and the encoding argument returns the whole message as
                            // one Base64 string.
                            string data = signedDataObj.SignCades(signer, CAdESCOM.CADESCOM_CADES_TYPE.CADESCOM_CADES_X_LONG_TYPE_1, false, CAdESCOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

                            result.signature = data;
                            result.resultCode = 2;
                            result.errorCode = 0;
                            result.errorMessage = "";

                        }
                    }
                }
            }
            catch (Exception exc)
            {
                result.resultCode = 1;
                result.errorCode = 1;
                result.errorMessage = "Ошибка подписания rutoken: " + exc.Message;
                return result;
            }


            return result;
        }
    }
}
