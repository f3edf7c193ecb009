// Stand-in for Windows' netsh, only "http add sslcert" and "http delete sslcert", which bind a
// certificate to an SSL port. Mono's HTTPS listener takes the certificate of port P from
// ~/.config/.mono/httplistener/P.cer and P.pvk, so "add" finds the certificate by its hash in
// Mono's LocalMachine store and hands it with its key to Debian's httpcfg, which writes them;
// "delete" removes them with httpcfg. Answers are netsh's English texts; failures name "Error".
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

static class Netsh
{
    static int Main(string[] args)
    {
        // Unlike netsh, keyword names are matched only in full; each argument after the third is
        // split at its first '=' into a lowercased name and a value.
        var param = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2))
            .ToDictionary(a => a[0].ToLowerInvariant(), a => a.Length > 1 ? a[1] : "");
        // Real netsh also accepts hostnameport= and ccs= bindings, but this stub needs ipport.
        if (args.Length < 3 || args[0] != "http" || args[2] != "sslcert" || !param.ContainsKey("ipport"))
        {
            Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
            return 1;
        }
        // Only the part after the last colon is kept, so the IP address is dropped and every
        // address shares one binding per port; netsh keys each binding by its IP:port pair.
        string port = param["ipport"].Substring(param["ipport"].LastIndexOf(':') + 1);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
        if (args[1] == "delete")
        {
            if (!File.Exists(Path.Combine(dir, port + ".cer")))
                return Fail("SSL Certificate deletion failed, Error: 2\nThe system cannot find the file specified.");
            Httpcfg("-del -port " + port);
            Console.WriteLine("\nSSL Certificate successfully deleted\n");
            return 0;
        }
        if (args[1] != "add")
            return Fail("The following command was not found: " + string.Join(" ", args) + ".");
        // The appid has to parse as a GUID but is not stored, whereas netsh keeps it with the
        // binding.
        if (!param.TryGetValue("certhash", out string hash) || !param.TryGetValue("appid", out string appid) || !Guid.TryParse(appid, out _))
            return Fail("SSL Certificate add failed, Error: 87\nThe parameter is incorrect.");
        if (File.Exists(Path.Combine(dir, port + ".cer")))
            return Fail("SSL Certificate add failed, Error: 183\nCannot create a file when that file already exists.");

        var storeName = param.TryGetValue("certstorename", out string name) && name.Equals("Root", StringComparison.OrdinalIgnoreCase) ? StoreName.Root : StoreName.My;
        var store = new X509Store(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var cert = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false).Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
        store.Close();
        if (cert == null)
            return Fail("SSL Certificate add failed, Error: 1312\nA specified logon session does not exist. It may already have been terminated.");

        string p12 = Path.GetTempFileName(), password = Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(p12, cert.Export(X509ContentType.Pkcs12, password));
            string output = Httpcfg("-add -port " + port + " -p12 " + p12 + " -pwd " + password);
            if (!File.Exists(Path.Combine(dir, port + ".pvk")))
                return Fail("SSL Certificate add failed, Error: 1312\n" + output);
        }
        finally
        {
            File.Delete(p12);
        }
        Console.WriteLine("\nSSL Certificate successfully added\n");
        return 0;
    }

    static int Fail(string text)
    {
        Console.WriteLine("\n" + text + "\n");
        return 1;
    }

    static string Httpcfg(string arguments)
    {
        var p = Process.Start(new ProcessStartInfo("httpcfg", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
