using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MinoTia.HL7.ITS.Extension.EIS
{
    /// <summary>
    /// An entity known in a domain, with its traits.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class Entity
    {
        [DataMember]
        public string DomainIdentifier { get; set; }

        [DataMember]
        public string EntityTypeIdentifier { get; set; }

        [DataMember]
        public string Identifier { get; set; }

        /// <summary>
        /// A trait can appear more than once, with one item per value, as with two GivenName
        /// values.
        /// </summary>
        [DataMember]
        public TraitList TraitList { get; set; }
    }

    /// <summary>
    /// Serialized as a list whose elements are named Trait, not as an object with members.
    /// </summary>
    [CollectionDataContract(Namespace = "urn://EISDataContracts", ItemName = "Trait")]
    public class TraitList : List<Trait>
    {
    }

    /// <summary>
    /// One value of a trait; a UID value is written root:extension.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class Trait
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// A rule of the link algorithm: LinkType is LINK or CONFLICT, ConditionOperator AND or OR.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class LinkTrait
    {
        /// <summary>
        /// The service assigns this number when the rule is added, and the rule is later read,
        /// modified and deleted by it.
        /// </summary>
        [DataMember]
        public int LinkTraitIdentifier { get; set; }

        [DataMember]
        public string TraitIdentifier { get; set; }

        /// <summary>
        /// Holds the root that the rule works under, such as 1.2 for UID values; a UID rule without
        /// it is refused.
        /// </summary>
        [DataMember]
        public string Detail { get; set; }

        /// <summary>
        /// Names a registered matching function, such as exact_match.
        /// </summary>
        [DataMember]
        public string Match { get; set; }

        [DataMember]
        public string EntityTypeIdentifier { get; set; }

        [DataMember]
        public string LinkType { get; set; }

        [DataMember]
        public string ConditionOperator { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class SupportDomain
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class SupportedEntityClassifier
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public List<string> EntityTypeIdentifiers { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class SupportedTrait
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
