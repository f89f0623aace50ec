using System.Runtime.Serialization;

namespace MinoTia.HL7.ITS
{
    /// <summary>
    /// HL7 coded element; the entity status filter reads its code ("active" or "inactive").
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class CE
    {
        [DataMember]
        public string code { get; set; }
    }
}
