/*
 * Runs the SSLConsole program's private static methods through reflection, captures what they
 * print, and then inspects the LocalMachine certificate stores and the listener directory that the
 * runs changed. The static constructor puts the netsh directory at the front of PATH before any
 * test runs, so the program's netsh calls resolve there first. These stores and files persist
 * across tests and runs, so each test uses its own port: 8088, 18446, 18447 or 18448. PFX runs go
 * through a separate application domain, because only its own configuration file can supply the
 * pfx and password settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    // SSLConsole's jobs that end without a key press, run through its Program; netsh is stubs/netsh.
    public class SSLConsoleTests
    {
        const string Guid = "0f8fad5b-d9cb-469f-a165-70867728950e";
        /// <summary>
        /// Type.GetType returns null if the SSLConsole assembly cannot be loaded, and every later
        /// reflective call would then fail.
        /// </summary>
        static readonly Type Program = Type.GetType("SSLConsole.Program, SSLConsole");
        /// <summary>
        /// Two levels above the output directory; both the netsh path and SSLConsole.pfx are
        /// resolved from here.
        /// </summary>
        static readonly string Tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        /// <summary>
        /// Bound reads &lt;port&gt;.cer from this per-user directory and expects a matching
        /// &lt;port&gt;.pvk beside it.
        /// </summary>
        static readonly string Listener = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        static SSLConsoleTests()
        {
            // The colon is the Unix PATH separator; prepending puts this netsh ahead of any other.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Tests, "..", "stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        static object Call(string method, params object[] args) =>
            Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Console.Out is restored in finally, so an exception from the invoked method cannot leave
        /// later tests writing into this buffer.
        /// </summary>
        static string Output(out object result, string method, params object[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { result = Call(method, args); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>
        /// Wrapping args in an object array passes the string array as Main's single parameter
        /// instead of spreading it as params.
        /// </summary>
        static string Main(params string[] args) => Output(out _, "Main", new object[] { args });

        static X509Certificate2Collection Store(StoreName name, string subject)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // FindBySubjectName matches substrings, and validOnly false keeps untrusted
            // self-signed certificates in the result.
            try { return store.Certificates.Find(X509FindType.FindBySubjectName, subject, false); }
            finally { store.Close(); }
        }

        static X509Certificate2 Bound(string port, StoreName name = StoreName.My)
        {
            var cert = new X509Certificate2(Path.Combine(Listener, port + ".cer"));
            Assert.True(File.Exists(Path.Combine(Listener, port + ".pvk")));
            // Indexing [0] throws when the store lacks the certificate written for the port, so
            // this also asserts that the bound certificate is installed.
            return Store(name, cert.GetNameInfo(X509NameType.SimpleName, false)).Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)[0];
        }

        // Runs Program's Main in its own domain whose App.config names the PFX and its password.
        static void MainWithPfx(string pfx, string password, params string[] args)
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key=\"pfx\" value=\"" + pfx + "\" /><add key=\"password\" value=\"" + password + "\" /></appSettings></configuration>");
            // The new domain shares the base directory but reads the temporary file as its
            // App.config; it is unloaded and the file deleted even if the program throws.
            var domain = AppDomain.CreateDomain("pfx", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try { domain.ExecuteAssembly(Program.Assembly.Location, args); }
            finally { AppDomain.Unload(domain); File.Delete(config); }
        }

        [Fact]
        public void DefaultMakesCertificateBoundToPort8088()
        {
            Assert.Contains("НАСТРОЙКА ПОРТА 8088 ЗАВЕРШЕНА УСПЕШНО", Main("-d"));
            var cert = Bound("8088");
            Assert.Equal("CN=Promed Devices API, O=Northwind LTD, L=Springfield, S=Springfield Region, C=RU", cert.Subject);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(2048, cert.PublicKey.Key.KeySize);
            // The generated certificate must also be trusted as a root exactly once.
            Assert.Single(Store(StoreName.Root, "Promed Devices API").Find(X509FindType.FindByThumbprint, cert.Thumbprint, false));
        }

        [Fact]
        public void SubjectPortAndGuidReplaceEarlierCertificateAndBinding()
        {
            Main("-s", "SSLConsole Test Host", "-p", "18446", "-g", Guid);
            // The same run is made twice, so the second one has an earlier binding to remove.
            string output = Main("-s", "SSLConsole Test Host", "-p", "18446", "-g", Guid);
            Assert.Contains("Привязка сертификата к порту 18446 удалена", output);
            Assert.Contains("для приложения с guid " + Guid, output);
            var cert = Bound("18446");
            Assert.StartsWith("CN=SSLConsole Test Host,", cert.Subject);
            Assert.True(cert.HasPrivateKey);
            // Single shows that the earlier certificate was replaced, not kept beside the new one.
            Assert.Single(Store(StoreName.My, "SSLConsole Test Host"));
            // The enhanced key usage must be TLS server authentication, and the subject
            // alternative name extension must be present.
            Assert.Equal("1.3.6.1.5.5.7.3.1", cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages[0].Value);
            Assert.NotNull(cert.Extensions["2.5.29.17"]);
        }

        [Fact]
        public void PfxCertificatesGoToRootCaAndMyAndKeyedOneIsBound()
        {
            MainWithPfx(Path.Combine(Tests, "SSLConsole.pfx"), "test", "-p", "18447");
            Assert.Single(Store(StoreName.Root, "SSLConsole Test Root CA"));
            Assert.Single(Store(StoreName.CertificateAuthority, "SSLConsole Test Issuing CA"));
            var cert = Bound("18447");
            Assert.Equal("CN=SSLConsole Test Server", cert.Subject);
            Assert.True(cert.HasPrivateKey);
        }

        [Fact]
        public void BindingFailsForCertificateNotInMyStore()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // First throws if the Root store holds no certificate apart from the program's own.
            var root = store.Certificates.Cast<X509Certificate2>().First(c => !c.Subject.Contains("SSLConsole") && !c.Subject.Contains("Promed"));
            store.Close();
            string output = Output(out object bound, "ConfigurePort", root, "18448", Guid, true);
            Assert.False((bool)bound);
            Assert.Contains("Error", output);
            Assert.False(File.Exists(Path.Combine(Listener, "18448.cer")));
        }

        [Fact]
        public void CommonNameIsReadFromDistinguishedName()
        {
            Assert.Equal("SSLConsole Test Server", Call("ExtractValueByKey", "O=Test, CN=SSLConsole Test Server", "CN"));
            Assert.Equal("", Call("ExtractValueByKey", "O=Test", "CN"));
            // A component without "=" makes the whole result empty, even though CN=A was found
            // earlier.
            Assert.Equal("", Call("ExtractValueByKey", "CN=A,broken", "CN"));
        }
    }
}
