// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI (System.Security.dll):
// Mono's SelectFromCollection throws NotImplementedException and a service has no desktop for the
// dialog. PC_C_Lib compiles this file in place of System.Security's type. It picks as a user
// would: the first certificate of the collection that has a private key; an empty collection when
// there is none (the same as a cancelled dialog).
namespace System.Security.Cryptography.X509Certificates
{
    internal enum X509SelectionFlag
    {
        SingleSelection = 0,
        MultiSelection = 1
    }

    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection result = new X509Certificate2Collection();
            foreach (X509Certificate2 certificate in certificates)
            {
                if (certificate.HasPrivateKey)
                {
                    result.Add(certificate);
                    break;
                }
            }
            return result;
        }
    }
}
