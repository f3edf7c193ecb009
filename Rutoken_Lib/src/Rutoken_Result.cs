/*
 * Serializable data contracts for the results of token calls. A Rutoken_Result carries the status
 * codes and message, and it can also carry lists of Rutoken_Token and Rutoken_Certificate entries
 * or a signature string. Each entry type holds only the values that a serializer copies.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Rutoken_Lib
{
    /// <summary>
    /// Result returned by every token call (Rutoken, RutokenCSP, CADESCOM). resultCode 2 with
    /// errorCode 0 means success; 0/1 is an unfinished operation, 1/1 a failure with errorMessage.
    /// </summary>
    [DataContract]
    public class Rutoken_Result
    {
        [DataMember]
        public int resultCode { get; set; }
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        /// <summary>
        /// This is a public field rather than a property, but it is still serialized because it
        /// carries [DataMember]. Like certificates below, it stays null until a caller assigns a
        /// list.
        /// </summary>
        [DataMember]
        public List<Rutoken_Token> tokens;
        [DataMember]
        public List<Rutoken_Certificate> certificates;
        [DataMember]
        public string signature { get; set; }
    }

    [DataContract]
    public class Rutoken_Token
    {
        [DataMember]
        public ulong slot { get; set; }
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
    public class Rutoken_Certificate
    {
        [DataMember]
        public string key_id { get; set; }
        [DataMember]
        public string label { get; set; }
        [DataMember]
        public DateTime date_beg { get; set; }
        [DataMember]
        public DateTime date_end { get; set; }
        [DataMember]
        public string hash { get; set; }
        [DataMember]
        public string cert_base64 { get; set; }
    }
}
