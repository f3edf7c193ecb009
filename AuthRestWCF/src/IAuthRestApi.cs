/*
 * Declares the WCF REST contract published as "AuthRestApi". Each operation ties an HTTP verb to a
 * URI template from Routing, and WCF fills parameters from the query variables with the same
 * names. GET operations take all their inputs from the query string. They return a raw Message, so
 * the implementing service builds the response body and content type itself. Each signing
 * operation also has a POST form and an OPTIONS form. The POST template leaves out dataB64, so
 * that value comes from the wrapped request body, and the OPTIONS form on the same template
 * returns nothing.
 */
using System;

using System.ServiceModel;  // для констант привязки контрактов
using System.ServiceModel.Web;  // для констант привязки операций
using PCSC_Lib;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Security.Principal;

namespace AuthRestWCF
{
    // Define a service contract.
    [ServiceContract (Name = "AuthRestApi")]
    public interface IAuthRestApi
    {
        /// <summary>
        /// The template has no placeholders, so the operation takes no parameters.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetPCSCRouteList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getPCSC_List();

        /// <summary>
        /// The single parameter name must match the {reader} placeholder in the template. WCF
        /// checks template variables against parameter names when the service starts and refuses a
        /// mismatch, so renaming one side alone breaks the contract.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetPCSCRouteReadTatCard,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getPCSC_TatCard(string reader);

        /// <summary>
        /// Same binding pattern as the PC/SC card read: the reader name arrives as text from
        /// ?reader=.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetEP_BridgeRouteReadCardStatus,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEP_Bridge_readCardStatus(string reader);
        /// <summary>
        /// Shares the reader-only shape of readCardStatus and differs only in the path segment.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetEP_BridgeRouteReadCardInf,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEP_Bridge_readCardInf(string reader);
        /// <summary>
        /// All eight parameters come from the query string. dateStart and dateEnd are DateTime, so
        /// WCF's query string converter parses that text before this method runs, and a value it
        /// cannot parse fails the request without reaching the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetEP_BridgeRouteChangeSMO,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEP_Bridge_changeSMO(string reader, string readerSec, string securePin, string smoPin, string smoOGRN, string smoOKATO, DateTime dateStart, DateTime dateEnd);
        /// <summary>
        /// Neither of the two parameterless EP_Bridge operations reads input; one returns the
        /// reader list and the other refreshes it.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetEP_BridgeRouteReaderList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEP_Bridge_getReaderList();

        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetEP_BridgeRouteRefreshReaderList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEP_Bridge_refreshReaderList();

        /// <summary>
        /// Parameterless Rutoken listing operation; the slot value used by the other Rutoken calls
        /// is not part of this template.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenRouteList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutoken_List();

        /// <summary>
        /// slot and PIN are plain strings, so any conversion of the slot to a number happens in the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutoken_Certificates(string slot, string PIN);

        /// <summary>
        /// gost2012 is a bool, so its query text (for example "true") is converted by WCF before
        /// the call. dataB64 travels inside the URL here; the POST form below takes it from the
        /// body instead.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutoken_Signature(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012);
        /// <summary>
        /// Bound to the /Rutoken/CADES/BC template rather than the CMS one. Beyond the Sign
        /// parameters it adds a cades string, which also comes from the query.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenRouteSignCADESBC,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutoken_SignatureCMS(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades);

        /// <summary>
        /// Takes the token's serial number instead of a slot. ID and label are passed through as
        /// text, and gost2012 is converted to bool.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenRouteCreate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutoken_Create(string tokenSerNum, string PIN, string ID, string label, bool gost2012);

        /// <summary>
        /// The path is the same as the GET Sign route, and WCF picks the operation by HTTP method.
        /// With WrappedRequest, any parameter missing from the template (here only dataB64) is read
        /// from a body object member of the same name, while the rest still bind from the query.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetRutokenRouteSign_post, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getRutoken_Signature_post (string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012);

        /// <summary>
        /// Answers OPTIONS on the same template as the POST. It returns void, so the operation
        /// itself builds no response body. Its parameters mirror the POST signature, so every
        /// template variable still has a matching parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetRutokenRouteSign_post)]
        void getRutoken_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012);
        /// <summary>
        /// cades stays a query variable; only dataB64 moves to the wrapped body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetRutokenRouteSignCADESBC_post, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getRutoken_SignatureCMS_post(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades);

        /// <summary>
        /// OPTIONS counterpart of the CADES/BC POST, with the same parameter list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetRutokenRouteSignCADESBC_post)]
        void getRutoken_SignatureCMS_opt(string slot, string PIN, string keyId, string dataB64, string hash, bool gost2012, string cades);

        /// <summary>
        /// The Jacarta Certificates and Certificate operations take identical parameters, and their
        /// templates differ only by the path segment.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacartaRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta_Certificates(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacartaRouteCertificate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta_Certificate(string slot, string PIN);
        /// <summary>
        /// Unlike the Rutoken signing operation, the Jacarta one has no gost2012 flag; hash is the
        /// last parameter.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacartaRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta_Signature(string slot, string PIN, string keyId, string dataB64, string hash);
        /// <summary>
        /// dataB64 comes from the wrapped body because GetJacartaRouteSign_post has no dataB64
        /// placeholder.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetJacartaRouteSign_post, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getJacarta_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash);
        /// <summary>
        /// OPTIONS counterpart of the Jacarta POST, with the same parameter list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetJacartaRouteSign_post)]
        void getJacarta_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash);

        /// <summary>
        /// The EToken group repeats the Jacarta shape: two certificate reads, a GET sign, a POST
        /// sign and an OPTIONS pair.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEToken_Certificates(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenRouteCertificate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEToken_Certificate(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getEToken_Signature(string slot, string PIN, string keyId, string dataB64, string hash);
        /// <summary>
        /// As with the other POST sign operations, the body supplies dataB64 and the query supplies
        /// the rest.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", 
            UriTemplate = Routing.GetETokenRouteSign_post,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getEToken_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash);
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetETokenRouteSign_post)]
        void getEToken_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash);

        /// <summary>
        /// The ETokenPro group has the same parameter lists as EToken, under its own /ETokenPro
        /// paths.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenProRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getETokenPro_Certificates(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenProRouteCertificate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getETokenPro_Certificate(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetETokenProRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getETokenPro_Signature(string slot, string PIN, string keyId, string dataB64, string hash);
        /// <summary>
        /// Body-wrapped dataB64, with the rest from the query, as in the EToken POST.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = Routing.GetETokenProRouteSign_post,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getETokenPro_Signature_post(string slot, string PIN, string keyId, string dataB64, string hash);
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetETokenProRouteSign_post)]
        void getETokenPro_Signature_opt(string slot, string PIN, string keyId, string dataB64, string hash);

        /// <summary>
        /// port is an int, so non-numeric query text fails conversion before the call.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetBXPanelRouteAttach,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getBXPanel_Attach(string IP, int port);
        /// <summary>
        /// Takes only the IP, with no port. Its template path segment is spelled Dettach.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetBXPanelRouteDetach,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getBXPanel_Detach(string IP);
        /// <summary>
        /// Eleven query variables. mode, port, width, height, light, fontSize and bold are ints
        /// converted by WCF, while text, controller and font stay strings.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetBXPanelRouteSend,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getBXPanel_Send(string IP, int mode, string text, int port, string controller, int width, int height, int light, string font, int fontSize, int bold);

        // RutokenCSP routing options, available operations
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCSPRouteList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCSP_List();

        /// <summary>
        /// Neither slot nor PIN is in this template, so the operation takes no input.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCSPRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCSP_Certificates();

        /// <summary>
        /// The RutokenCSP sign takes no slot, hash or gost2012: only PIN, keyId and the data.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCSPRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCSP_Signature(string PIN, string keyId, string dataB64);
        /// <summary>
        /// The POST template keeps PIN and keyId in the query, leaving dataB64 for the wrapped
        /// body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetRutokenCSPRouteSign_post,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getRutokenCSP_Signature_post(string PIN, string keyId, string dataB64);
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetRutokenCSPRouteSign_post)]
        void getRutokenCSP_Signature_opt(string PIN, string keyId, string dataB64);

        /// <summary>
        /// The Jacarta2 certificate reads take slot and PIN, as in the Jacarta group.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacarta2RouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta2_Certificates(string slot, string PIN);
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacarta2RouteCertificate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta2_Certificate(string slot, string PIN);
        /// <summary>
        /// Here gost2012 is a string, not a bool, so WCF does no conversion and the raw query text
        /// reaches the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacarta2RouteGenerate,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta2_GenerateKey(string slot, string PIN, string keyId, string subject, string gost2012);
        /// <summary>
        /// gost2012 stays a string here too, as in GenerateKey.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetJacarta2RouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getJacarta2_Signature(string slot, string PIN, string keyId, string dataB64, string gost2012);
        /// <summary>
        /// The body supplies dataB64, and gost2012 stays a query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetJacarta2RouteSign_post, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getJacarta2_Signature_post(string slot, string PIN, string keyId, string dataB64, string gost2012);
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetJacarta2RouteSign_post)]
        void getJacarta2_Signature_opt(string slot, string PIN, string keyId, string dataB64, string gost2012);

        // CADES routing options, available operations
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCADESRouteList,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCADES_List();

        /// <summary>
        /// Parameterless, like the RutokenCSP certificate list.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCADESRouteCertificates,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCADES_Certificates();

        /// <summary>
        /// Same three-parameter shape as the RutokenCSP sign.
        /// </summary>
        [OperationContract]
        [WebGet(
            UriTemplate = Routing.GetRutokenCADESRouteSign,
            BodyStyle = WebMessageBodyStyle.Bare)]
        Message getRutokenCADES_Signature(string PIN, string keyId, string dataB64);
        /// <summary>
        /// dataB64 is read from the wrapped body, and PIN and keyId from the query.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = Routing.GetRutokenCADESRouteSign_post,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Message getRutokenCADES_Signature_post(string PIN, string keyId, string dataB64);
        /// <summary>
        /// OPTIONS counterpart on the CADES POST template, with the same parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = Routing.GetRutokenCADESRouteSign_post)]
        void getRutokenCADES_Signature_opt(string PIN, string keyId, string dataB64);
    }
}
