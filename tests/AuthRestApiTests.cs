/*
 * Runs the REST service in-process on a loopback port, calls its routes over HTTP and checks the
 * JSON bodies and the CORS headers each answer carries. AuthRestApiHost opens the WebServiceHost
 * once for the test class through IClassFixture and closes it on dispose; the other two fixtures
 * are only requested here. Call sends one request, writing a JSON body when one is given, and
 * returns the response text along with its headers. Get adds the header checks every GET answer
 * must pass. The tests cover card readers, tokens, CryptoPro containers, the LED board and two
 * error paths.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using AuthRestWCF;
using BXPanel_Lib;
using Xunit;

namespace Security.Tests
{
    // The REST routes through AuthRestApi, hosted as WindService hosts it (WebServiceHost with
    // WebHttpBinding, WebHttpBehavior and RequestErrorBehavior), here over http on loopback.
    public class AuthRestApiHost : IDisposable
    {
        /// <summary>
        /// Fixed port: every test URL is built from this constant, so the port must be free on the
        /// machine running the tests.
        /// </summary>
        public const string Uri = "http://127.0.0.1:18188";
        readonly WebServiceHost host = new WebServiceHost(new AuthRestApi(), new Uri(Uri + "/"));

        public AuthRestApiHost()
        {
            var binding = new WebHttpBinding();
            // Streamed transfer passes request and response bodies through without buffering them
            // whole.
            binding.TransferMode = TransferMode.Streamed;
            // WebHttpBehavior maps the UriTemplate routes of IAuthRestApi onto this endpoint at
            // the root address.
            host.AddServiceEndpoint(typeof(IAuthRestApi), binding, "").Behaviors.Add(new WebHttpBehavior());
            host.Description.Behaviors.Add(new RequestErrorBehavior());
            // Open comes only after the endpoint and behaviors are added, and the host is
            // listening before any test of the class runs.
            host.Open();
        }

        public void Dispose() => host.Close();
    }

    public class AuthRestApiTests : IClassFixture<AuthRestApiHost>, IClassFixture<JacartaTokensFixture>, IClassFixture<CryptoProContainersFixture>
    {
        // "Документ для подписи" in base64, with '=' padding that Mono's UriTemplate would drop
        const string Data = "0JTQvtC60YPQvNC10L3RgiDQtNC70Y8g0L/QvtC00L/QuNGB0Lg=";

        /// <summary>
        /// GetResponse throws WebException on an HTTP error status, so such an answer fails the
        /// test instead of returning a body.
        /// </summary>
        static string Call(string method, string route, string body, out WebHeaderCollection headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(AuthRestApiHost.Uri + route);
            request.Method = method;
            // A null body sends no content and no Content-Type, as for GET and OPTIONS.
            if (body != null)
            {
                request.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                headers = response.Headers;
                return reader.ReadToEnd();
            }
        }

        static string Get(string route)
        {
            WebHeaderCollection headers;
            string json = Call("GET", route, null, out headers);
            // Every GET answer must allow any origin and be JSON, whatever the route.
            Assert.Equal("*", headers["Access-Control-Allow-Origin"]);
            Assert.StartsWith("application/json", headers["Content-Type"]);
            return json;
        }

        [Fact]
        public void PCSC_ReadsTheTatarstanCard()
        {
            // These routes report success as resultCode 2; the reader name goes into the query
            // with its spaces escaped as %20.
            Assert.Contains("\"resultCode\":2", Get("/PCSC/List"));
            string json = Get("/PCSC/readTatCard?reader=Virtual%20PCD%202%2000%2000");
            Assert.Contains("\"resultCode\":2", json);
            Assert.Contains("\"surname\":\"Хайруллина\"", json);
        }

        [Fact]
        public void EP_Bridge_ReadsThePolicyCard()
        {
            Assert.Contains("\"ReaderName\":\"Virtual PCD 00 00\"", Get("/EP_Bridge/getReaderList"));
            string json = Get("/EP_Bridge/readCardInf?reader=Virtual%20PCD%2000%2000");
            Assert.Contains("\"errorCode\":0", json);
            Assert.Contains("\"smoOGRN\":\"1021602845601\"", json);
        }

        [Fact]
        public void Rutoken_SignsDataWhosePaddingCameInTheQuery()
        {
            Assert.Contains("\"serialNumber\":\"3A5B0001\"", Get("/Rutoken/List"));
            // The base64 data is escaped so its '=' padding and any '+' or '/' survive the query
            // string; hash is sent empty.
            string json = Get("/Rutoken/Sign?slot=0&PIN=12345671&keyId=key2012&dataB64=" + Uri.EscapeDataString(Data) + "&hash=&gost2012=true");
            Assert.Contains("\"resultCode\":2", json);
        }

        [Fact]
        public void Jacarta_SignsDataFromThePostBodyAndAnswersThePreflight()
        {
            Assert.Contains("Петров eToken", Get("/EToken/Certificates?slot=0&PIN=1234"));

            WebHeaderCollection headers;
            // Here the data travels in the JSON body, while the other arguments stay in the query
            // string.
            string json = Call("POST", "/Jacarta/Sign?slot=0&PIN=1234&keyId=01&hash=", "{\"dataB64\":\"" + Data + "\"}", out headers);
            Assert.Contains("\"resultCode\":2", json);

            // The CORS preflight gets an empty body and headers that allow a POST carrying a
            // Content-Type.
            Assert.Equal("", Call("OPTIONS", "/Jacarta/Sign?slot=0&PIN=1234&keyId=01&hash=", null, out headers));
            Assert.Equal("*", headers["Access-Control-Allow-Origin"]);
            Assert.Contains("POST", headers["Access-Control-Allow-Methods"]);
            Assert.Contains("Content-Type", headers["Access-Control-Allow-Headers"]);
        }

        [Fact]
        public void PostWithoutAQueryValueLeavesTheServiceRunning()
        {
            WebHeaderCollection headers;
            // Without the hash query value the POST gets an empty body; the GET that follows
            // checks that the service still answers.
            Assert.Equal("", Call("POST", "/Jacarta/Sign?slot=0&PIN=1234&keyId=01", "{\"dataB64\":\"" + Data + "\"}", out headers));
            Assert.Contains("\"resultCode\":2", Get("/EToken/Certificate?slot=0&PIN=1234"));
        }

        [Fact]
        public void BXPanel_SendReachesTheBoard()
        {
            // Init loads the board settings before the board is attached through the routes.
            BXPanel_Assembly.GetInstance().Init(IntPtr.Zero);
            using (var board = new BXBoard())
            {
                Assert.Contains("\"resultCode\":2", Get("/BXPanel/Attach?IP=127.0.0.1&port=" + board.Port));
                Assert.Contains("\"resultCode\":2", Get("/BXPanel/Send?IP=127.0.0.1&mode=0&text=" + Uri.EscapeDataString("Окно 5") + "&port=" + board.Port
                    + "&controller=&width=0&height=0&light=0&font=&fontSize=0&bold=0"));
                // The board received exactly one frame, and its text arrived decoded from the
                // escaped query.
                Assert.Equal("Окно 5", Assert.Single(board.Received)["text"]);
                Assert.Contains("\"resultCode\":2", Get("/BXPanel/Dettach?IP=127.0.0.1"));
            }
        }

        [Fact]
        public void CSPAndCADES_ListCertificatesAndSign()
        {
            // Both listing routes must give the same JSON.
            Assert.Equal(Get("/CSP/List"), Get("/CADES/List"));
            Assert.Contains("Петров Пётр", Get("/CADES/Certificates"));
            // Backslashes in the container name are doubled, then the whole name is URL-escaped
            // for the query.
            string keyId = Uri.EscapeDataString(CryptoProContainersFixture.Petrov.Replace(@"\", @"\\"));
            Assert.Contains("\"resultCode\":2", Get("/CSP/Sign?PIN=2222&keyId=" + keyId + "&dataB64=" + Uri.EscapeDataString(Data)));
        }

        [Fact]
        public void MissingArgumentGivesTheBridgesOwnError()
        {
            // The PIN is left out; the answer is resultCode 1 with the bridge's own missing-PIN
            // message rather than a service fault.
            string json = Get("/CSP/Sign?keyId=x&dataB64=" + Uri.EscapeDataString(Data));
            Assert.Contains("\"resultCode\":1", json);
            Assert.Contains("Не указан ПИН", json);
        }
    }
}
