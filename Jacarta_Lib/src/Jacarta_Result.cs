/*
 * Holds the result and reply types. Jacarta_Result and its token and certificate classes are data
 * contracts. The four plain classes are Newtonsoft.Json targets whose property names match the
 * keys the bridge code builds, such as Errfunc for the "Error func" line.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Jacarta_Lib
{
    [DataContract]
    public class Jacarta_Result
    {
        /// <summary>
        /// 2 on success. On failure it is the reply's numeric Result, 0 when Result is missing, or
        /// 1 when it is not a number or an exception was caught.
        /// </summary>
        [DataMember]
        public int resultCode { get; set; }
        /// <summary>
        /// 0 on success, 1 on any failure.
        /// </summary>
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        /// <summary>
        /// tokens and certificates are public fields, not properties. The bridge methods start both
        /// as empty lists.
        /// </summary>
        [DataMember]
        public List<Jacarta_Token> tokens;
        [DataMember]
        public List<Jacarta_Certificate> certificates;
        /// <summary>
        /// Holds the signature from signDocumentRaw and the request file name from generateKey.
        /// </summary>
        [DataMember]
        public string signature { get; set; }
    }

    [DataContract]
    public class Jacarta_Token
    {
        [DataMember]
        public string slotDescription { get; set; }
        [DataMember]
        public string tokenManufacturerId { get; set; }
        [DataMember]
        public string tokenModel { get; set; }
        [DataMember]
        public string serialNumber { get; set; }
        [DataMember]
        public string label { get; set; }
    }

    [DataContract]
    public class Jacarta_Certificate
    {
        [DataMember]
        public string label { get; set; }
        [DataMember]
        public string hash { get; set; }
        [DataMember]
        public string cert_base64 { get; set; }
        [DataMember]
        public string key { get; set; }
    }

    public class Jacarta_OneCertificate
    {
        public string Result { get; set; }
        public string Error { get; set; }
        public string RawCert64Coded { get; set; }
    }

    public class Jacarta_Signature
    {
        public string Result { get; set; }
        public string Error { get; set; }
        public string SignedData { get; set; }
    }

    public class Jacarta_Error
    {
        public string Result { get; set; }
        public string Error { get; set; }
        public string Errfunc { get; set; }
    }

    public class Jacarta_CSR_File
    {
        public string Result { get; set; }
        public string Error { get; set; }
        public string CertQueryFileName { get; set; }
    }
}
