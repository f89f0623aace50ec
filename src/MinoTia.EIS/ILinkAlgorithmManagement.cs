/*
 * Defines the WCF contract for maintaining the link algorithm: its LinkTrait rules, the named
 * match functions those rules may use, and queries for conflicting entities. Function errors are
 * split by case. FunctionForMatchUnknown belongs to the operations that take a rule. The faults
 * for a missing, existing or in-use function belong to inserting and deleting functions.
 */
using System.Collections.Generic;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS
{
    [ServiceContract]
    public interface ILinkAlgorithmManagement
    {
        /// <summary>
        /// Returns an int, and DeleteTraitFromLinkAlgorithm and GetLinkTrait address a rule by an
        /// int identifier.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitNotAssignedToEntityType))]
        [FaultContract(typeof(LinkTraitAlreadyAssignedToEntityType))]
        [FaultContract(typeof(FunctionForMatchUnknown))]
        [FaultContract(typeof(UnexpectedError))]
        int AddTraitToLinkAlgorithm(LinkTrait linkTrait);

        /// <summary>
        /// Besides a fault for an unknown function, DeleteFunction declares one for a function
        /// still used by the link algorithm.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(FunctionForMatchDoesNotExists))]
        [FaultContract(typeof(FunctionForMatchIsInUseByLinkAlgorithm))]
        [FaultContract(typeof(UnexpectedError))]
        void DeleteFunction(string functionName);

        /// <summary>
        /// Declares LinkTraitDoesNotExists for an identifier that names no rule.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LinkTraitDoesNotExists))]
        [FaultContract(typeof(UnexpectedError))]
        void DeleteTraitFromLinkAlgorithm(int linkTraitIdentifier);

        /// <summary>
        /// GetAllFunctions and GetAllLinkTraits take no arguments and declare only UnexpectedError.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        List<string> GetAllFunctions();

        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        List<LinkTrait> GetAllLinkTraits();

        /// <summary>
        /// Takes the same int identifier as DeleteTraitFromLinkAlgorithm and declares the same
        /// faults.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LinkTraitDoesNotExists))]
        [FaultContract(typeof(UnexpectedError))]
        LinkTrait GetLinkTrait(int linkTraitIdentifier);

        /// <summary>
        /// InsertFunction declares both FunctionForMatchDoesNotExists and
        /// FunctionForMatchAlreadyExists.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(FunctionForMatchDoesNotExists))]
        [FaultContract(typeof(FunctionForMatchAlreadyExists))]
        [FaultContract(typeof(UnexpectedError))]
        void InsertFunction(string functionName);

        /// <summary>
        /// Takes the whole LinkTrait rather than an identifier. It declares every fault of
        /// AddTraitToLinkAlgorithm plus LinkTraitDoesNotExists.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitNotAssignedToEntityType))]
        [FaultContract(typeof(LinkTraitDoesNotExists))]
        [FaultContract(typeof(LinkTraitAlreadyAssignedToEntityType))]
        [FaultContract(typeof(FunctionForMatchUnknown))]
        [FaultContract(typeof(UnexpectedError))]
        void ModifyTraitFromLinkAlgorithm(LinkTrait linkTrait);

        /// <summary>
        /// Names one entity by domain, type and identifier and narrows the result to a list of
        /// domains.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> ListConflictingEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers);

        /// <summary>
        /// The data contract serializer sends a Dictionary&lt;Entity, Entity&gt; as a list of
        /// key/value entries.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        Dictionary<Entity, Entity> ListConflicts(List<string> domainIdentifiers, string entityTypeIdentifier, List<string> traitListOutputIdentifiers);
    }
}
