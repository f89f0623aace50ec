/*
 * Fault detail contracts that services put into FaultException<T>, so clients receive a typed
 * error. They share one data contract namespace and carry their values only through DataMember
 * properties. Four of them derive from FunctionForMatchFault and inherit its two members, and
 * NoNotification has no members at all, serving as a marker.
 */
using System.Runtime.Serialization;

namespace MinoTia.EIS.FaultContracts
{
    // The details of the service's faults: each keeps the arguments it was made with.

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class UnexpectedError
    {
        public UnexpectedError(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Only DataMember properties cross the wire; DataContractSerializer runs no constructor
        /// when reading a fault back, so values come solely from the message.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class EntityTypeIdentifierDoesNotExist
    {
        /// <summary>
        /// The only argument names the entity type that was not found.
        /// </summary>
        public EntityTypeIdentifierDoesNotExist(string entityTypeIdentifier)
        {
            EntityTypeIdentifier = entityTypeIdentifier;
        }

        [DataMember]
        public string EntityTypeIdentifier { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class NullMethodeParameterOrNoValueStored
    {
        /// <summary>
        /// Holds just the name of the parameter concerned, not its value.
        /// </summary>
        public NullMethodeParameterOrNoValueStored(string parameterName)
        {
            ParameterName = parameterName;
        }

        [DataMember]
        public string ParameterName { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class DomainIdentifierDoesNotExist
    {
        public DomainIdentifierDoesNotExist(string domainIdentifier)
        {
            DomainIdentifier = domainIdentifier;
        }

        [DataMember]
        public string DomainIdentifier { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class TraitIdentifierDoesNotExist
    {
        public TraitIdentifierDoesNotExist(string traitIdentifier)
        {
            TraitIdentifier = traitIdentifier;
        }

        [DataMember]
        public string TraitIdentifier { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class TraitNotAssignedToEntityType
    {
        /// <summary>
        /// Holds only the entity type identifier, not the trait.
        /// </summary>
        public TraitNotAssignedToEntityType(string entityTypeIdentifier)
        {
            EntityTypeIdentifier = entityTypeIdentifier;
        }

        [DataMember]
        public string EntityTypeIdentifier { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class LinkTraitAlreadyAssignedToEntityType
    {
        public LinkTraitAlreadyAssignedToEntityType(string message, string traitIdentifier, string entityTypeIdentifier)
        {
            Message = message;
            TraitIdentifier = traitIdentifier;
            EntityTypeIdentifier = entityTypeIdentifier;
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string TraitIdentifier { get; set; }

        [DataMember]
        public string EntityTypeIdentifier { get; set; }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class LinkTraitDoesNotExists
    {
        /// <summary>
        /// Unlike the other identifiers, this one is an int.
        /// </summary>
        public LinkTraitDoesNotExists(string message, int linkTraitIdentifier)
        {
            Message = message;
            LinkTraitIdentifier = linkTraitIdentifier;
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public int LinkTraitIdentifier { get; set; }
    }

    /// <summary>
    /// A fault about the match function of the given name.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class FunctionForMatchFault
    {
        /// <summary>
        /// Base of the four match function faults below, holding the members they share.
        /// </summary>
        public FunctionForMatchFault(string message, string functionName)
        {
            Message = message;
            FunctionName = functionName;
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string FunctionName { get; set; }
    }

    /// <summary>
    /// Each subclass repeats DataContract, because that attribute is not inherited; each is then
    /// its own fault type that an operation can list.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class FunctionForMatchUnknown : FunctionForMatchFault
    {
        public FunctionForMatchUnknown(string message, string functionName) : base(message, functionName)
        {
        }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class FunctionForMatchDoesNotExists : FunctionForMatchFault
    {
        public FunctionForMatchDoesNotExists(string message, string functionName) : base(message, functionName)
        {
        }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class FunctionForMatchAlreadyExists : FunctionForMatchFault
    {
        public FunctionForMatchAlreadyExists(string message, string functionName) : base(message, functionName)
        {
        }
    }

    [DataContract(Namespace = "urn://EISDataContracts")]
    public class FunctionForMatchIsInUseByLinkAlgorithm : FunctionForMatchFault
    {
        public FunctionForMatchIsInUseByLinkAlgorithm(string message, string functionName) : base(message, functionName)
        {
        }
    }

    /// <summary>
    /// Raised by a back end whose call changed nothing stored: the caller then sends no notification.
    /// </summary>
    [DataContract(Namespace = "urn://EISDataContracts")]
    public class NoNotification
    {
    }
}
