/*
 * Exposes smart-card readers, signing tokens and display boards over HTTP. Each operation forwards
 * its route values to one static bridge call and wraps the object the bridge returns in a JSON
 * message that carries an open CORS origin header. The POST variants delegate to their GET
 * counterparts, and the matching OPTIONS variants answer browser preflights with headers only.
 * Values that may contain '=' are re-read from the raw request query instead of being taken from
 * binding. The class has no fields, so the single shared instance carries no state from one
 * request to the next.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using PCSC_Lib;
using PC_C_Lib;
using Rutoken_Lib;
using Jacarta_Lib;
using BXPanel_Lib;
using RutokenCSP_Lib;
using CADESCOM_Lib;

namespace AuthRestWCF
{
    /// <summary>
    /// The REST API: each operation calls the bridge its route names and answers the bridge's
    /// result object as JSON. One instance serves every request (WindService hosts it).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AuthRestApi : IAuthRestApi
    {
        // Ответ результатом моста в JSON, с заголовком CORS
        private static Message Json(object result)
        {
            // The serializer is built for the runtime type of result, so each bridge result type
            // is written with its own data contract. result must not be null, because GetType
            // would throw before any response is produced.
            Message msg = Message.CreateMessage(MessageVersion.None, "", result, new DataContractJsonSerializer(result.GetType()));
            // Without this property the web encoder treats the body as XML, and the object would
            // be written as XML instead of JSON.
            msg.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            // Заголовки ответа, возвращаемого как Message, берутся из его свойства HTTP
            HttpResponseMessageProperty http = new HttpResponseMessageProperty();
            http.Headers.Add("Access-Control-Allow-Origin", "*");
            // The indexer overwrites any Content-Type already set, so the charset is always stated
            // explicitly.
            http.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
            // The headers take effect only once the property is attached to the message; building
            // the property alone changes nothing.
            msg.Properties.Add(HttpResponseMessageProperty.Name, http);
            return msg;
        }

        // Ответ на предварительный запрос CORS браузера (пустое тело)
        private static void Preflight()
        {
            // This works only inside a request, because WebOperationContext.Current is null
            // outside one. The _opt operations return void, so the preflight answer is these
            // headers with an empty body.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept");
        }

        // gost2012 приходит строкой: всё, что не читается как false, означает ГОСТ 2012
        private static bool IsGost2012(string gost2012)
        {
            bool value;
            // A value that bool.TryParse rejects, such as null, "" or "0", counts as true, so only
            // a parseable false turns GOST 2012 off. For example, "False" gives false, "true"
            // gives true, and "0" gives true.
            return !bool.TryParse(gost2012, out value) || value;
        }

        // Mono's UriTemplate drops '=' from query values (base64 padding, "CN=" of a subject):
        // such values are taken from the request's own query string
        private static string Query(string name, string bound)
        {
            // UriTemplateMatch is null when the request did not go through a URI template; in that
            // case the bound value is returned unchanged.
            UriTemplateMatch match = WebOperationContext.Current.IncomingRequest.UriTemplateMatch;
            // Each '&' pair is checked and the first one that starts with "name=" wins. Because
            // the '=' is part of the prefix, "hash" does not match a "hashX=" pair. For example,
            // "?dataB64=abc%3D%3D" gives "abc==" for "dataB64".
            if (match != null)
                foreach (string pair in match.RequestUri.Query.TrimStart('?').Split('&'))
                    if (pair.StartsWith(name + "="))
                        return Uri.UnescapeDataString(pair.Substring(name.Length + 1));
            // The bound value is the fallback when the name is absent from the raw query.
            return bound;
        }

        /// <summary>
        /// Lists readers and reads one card through PCSC_Reader; the reader name comes straight
        /// from the route.
        /// </summary>
        public Message getPCSC_List() { return Json(PCSC_Reader.getReadersList()); }
        public Message getPCSC_TatCard(string reader) { return Json(PCSC_Reader.getPCSC_TatCard(reader)); }

        public Message getEP_Bridge_readCardStatus(string reader) { return Json(EP_Bridge.readCardStatus(reader)); }
        public Message getEP_Bridge_readCardInf(string reader) { return Json(EP_Bridge.readCardInf(reader)); }
        /// <summary>
        /// The dates are bound by WCF from the route; all eight values pass to changeSMO in the
        /// same order.
        /// </summary>
        public Message getEP_Bridge_changeSMO(string reader, string readerSec, string securePin, string smoPin, string smoOGRN, string smoOKATO, DateTime dateStart, DateTime dateEnd)
        {
            return Json(EP_Bridge.changeSMO(reader, readerSec, securePin, smoPin, smoOGRN, smoOKATO, dateStart, dateEnd));
        }
        public Message getEP_Bridge_getReaderList() { return Json(EP_Bridge.getReadersList()); }
        /// <summary>
        /// Unlike getReaderList, this calls refreshReaders, so the reader list is rebuilt before it
        /// is returned.
        /// </summary>
        public Message getEP_Bridge_refreshReaderList() { return Json(EP_Bridge.refreshReaders()); }

        public Message getRutoken_List() { return Json(Rutoken_Bridge.getTokensList()); }
        public Message getRutoken_Certificates(string slot, string PIN) { return Json(Rutoken_Bridge.getCertificates(slot, PIN)); }
        /// <summary>
        /// Here gost2012 is bound as a bool, so a value that does not parse fails at binding. The
        /// Jacarta2 routes bind it as a string and read it through IsGost2012.
        /// </summary>
        public Message getRutoken_Signature(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012)
        {
            // dataB64 and hash are re-read through Query because base64 padding and hashes can
            // contain '=', which binding would drop.
            return Json(Rutoken_Bridge.getSignature(slot, PIN, keyId, Query("dataB64", dataB64), Query("hash", hash), gost2012));
        }
        public Message getRutoken_SignatureCMS(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades)
        {
            return Json(Rutoken_Bridge.getSignatureCMS(slot, PIN, keyId, Query("dataB64", dataB64), Query("hash", hash), gost2012, cades));
        }
        public Message getRutoken_Create(string tokenSerNum, string PIN, string ID, string label, bool gost2012)
        {
            return Json(Rutoken_Bridge.createKeyPair(tokenSerNum, PIN, ID, label, gost2012));
        }
        /// <summary>
        /// The POST variant reuses the GET operation, so Query still reads dataB64 and hash from
        /// the URI query string, not from a body.
        /// </summary>
        public Message getRutoken_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012)
        {
            return getRutoken_Signature(slot, PIN, keyId, dataB64, hash, gost2012);
        }
        /// <summary>
        /// Answers the browser preflight for the same route; the parameters are bound but not used.
        /// </summary>
        public void getRutoken_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012) { Preflight(); }
        public Message getRutoken_SignatureCMS_post(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades)
        {
            return getRutoken_SignatureCMS(slot, PIN, keyId, dataB64, hash, gost2012, cades);
        }
        public void getRutoken_SignatureCMS_opt(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades) { Preflight(); }

        /// <summary>
        /// The Jacarta, eToken and eToken PRO routes share Jacarta_Bridge, and only the
        /// AladdinCardType argument selects the device.
        /// </summary>
        public Message getJacarta_Certificates(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificateList(slot, PIN, AladdinCardType.JACARTA)); }
        public Message getJacarta_Certificate(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificate(slot, PIN, AladdinCardType.JACARTA)); }
        public Message getJacarta_Signature(string slot, string PIN, string keyId, string dataB64, string hash)
        {
            // The hash is passed from the raw query in the same way as dataB64, for these card
            // types only; the Jacarta2 signature passes an empty hash.
            return Json(Jacarta_Bridge.signDocumentRaw(slot, PIN, keyId, Query("dataB64", dataB64), Query("hash", hash), AladdinCardType.JACARTA));
        }
        public Message getJacarta_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash) { return getJacarta_Signature(slot, PIN, keyId, dataB64, hash); }
        public void getJacarta_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash) { Preflight(); }

        /// <summary>
        /// Same calls as the Jacarta routes, with AladdinCardType.ETOKEN.
        /// </summary>
        public Message getEToken_Certificates(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificateList(slot, PIN, AladdinCardType.ETOKEN)); }
        public Message getEToken_Certificate(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificate(slot, PIN, AladdinCardType.ETOKEN)); }
        public Message getEToken_Signature(string slot, string PIN, string keyId, string dataB64, string hash)
        {
            return Json(Jacarta_Bridge.signDocumentRaw(slot, PIN, keyId, Query("dataB64", dataB64), Query("hash", hash), AladdinCardType.ETOKEN));
        }
        public Message getEToken_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash) { return getEToken_Signature(slot, PIN, keyId, dataB64, hash); }
        public void getEToken_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash) { Preflight(); }

        /// <summary>
        /// Same calls as the Jacarta routes, with AladdinCardType.ETOKEN_PRO.
        /// </summary>
        public Message getETokenPro_Certificates(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificateList(slot, PIN, AladdinCardType.ETOKEN_PRO)); }
        public Message getETokenPro_Certificate(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificate(slot, PIN, AladdinCardType.ETOKEN_PRO)); }
        public Message getETokenPro_Signature(string slot, string PIN, string keyId, string dataB64, string hash)
        {
            return Json(Jacarta_Bridge.signDocumentRaw(slot, PIN, keyId, Query("dataB64", dataB64), Query("hash", hash), AladdinCardType.ETOKEN_PRO));
        }
        public Message getETokenPro_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash) { return getETokenPro_Signature(slot, PIN, keyId, dataB64, hash); }
        public void getETokenPro_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash) { Preflight(); }

        /// <summary>
        /// The port is bound as an int, so a non-numeric port fails at binding before attachPanel
        /// runs.
        /// </summary>
        public Message getBXPanel_Attach(string IP, int port) { return Json(BXPanel_Bridge.attachPanel(IP, port)); }
        public Message getBXPanel_Detach(string IP) { return Json(BXPanel_Bridge.detachPanel(IP)); }
        /// <summary>
        /// All eleven values pass to sendMessage by position; they must stay in the order the
        /// bridge expects.
        /// </summary>
        public Message getBXPanel_Send(string IP, int mode, string text, int port, string controller, int width, int height, int light, string font, int fontSize, int bold)
        {
            return Json(BXPanel_Bridge.sendMessage(IP, mode, text, port, controller, width, height, light, font, fontSize, bold));
        }

        /// <summary>
        /// The crypto-provider routes take no slot: certificates are listed without a PIN, and
        /// signing takes only the PIN, key id and data.
        /// </summary>
        public Message getRutokenCSP_List() { return Json(RutokenCSP_Bridge.getTokensList()); }
        public Message getRutokenCSP_Certificates() { return Json(RutokenCSP_Bridge.getCertificates()); }
        public Message getRutokenCSP_Signature(string PIN, string keyId, string dataB64) { return Json(RutokenCSP_Bridge.getSignature(PIN, keyId, Query("dataB64", dataB64))); }
        public Message getRutokenCSP_Signature_post(string PIN, string keyId, string dataB64) { return getRutokenCSP_Signature(PIN, keyId, dataB64); }
        public void getRutokenCSP_Signature_opt(string PIN, string keyId, string dataB64) { Preflight(); }

        public Message getJacarta2_Certificates(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificateList(slot, PIN, AladdinCardType.JACARTA2)); }
        public Message getJacarta2_Certificate(string slot, string PIN) { return Json(Jacarta_Bridge.getCertificate(slot, PIN, AladdinCardType.JACARTA2)); }
        /// <summary>
        /// The subject is re-read through Query because a subject such as "CN=..." contains '=',
        /// which binding would strip.
        /// </summary>
        public Message getJacarta2_GenerateKey(string slot, string PIN, string keyId, string subject, string gost2012)
        {
            return Json(Jacarta_Bridge.generateKey(slot, PIN, keyId, Query("subject", subject), AladdinCardType.JACARTA2, IsGost2012(gost2012)));
        }
        public Message getJacarta2_Signature(string slot, string PIN, string keyId, string dataB64, string gost2012)
        {
            // An empty hash is passed, and gost2012 arrives as text, so any value other than a
            // parseable false selects GOST 2012.
            return Json(Jacarta_Bridge.signDocumentRaw(slot, PIN, keyId, Query("dataB64", dataB64), "", AladdinCardType.JACARTA2, IsGost2012(gost2012)));
        }
        public Message getJacarta2_Signature_post(string slot, string PIN, string keyId, string dataB64, string gost2012) { return getJacarta2_Signature(slot, PIN, keyId, dataB64, gost2012); }
        public void getJacarta2_Signature_opt(string slot, string PIN, string keyId, string dataB64, string gost2012) { Preflight(); }

        // У CADESCOM нет своего списка: отвечаем как /CSP/List
        public Message getRutokenCADES_List() { return getRutokenCSP_List(); }
        /// <summary>
        /// Certificates and signatures here go through CADESCOM_Bridge, unlike the list, which
        /// answers from the crypto-provider bridge.
        /// </summary>
        public Message getRutokenCADES_Certificates() { return Json(CADESCOM_Bridge.getCertificates()); }
        public Message getRutokenCADES_Signature(string PIN, string keyId, string dataB64) { return Json(CADESCOM_Bridge.getSignature(PIN, keyId, Query("dataB64", dataB64))); }
        public Message getRutokenCADES_Signature_post(string PIN, string keyId, string dataB64) { return getRutokenCADES_Signature(PIN, keyId, dataB64); }
        public void getRutokenCADES_Signature_opt(string PIN, string keyId, string dataB64) { Preflight(); }
    }
}
