/*
 * Sets up an HTTPS binding on this machine from the command line. Main parses the options and
 * fills empty ones from the static defaults. It then either imports a PFX bundle named in the app
 * settings or creates a self-signed certificate, and places the certificates in LocalMachine
 * stores. RemoveCertificate runs before each InstallCertificate, so a store ends with the new
 * certificate instead of piling up copies. ClearPort runs before ConfigurePort so that an earlier
 * binding on the port does not block the new one. Netsh results are judged by scanning its output
 * text, and any exception ends in a printed message and a key wait.
 */
using CERTENROLLLib;
using NDesk.Options;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace SSLConsole
{
    class Program
    {
        /// <summary>
        /// Runs the setup once and reports only through console text. Key waits happen only on
        /// help, failure or error, so a successful run exits without pausing.
        /// </summary>
        static void Main(string[] args)
        {
            // получаем аргументы командной строки
            string argSubject = null;
            // Filled from -r or CERT_ROOT_NAME. The configuration condition below does not look at
            // it, so -r given alone neither shows help nor configures anything.
            string argSubjectRoot = null;
            string argPort = null;
            string argGuid = null;
            // An empty pfxPath sends the run to the self-signed branch. The settings block below
            // sets it to a full path only when the "pfx" setting is present.
            string pfxPath = "";
            // Read from the "password" setting and passed to both the .NET import and the
            // Mono.Security PKCS12 reader, so both must accept the same password.
            string strPassword = "";
            bool help = false;
            bool def = false;

            // Each "x=" option needs a value and stores it as given, while the flag options set
            // their bool when present. Arguments that match no option are returned by Parse and
            // are not used here.
            var p = new OptionSet() {
                { "s=", v => argSubject = v },
                { "r=", v => argSubjectRoot = v },
                { "p=", v => argPort = v },
                { "g=", v => argGuid = v },
                { "d|default", v => def = (v != null) },
                { "h|?|help", v => help = (v != null) }
            };

            p.Parse(args);
            // Only an empty command line forces help. A command line made only of unrecognised
            // arguments skips help, fails the condition below and exits with no output.
            help = help || args.Count() == 0;

            if (help)
            {
                Console.WriteLine("***** Консольное приложение для создания и установки самоподписанного сертификата и конфигурирования ssl порта с этим сертификатом");
                Console.WriteLine("***** Опции: -s <субъект сертификата> -r <субъект корневого сертификата> -g <guid приложения-слушателя порта> -p <порт>");
                Console.WriteLine("***** Опция -d запускает программу с параметрами по умолчанию: -s AuthDevicesService -g 71b6940b-5f95-4934-88d3-60a29abf45e6 - p 8088");
                Console.WriteLine("***** Эти умолчания используются при отсутствии какой-либо из опций s,g,p");
                Console.WriteLine("***** Нажмите любую клавишу ******");
                Console.ReadKey();
                return;
            }

            // настраиваем порт
            if (def || (!string.IsNullOrEmpty(argSubject)) || (!string.IsNullOrEmpty(argPort))  || (!string.IsNullOrEmpty(argGuid)))
            {
                // Each empty option is replaced on its own. For example, "-p 9443" alone gives
                // subject CERT_SUBJECT_NAME, guid API_GUID and port 9443.
                if (string.IsNullOrEmpty(argSubject))
                    argSubject = CERT_SUBJECT_NAME;
                if (string.IsNullOrEmpty(argSubjectRoot))
                    argSubjectRoot = CERT_ROOT_NAME;
                if (string.IsNullOrEmpty(argPort))
                    argPort = SSL_PORT;
                if (string.IsNullOrEmpty(argGuid))
                    argGuid = API_GUID;

                // Every failure from here on, including store access, PFX import and starting
                // netsh, ends in the catch below as a printed message and a key wait.
                try
                {
                    try
                    {
                        // An empty "pfx" setting throws into the inner catch, which sets pfxPath to
                        // "". An empty pfxPath selects the self-signed path instead of importing a
                        // bundle.
                        if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["pfx"]))
                        {
                            throw new Exception("");
                        }
                        // The setting is resolved against the folder holding the running assembly,
                        // not the current directory: "cert.pfx" beside C:\tools\app.exe becomes
                        // C:\tools\cert.pfx. A rooted setting replaces the folder, because
                        // Path.Combine returns its second argument when that argument is rooted.
                        string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        pfxPath = Path.Combine(exePath, ConfigurationManager.AppSettings["pfx"]);
                        strPassword = ConfigurationManager.AppSettings["password"];
                    }
                    catch
                    {
                        pfxPath = "";
                    }

                    Console.WriteLine("Выполняется конфигурация ssl порта " + argPort + " для использования в РИАМС Промед");
                    Console.WriteLine("");

                    // попробовать установить корневой и конечный сертификат из файла PFX
                    X509Certificate2 bindingCert = null;
                    // A PFX path that is configured but missing is reported as an error; it does
                    // not fall back to self-signing.
                    if (pfxPath != "")
                    {
                        if (!File.Exists(pfxPath))
                        {
                            throw new Exception("Файл сертификата " + pfxPath + " не найден");
                        }
                        else
                        {
                            X509Certificate2Collection collection = new X509Certificate2Collection();
                            // MachineKeySet with PersistKeySet keeps the imported private key in
                            // the machine key store after the process ends, so the LocalMachine
                            // store entries can use it. Exportable lets the key be read back.
                            collection.Import(pfxPath, strPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                            // Mono's Import takes only the certificate with the key: Mono.Security's PKCS12 gives the others.
                            foreach (Mono.Security.X509.X509Certificate other in new Mono.Security.X509.PKCS12(File.ReadAllBytes(pfxPath), strPassword).Certificates)
                                if (!collection.Contains(new X509Certificate2(other.RawData)))
                                    collection.Add(new X509Certificate2(other.RawData));
                            // Contains compares certificates by issuer and serial number, so
                            // certificates Import already took are not added again.
                            foreach (X509Certificate2 cert in collection)
                            {
                                Console.WriteLine("Subject is: '{0}'", cert.Subject);
                                Console.WriteLine("Issuer is:  '{0}'", cert.Issuer);
                                // A certificate whose issuer text equals its subject is treated as
                                // a root and goes to Root. Other certificates without a key go to
                                // CertificateAuthority. Each install first removes existing
                                // entries matching its CN, so a rerun replaces the old entries.
                                if (cert.Issuer == cert.Subject)
                                {
                                    // ExtractValueByKey returns "" for a name it cannot parse, and
                                    // RemoveCertificate then removes nothing before the install.
                                    RemoveCertificate(ExtractValueByKey(cert.SubjectName.Name, "CN"), StoreName.Root);
                                    InstallCertificate(cert, StoreName.Root);
                                }
                                else
                                {
                                    if (!cert.HasPrivateKey)
                                    {
                                        RemoveCertificate(ExtractValueByKey(cert.SubjectName.Name, "CN"), StoreName.CertificateAuthority);
                                        InstallCertificate(cert, StoreName.CertificateAuthority);
                                    }
                                }
                                // Any keyed certificate becomes the binding certificate; if
                                // several have keys, the last one in collection order wins. A
                                // keyed self-issued certificate is installed in Root above and
                                // again in My below.
                                if (cert.HasPrivateKey)
                                {
                                    bindingCert = cert;
                                }
                            }
                            // When the bundle has no keyed certificate, bindingCert stays null and
                            // ConfigurePort throws on cert.Thumbprint; the outer catch reports
                            // that as an error.
                            if (bindingCert != null)
                            {
                                // The binding certificate goes to My, the store netsh searches
                                // when ConfigurePort leaves out certstorename.
                                RemoveCertificate(ExtractValueByKey(bindingCert.SubjectName.Name, "CN"), StoreName.My);
                                InstallCertificate(bindingCert, StoreName.My);
                            }
                        }
                    }
                    else
                    {
                        //Создание самоподписанного сертификата и установка его в хранилище
                        RemoveCertificate(argSubject, StoreName.My);
                        // Old certificates for the subject are cleared from all three stores
                        // first, since every run makes a new key pair and so a new thumbprint.
                        RemoveCertificate(argSubject, StoreName.CertificateAuthority);
                        RemoveCertificate(argSubject, StoreName.Root);
                        bindingCert = CreateSelfSignedCertificate(argSubject);
                        // Adding the new certificate to Root makes this machine trust the
                        // self-signed certificate.
                        InstallCertificate(bindingCert, StoreName.Root);
                    }
                    //Привязка сертификата к порту
                    ClearPort(argPort);
                    // Only the failure branch waits for a key; success prints its message and lets
                    // Main return.
                    if (ConfigurePort(bindingCert, argPort, argGuid))
                    {
                        Console.WriteLine("");
                        Console.WriteLine("НАСТРОЙКА ПОРТА " + argPort + " ЗАВЕРШЕНА УСПЕШНО");
                    }
                    else
                    {
                        Console.WriteLine("");
                        Console.WriteLine("НАСТРОЙКА ПОРТА " + argPort + " НЕ ВЫПОЛНЕНА");
                        Console.WriteLine("***** Нажмите любую клавишу ******");
                        Console.ReadKey();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("***** Ошибка: " + ex.Message);
                    Console.WriteLine("***** Нажмите любую клавишу ******");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Fallback values that Main copies in when an option is empty or -d is given. The GUID
        /// reaches netsh as the appid inside braces.
        /// </summary>
        public static string CERT_ROOT_NAME = "Promed Devices API CA"; //по умолчанию
        public static string CERT_SUBJECT_NAME = "Promed Devices API"; //по умолчанию
        public static string SSL_PORT = "8088"; //по умолчанию
        public static string API_GUID = "71b6940b-5f95-4934-88d3-60a29abf45e6"; //по умолчанию
       

        /// <summary>
        /// Returns the value for key from a name such as "CN=Host, O=Org, C=RU". First ", " becomes
        /// ",", then the string is split into parts on commas and each part on '='; for "CN" this
        /// gives "Host". A missing key gives "", and so does any exception: a part with no '='
        /// makes pair[1] go out of range, and a repeated key such as two OU parts makes
        /// ToDictionary throw. Keys keep any spaces around '=', so "CN = Host" would not match
        /// "CN".
        /// </summary>
        private static string ExtractValueByKey(string fullString, string key)
        {
            try
            {
                //Промед кладет в сертификат запятую с пробелом, для ideal пришлось убрать пробелы во избежание ошибок ниже
                fullString = fullString.Replace(", ", ",");
                
                // Splitting the full string by the delimiter ','. 
                var keyValuePairs = fullString.Split(',');

                // Creating a dictionary of key-value pairs. 
                var dictionary = keyValuePairs
                     .Select(value => value.Split('='))
                     .ToDictionary(
                        pair => pair[0],
                        pair => pair[1]);
                if (dictionary.ContainsKey(key))
                {
                    return dictionary[key];
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Removes from the LocalMachine store every certificate whose subject name contains
        /// subjectName; FindBySubjectName matches substrings, so "Host" also matches "Host2". An
        /// empty name returns at once, which is how an empty result from ExtractValueByKey turns
        /// into no removal.
        /// </summary>
        private static void RemoveCertificate(string subjectName, StoreName storName)
        {
            if (string.IsNullOrEmpty(subjectName))
            {
                return;
            }
            X509Store store = new X509Store(storName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // validOnly false also matches expired or untrusted certificates, so they are removed
            // as well.
            X509Certificate2Collection foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false);
            foreach (var cert in foundCerts)
            {
                Console.WriteLine("Сертификат " + cert.SubjectName.Name + " найден в хранилище сертификатов");
                store.Remove(cert);
                Console.WriteLine("Сертификат " + cert.SubjectName.Name +" удален");
            }
            store.Close();
        }

        /// <summary>
        /// Returns the first certificate in LocalMachine My whose subject name contains
        /// subjectName, or null if none matches, and prints which case occurred.
        /// </summary>
        private static X509Certificate2 FindCertificate(string subjectName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false);
            Console.WriteLine("Сертификат " + subjectName + (foundCerts.Count > 0 ? " найден" : " не найден") + " в хранилище сертификатов");
            store.Close();
            if (foundCerts.Count > 0)
            {
                return foundCerts[0];
            }
            return null;
        }

        /// <summary>
        /// Searches every subdirectory of rootPath for makecert.exe. It returns the folder of the
        /// first hit whose path contains both "bin" and "SDK" (case-sensitive), or "" if there is
        /// none. The enumeration order decides which of several matches wins, and a subfolder that
        /// cannot be read makes GetFiles throw.
        /// </summary>
        private static string FindSDK(string rootPath)
        {
            DirectoryInfo d = new DirectoryInfo(rootPath);
            FileInfo[] Files = d.GetFiles("makecert.exe", SearchOption.AllDirectories);
            string sdkdir = "";
            foreach (FileInfo file in Files)
            {
                if ((file.DirectoryName.Contains("bin")) && (file.DirectoryName.Contains("SDK")))
                {
                    sdkdir = file.DirectoryName;
                    break;
                }
            }
            return sdkdir;
        }

        /// <summary>
        /// Starts exePath with args in workPath, waits for it to exit and returns what it wrote to
        /// standard output; standard error is not captured.
        /// </summary>
        private static string Run(string exePath, string workPath, string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath, args);
            startInfo.WorkingDirectory = workPath;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process p = new Process();
            p.StartInfo = startInfo;
            p.Start();
            p.WaitForExit();
            return p.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Builds a certificate with the CertEnroll COM objects. With isRoot the key may only sign,
        /// and neither EKU nor SAN is added. Otherwise the key is a key-exchange key, the
        /// certificate gets the EKU and the SAN "localhost", and it is signed by rootcert. rootcert
        /// must then be non-null, or GetRawCertDataString throws. An empty rootName becomes
        /// subjectName, so the issuer and subject names match.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string subjectName, bool isRoot = false, string rootName = "", X509Certificate2 rootcert = null)
        {
            if (string.IsNullOrEmpty(rootName))
            {
                rootName = subjectName;
            }
             // Create Root then final, issued
            string strIssuerName = @"CN=" + rootName + @", O = Northwind LTD, L = Springfield, ST = Springfield Region, C = RU";
            CX500DistinguishedName dnIssuer = new CX500DistinguishedName();
            // The names are built as strings, so a subjectName containing a comma or another
            // name-syntax character changes how Encode splits the name.
            dnIssuer.Encode(strIssuerName, X500NameFlags.X500NameFlags_None);
            string strSubjectName = @"CN=" + subjectName + @", O = Northwind LTD, L = Springfield, ST = Springfield Region, C = RU";
            CX500DistinguishedName dnSubject = new CX500DistinguishedName();
            dnSubject.Encode(strSubjectName, X500NameFlags.X500NameFlags_None);

            CX509PrivateKey privateKey = new CX509PrivateKey();
            privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
            privateKey.MachineContext = true;
            privateKey.Length = 2048;
            if (isRoot)
            {
                privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
                privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_SIGNING_FLAG;
            }
            else
            {
                privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
                privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_USAGES_NONE;
            }
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            // Create generates the key pair, so provider, context, length, spec, usage and export
            // policy must all be set before this call.
            privateKey.Create();

            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(
            ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
            ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
            AlgorithmFlags.AlgorithmFlagsNone,
            "SHA256");

            CObjectId serverOid = new CObjectId();
            serverOid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            CObjectIds objectIds = new CObjectIds();
            objectIds.Add(serverOid);
            var ekuExt = new CX509ExtensionEnhancedKeyUsage();
            ekuExt.InitializeEncode(objectIds);

            CX509CertificateRequestCertificate certificateRequest = new CX509CertificateRequestCertificate();
            certificateRequest.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
            certificateRequest.Subject = dnSubject;
            certificateRequest.Issuer = dnIssuer;
            // Starting validity a day early means a machine whose clock runs less than a day
            // behind still accepts the certificate; validity ends ten years after now.
            certificateRequest.NotBefore = DateTime.Now.AddDays(-1);
            certificateRequest.NotAfter = DateTime.Now.AddYears(10);
            if (!isRoot)
            {
                certificateRequest.X509Extensions.Add((CX509Extension)ekuExt);
            }
            certificateRequest.HashAlgorithm = hashobj;

            if (!isRoot)
            {
                var altSubjectName = new CAlternativeName();
                altSubjectName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, "localhost");
                var altSubjectNameExt = new CAlternativeNames();
                altSubjectNameExt.Add(altSubjectName);
                var altExt = new CX509ExtensionAlternativeNames();
                altExt.InitializeEncode(altSubjectNameExt);
                certificateRequest.X509Extensions.Add((CX509Extension)altExt);

                var signerRoot = new CSignerCertificate();
                // The signer is loaded in machine context from rootcert's hex DER, so the root's
                // private key must be reachable in the machine key store; VerifyAllowUI permits a
                // prompt if that key needs one.
                signerRoot.Initialize(true, X509PrivateKeyVerify.VerifyAllowUI, EncodingType.XCN_CRYPT_STRING_HEX, rootcert.GetRawCertDataString());
                certificateRequest.SignerCertificate = signerRoot;
            }
            
            certificateRequest.Encode();

            
            CX509Enrollment enrollment = new CX509Enrollment();
            enrollment.InitializeFromRequest(certificateRequest);
            enrollment.CertificateFriendlyName = subjectName;

            string csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // For a CX509CertificateRequestCertificate the request is already the signed
            // certificate, so passing it back to InstallResponse installs it.
            // AllowUntrustedCertificate lets an untrusted or self-signed result through, and
            // get_Certificate then returns it as base64 DER.
            enrollment.InstallResponse(
                InstallResponseRestrictionFlags.AllowUntrustedCertificate,
                csr,
                EncodingType.XCN_CRYPT_STRING_BASE64, "");
            string certData = enrollment.get_Certificate(EncodingType.XCN_CRYPT_STRING_BASE64);

            // The object is built from DER bytes alone, so it carries no private key; the empty
            // password and the flags have effect only for PFX input.
            return new X509Certificate2(Convert.FromBase64String(certData), "", X509KeyStorageFlags.Exportable);
        }

         /// <summary>
         /// Creates a self-signed server certificate for subjectName with a 2048-bit exportable
         /// machine key, a SHA256 signature, the server-authentication EKU and the SAN "localhost".
         /// </summary>
         private static X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            // Issuer and subject are the same name, and with no SignerCertificate set, Encode
            // signs the certificate with its own key.
            string strIssuerName = @"CN=" + subjectName + @", O = Northwind LTD, L = Springfield, ST = Springfield Region, C = RU";
            CX500DistinguishedName dnIssuer = new CX500DistinguishedName();
            dnIssuer.Encode(strIssuerName, X500NameFlags.X500NameFlags_None);
            string strSubjectName = @"CN=" + subjectName + @", O = Northwind LTD, L = Springfield, ST = Springfield Region, C = RU";
            CX500DistinguishedName dnSubject = new CX500DistinguishedName();
            dnSubject.Encode(strSubjectName, X500NameFlags.X500NameFlags_None);

            CX509PrivateKey privateKey = new CX509PrivateKey();
            privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
            privateKey.MachineContext = true;
            privateKey.Length = 2048;
            privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            // This key allows all usages, unlike the leaf key in CreateCertificate, because this
            // one key both signs the certificate and serves the TLS endpoint.
            privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;

            privateKey.Create();

            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(
            ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
            ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
            AlgorithmFlags.AlgorithmFlagsNone,
            "SHA256");

            CObjectId serverOid = new CObjectId();
            serverOid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            CObjectIds objectIds = new CObjectIds();
            objectIds.Add(serverOid);
            var ekuExt = new CX509ExtensionEnhancedKeyUsage();
            ekuExt.InitializeEncode(objectIds);

            CX509CertificateRequestCertificate certificateRequest = new CX509CertificateRequestCertificate();
            certificateRequest.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
            certificateRequest.Subject = dnSubject;
            certificateRequest.Issuer = dnIssuer;
            certificateRequest.NotBefore = DateTime.Now.AddDays(-1);
            certificateRequest.NotAfter = DateTime.Now.AddYears(10);
            certificateRequest.HashAlgorithm = hashobj;
            certificateRequest.X509Extensions.Add((CX509Extension)ekuExt);

            var altSubjectName = new CAlternativeName();
            altSubjectName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, "localhost");
            var altSubjectNameExt = new CAlternativeNames();
            altSubjectNameExt.Add(altSubjectName);
            var altExt = new CX509ExtensionAlternativeNames();
            altExt.InitializeEncode(altSubjectNameExt);
            certificateRequest.X509Extensions.Add((CX509Extension)altExt);
            
            certificateRequest.Encode();

            CX509Enrollment enrollment = new CX509Enrollment();
            enrollment.InitializeFromRequest(certificateRequest);
            enrollment.CertificateFriendlyName = subjectName;

            string csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            enrollment.InstallResponse(
                InstallResponseRestrictionFlags.AllowUntrustedCertificate,
                csr,
                EncodingType.XCN_CRYPT_STRING_BASE64, "");
            string certData = enrollment.get_Certificate(EncodingType.XCN_CRYPT_STRING_BASE64);

            // As in CreateCertificate, HasPrivateKey is false on the result, so InstallCertificate
            // skips its Mono.Security key import for this certificate.
            return new X509Certificate2(Convert.FromBase64String(certData), "", X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Adds cert to the LocalMachine store storName and prints a confirmation. For a keyed
        /// certificate it also imports the certificate with its RSA key into the Mono.Security
        /// store, mapping Root to "Trust", CertificateAuthority to "CA" and other stores to their
        /// enum name, e.g. My to "My". A non-RSA key makes the cast throw.
        /// </summary>
        private static void InstallCertificate(X509Certificate2 cert, StoreName storName)
        {
            X509Store store = new X509Store(storName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
            // Mono's X509Store.Add keeps only the certificate: Mono.Security's store of the same name takes its key.
            if (cert.HasPrivateKey)
                Mono.Security.X509.X509StoreManager.LocalMachine.Open(storName == StoreName.Root ? "Trust" : storName == StoreName.CertificateAuthority ? "CA" : storName.ToString(), true)
                    .Import(new Mono.Security.X509.X509Certificate(cert.RawData) { RSA = (System.Security.Cryptography.RSA)cert.PrivateKey });
            Console.WriteLine("Сертификат " + cert.SubjectName.Name + " установлен в хранилище сертификатов " + storName.ToString() + " компьютера");
        }        

        private static void ClearPort(string port)
        {
            string args = "http delete sslcert ipport=0.0.0.0:" + port;

            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", args);
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = startInfo;
            p.Start();
            p.WaitForExit();
            string result = p.StandardOutput.ReadToEnd();
            Console.WriteLine(result);

            if ((!result.ToLower().Contains("ошибка")) && (!result.ToLower().Contains("error")))
            {
                Console.WriteLine("Привязка сертификата к порту " + port + " удалена");
            }

        }

        private static bool ConfigurePort(X509Certificate2 cert, string port, string guid, bool isMy=true)
        {
            string args = "http add sslcert ipport=0.0.0.0:" + port + (isMy? "":" certstorename=Root") + " appid={" + guid + "} certhash=" + cert.Thumbprint;
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", args);
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = startInfo;
            p.Start();
            p.WaitForExit();
            string result = p.StandardOutput.ReadToEnd();
            Console.WriteLine(result);
            if ((!result.ToLower().Contains("ошибка")) && (!result.ToLower().Contains("error")))
            {
                Console.WriteLine("Порт " + port + " настроен для использования с сертификатом " + cert.Subject + ", имеющим отпечаток " + cert.Thumbprint + " для приложения с guid " + guid);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
