/*
 * Holds the URI templates used by the WebGet and WebInvoke attributes of IAuthRestApi; they must
 * be constants because attribute arguments must be compile-time values. Each {name} placeholder is
 * a variable that WCF fills from the request and binds to the operation parameter with the same
 * name. The _post templates repeat a GET path but omit {dataB64}, which their operations read from
 * the request body. Templates are resolved relative to the service's base address.
 */
using System.Collections.Generic;

using System.ServiceModel;  // для констант привязки контрактов
using System.ServiceModel.Web;  // для констант привязки операций
using PCSC_Lib;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Security.Principal;

namespace AuthRestWCF
{
    // Constants
    public static class Routing
    {
        // PCSC routing options, available operations
        public const string GetPCSCRouteList = "/PCSC/List";
        /// <summary>
        /// The {reader} placeholder must keep the same spelling as the reader parameter that binds
        /// to it.
        /// </summary>
        public const string GetPCSCRouteReadTatCard = "/PCSC/readTatCard?reader={reader}";

        // EP_Bridge routing options
        public const string GetEP_BridgeRouteReadCardStatus = "/EP_Bridge/readCardStatus?reader={reader}";
        public const string GetEP_BridgeRouteReadCardInf = "/EP_Bridge/readCardInf?reader={reader}";
        /// <summary>
        /// Eight placeholders. dateStart and dateEnd bind to DateTime parameters, so their text
        /// must be parseable as a date.
        /// </summary>
        public const string GetEP_BridgeRouteChangeSMO = "/EP_Bridge/changeSMO?reader={reader}&readerSec={readerSec}&securePin={securePin}&smoPin={smoPin}&smoOGRN={smoOGRN}&smoOKATO={smoOKATO}&dateStart={dateStart}&dateEnd={dateEnd}";
        public const string GetEP_BridgeRouteReaderList = "/EP_Bridge/getReaderList";
        /// <summary>
        /// No query part, so the operation bound here takes no parameters.
        /// </summary>
        public const string GetEP_BridgeRouteRefreshReaderList = "/EP_Bridge/refreshReaderList";

        // Rutoken routing options, available operations
        public const string GetRutokenRouteList = "/Rutoken/List";
        public const string GetRutokenRouteCertificates = "/Rutoken/Certificates?slot={slot}&PIN={PIN}";
        /// <summary>
        /// Carries the data to sign in {dataB64}, inside the URL itself.
        /// </summary>
        public const string GetRutokenRouteSign = "/Rutoken/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}&gost2012={gost2012}";
        public const string GetRutokenRouteSignCMS = "/Rutoken/CMS?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}&gost2012={gost2012}";
        /// <summary>
        /// Path /Rutoken/CADES/BC. It adds {cades} to the Sign variables and is the template used
        /// by getRutoken_SignatureCMS.
        /// </summary>
        public const string GetRutokenRouteSignCADESBC = "/Rutoken/CADES/BC?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}&gost2012={gost2012}&cades={cades}";
        /// <summary>
        /// Identifies the token by {tokenSerNum} rather than {slot}.
        /// </summary>
        public const string GetRutokenRouteCreate = "/Rutoken/Create?tokenSerNum={tokenSerNum}&PIN={PIN}&ID={ID}&label={label}&gost2012={gost2012}";
        /// <summary>
        /// Same path as GetRutokenRouteSign minus {dataB64}. The bound operations differ by HTTP
        /// method, and dataB64 comes from the POST body.
        /// </summary>
        public const string GetRutokenRouteSign_post = "/Rutoken/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&hash={hash}&gost2012={gost2012}";
        /// <summary>
        /// The CADES/BC path without {dataB64}; it is shared by a POST and an OPTIONS operation.
        /// </summary>
        public const string GetRutokenRouteSignCADESBC_post = "/Rutoken/CADES/BC?slot={slot}&PIN={PIN}&keyId={keyId}&hash={hash}&gost2012={gost2012}&cades={cades}";

        // Jacarta routing options
        public const string GetJacartaRouteList = "/Jacarta/List";
        public const string GetJacartaRouteCertificates = "/Jacarta/Certificates?slot={slot}&PIN={PIN}";
        /// <summary>
        /// Differs from GetJacartaRouteCertificates only by the missing final "s" in the path.
        /// </summary>
        public const string GetJacartaRouteCertificate = "/Jacarta/Certificate?slot={slot}&PIN={PIN}";
        public const string GetJacartaRouteSign = "/Jacarta/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}";
        // Same as above, but signed data must be passed to OPERATION as a string parameter named "dataB64"
        public const string GetJacartaRouteSign_post = "/Jacarta/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&hash={hash}";

        // EToken routing options
        public const string GetETokenRouteCertificates = "/EToken/Certificates?slot={slot}&PIN={PIN}";
        /// <summary>
        /// The EToken paths follow the Jacarta pattern of Certificate and Certificates under one
        /// prefix.
        /// </summary>
        public const string GetETokenRouteCertificate = "/EToken/Certificate?slot={slot}&PIN={PIN}";
        public const string GetETokenRouteSign = "/EToken/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}";
        // Same as above, but signed data must be passed to OPERATION as a string parameter named "dataB64"
        public const string GetETokenRouteSign_post = "/EToken/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&hash={hash}";

        // ETokenPro routing options
        public const string GetETokenProRouteCertificates = "/ETokenPro/Certificates?slot={slot}&PIN={PIN}";
        public const string GetETokenProRouteCertificate = "/ETokenPro/Certificate?slot={slot}&PIN={PIN}";
        /// <summary>
        /// The ETokenPro sign keeps {hash} and, like the Jacarta and EToken ones, has no
        /// {gost2012}.
        /// </summary>
        public const string GetETokenProRouteSign = "/ETokenPro/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&hash={hash}";
        // Same as above, but signed data must be passed to OPERATION as a string parameter named "dataB64"
        public const string GetETokenProRouteSign_post = "/ETokenPro/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&hash={hash}";

        // BXPanel routing options
        public const string GetBXPanelRouteAttach = "/BXPanel/Attach?IP={IP}&port={port}";
        /// <summary>
        /// The URL path segment is Dettach, and that exact text is what clients must request.
        /// </summary>
        public const string GetBXPanelRouteDetach = "/BXPanel/Dettach?IP={IP}";
        /// <summary>
        /// Eleven placeholders; seven of them bind to int parameters, so their query values must be
        /// numeric text.
        /// </summary>
        public const string GetBXPanelRouteSend = "/BXPanel/Send?IP={IP}&mode={mode}&text={text}&port={port}&controller={controller}&width={width}&height={height}&light={light}&font={font}&fontSize={fontSize}&bold={bold}";

        // RutokenCSP routing options, available operations
        public const string GetRutokenCSPRouteList = "/CSP/List";
        /// <summary>
        /// No placeholders, so the bound operation is parameterless.
        /// </summary>
        public const string GetRutokenCSPRouteCertificates = "/CSP/Certificates";
        /// <summary>
        /// No slot or hash; PIN, keyId and dataB64 are the only variables.
        /// </summary>
        public const string GetRutokenCSPRouteSign = "/CSP/Sign?PIN={PIN}&keyId={keyId}&dataB64={dataB64}";
        /// <summary>
        /// The GET path without {dataB64}, for the POST and OPTIONS operations.
        /// </summary>
        public const string GetRutokenCSPRouteSign_post = "/CSP/Sign?PIN={PIN}&keyId={keyId}";

        // Jacarta2 routing options
        public const string GetJacarta2RouteList = "/Jacarta2/List";
        public const string GetJacarta2RouteCertificates = "/Jacarta2/Certificates?slot={slot}&PIN={PIN}";
        public const string GetJacarta2RouteCertificate = "/Jacarta2/Certificate?slot={slot}&PIN={PIN}";
        /// <summary>
        /// {gost2012} binds to a string parameter here, so any text is accepted at binding time.
        /// </summary>
        public const string GetJacarta2RouteGenerate = "/Jacarta2/GenerateKey?slot={slot}&PIN={PIN}&keyId={keyId}&subject={subject}&gost2012={gost2012}";
        /// <summary>
        /// Has {gost2012} but no {hash}, unlike the Rutoken sign templates.
        /// </summary>
        public const string GetJacarta2RouteSign = "/Jacarta2/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&dataB64={dataB64}&gost2012={gost2012}";
        // Same as above, but signed data must be passed to OPERATION as a string parameter named "dataB64"
        public const string GetJacarta2RouteSign_post = "/Jacarta2/Sign?slot={slot}&PIN={PIN}&keyId={keyId}&gost2012={gost2012}";

        // CADES routing options, available operations
        public const string GetRutokenCADESRouteList = "/CADES/List";
        /// <summary>
        /// Parameterless, like the CSP certificates template.
        /// </summary>
        public const string GetRutokenCADESRouteCertificates = "/CADES/Certificates";
        /// <summary>
        /// Same variables as the CSP sign template, under the /CADES prefix.
        /// </summary>
        public const string GetRutokenCADESRouteSign = "/CADES/Sign?PIN={PIN}&keyId={keyId}&dataB64={dataB64}";
        /// <summary>
        /// The body supplies dataB64 for both the POST and OPTIONS operations bound here.
        /// </summary>
        public const string GetRutokenCADESRouteSign_post = "/CADES/Sign?PIN={PIN}&keyId={keyId}";
    };
}
