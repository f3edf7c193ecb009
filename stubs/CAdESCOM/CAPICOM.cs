// Stand-in for the CAPICOM part of CryptoPro's CAdESCOM COM server: the parent interfaces that
// CADESCOM_Lib's own CAPICOM declarations name and nobody declares, and the classes behind them
// (certificate collection, private key). Included into CADESCOM_Lib's build; the store and
// signing classes are in CAdESCOM.cs beside this file.
using System.Collections;
using System.Collections.Generic;

namespace CAPICOM
{
    public interface IStore { }
    public interface IStore2 { }
    public interface ICertificate { }
    public interface ISigner { }
    public interface ISigner2 { }
    public interface ISignedData { }

    /// <summary>Certificates of a store</summary>
    public class Certificates : ICertificates
    {
        readonly List<object> items;
        public Certificates(IEnumerable<object> items) { this.items = new List<object>(items); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>The private key of a certificate: its key container</summary>
    public class PrivateKey
    {
        public string UniqueContainerName { get; set; }
        public CAPICOM_PROV_TYPE ProviderType { get; set; }
    }
}
