/*
 * Result record made serializable by DataContractSerializer, with each of its three members marked
 * as data members so they are included in the serialized form.
 */
namespace BXPanel_Lib
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class BXPanel_Result
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int resultCode { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int errorCode { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string errorMessage { get; set; }
    }
}
