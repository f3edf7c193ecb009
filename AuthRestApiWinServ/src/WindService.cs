/*
 * Runs as a Windows service that hosts the AuthRestWCF REST contract over HTTPS. The host is built
 * lazily in a nested static holder, so nothing is created until OnStart first calls getHost, after
 * it has saved and reloaded appSettings. Setup reads the localUri and CertificateSubject settings,
 * and OnStop closes the same shared host.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using AuthRestWCF;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace AuthRestApiWinServ {
    public partial class WindService : ServiceBase {
        public static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Field initializers run before the static constructor body, so host already has its base
        /// address when the endpoint, error behavior and certificate are added. An exception here
        /// makes every later getHost call throw again.
        /// </summary>
        private static class ApiServiceHolder {
            private static AuthRestWCF.AuthRestApi araService = new AuthRestWCF.AuthRestApi();
            internal static readonly WebServiceHost host = new WebServiceHost(araService, new Uri(ConfigurationManager.AppSettings["localUri"]));
            static ApiServiceHolder() {
                // Transport security needs an https localUri. Size and quota limits are raised to
                // Int32.MaxValue, and streamed transfer avoids buffering whole message bodies.
                var binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                binding.Security.Mode = WebHttpSecurityMode.Transport;
                binding.MaxBufferPoolSize = System.Int32.MaxValue;
                binding.MaxBufferSize = System.Int32.MaxValue;
                binding.MaxReceivedMessageSize = System.Int32.MaxValue;
                binding.TransferMode = TransferMode.Streamed;
                binding.ReaderQuotas.MaxDepth = System.Int32.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = System.Int32.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = System.Int32.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = System.Int32.MaxValue;

                // The empty relative address places the endpoint at localUri itself.
                host.AddServiceEndpoint(typeof(AuthRestWCF.IAuthRestApi), binding, "").Behaviors.Add(new WebHttpBehavior());
                host.Description.Behaviors.Add(new AuthRestWCF.RequestErrorBehavior());
                host.Credentials.ServiceCertificate.Certificate = (X509Certificate2)GetX509Certificate();
            }
        }

        private static WebServiceHost getHost() {
            return ApiServiceHolder.host;
        }

        private static X509Certificate GetX509Certificate() {

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // OpenExistingOnly makes Open throw if the store is missing, rather than creating it.
            store.Open(OpenFlags.OpenExistingOnly);

            X509Certificate certificate = null;
            X509Certificate2Collection coll = store.Certificates.Find(
                                                    X509FindType.FindBySubjectName,
                                                    ConfigurationManager.AppSettings["CertificateSubject"],
                                                    false); // do not use certificate validation
            // With several matches the first is used. With none, null is returned and becomes the
            // service certificate.
            if (coll.Count > 0)
                certificate = coll[0];


            store.Close();

            return certificate;
        }


        public WindService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            logger.Info("Служба запускается");
            try {
                {
                    // Saving Dummy with ForceSave and then refreshing appSettings makes later
                    // ConfigurationManager reads use the saved file. A missing Dummy key gives a
                    // null entry, so start fails into the catch.
                    var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var settings = configFile.AppSettings.Settings;
                    settings["Dummy"].Value = "2";
                    configFile.AppSettings.SectionInformation.ForceSave = true;
                    configFile.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");
                }
                // The first access runs the holder's static setup, so binding or certificate
                // errors surface here.
                WindService.getHost().Open();
                BXPanel_Lib.BXPanel_Assembly.GetInstance().Init(default(IntPtr));
                logger.Info("Служба запущена");
            } catch (Exception exc) {
                // Only the exception message is logged before the service asks to stop.
                logger.Error("Ошибка запуска службы: " + exc.Message);
                this.Stop();
                logger.Info("Служба остановлена");
            }
        }
        protected override void OnStop() {
            // A host that failed to open (or to be built) cannot close; Close aborts a faulted host.
            try {
                WindService.getHost().Close();
            } catch (Exception exc) {
                logger.Error("Ошибка остановки службы: " + exc.Message);
            }
            logger.Info("Служба остановлена");
        }
    }
}
