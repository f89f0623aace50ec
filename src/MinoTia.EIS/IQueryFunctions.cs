/*
 * Defines the WCF contract for reading entities: by natural key, by trait values with or without
 * paging, by link, by type and domain, and by a list of identifiers. It also lists the catalogues
 * of domains, entity-type classifiers and trait definitions. The catalogue operations declare only
 * UnexpectedError. Every entity lookup also declares NullMethodeParameterOrNoValueStored and
 * DomainIdentifierDoesNotExist.
 */
using System.Collections.Generic;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS
{
    [ServiceContract]
    public interface IQueryFunctions
    {
        /// <summary>
        /// Only GetInformationForEntity and the two FindEntitiesByTrait operations declare
        /// EntityTypeIdentifierDoesNotExist.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        Entity GetInformationForEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier);

        /// <summary>
        /// TraitListInput holds the pairs to match, and TraitListOutputIdentifiers holds the traits
        /// to return with each entity.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> FindEntitiesByTrait(TraitList TraitListInput, List<string> TraitListOutputIdentifiers,
            List<string> DomainIdentifiers, List<string> EntityTypeIdentifiers);

        /// <summary>
        /// Paging state goes in as lastIndexes and comes back as lastIndexesResult, an out
        /// parameter that WCF returns in the response alongside the list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> FindEntitiesByTraitWithPaging(TraitList TraitListInput, List<string> TraitListOutputIdentifiers,
            List<string> DomainIdentifiers, List<string> EntityTypeIdentifiers, string lastIndexes, int pageCount,
            out string lastIndexesResult);

        /// <summary>
        /// Names the starting entity by domain, type and identifier and narrows the linked entities
        /// to a list of domains.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> ListLinkedEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier,
            List<string> domainIdentifiers);

        /// <summary>
        /// status is an HL7 CE coded value rather than a plain string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> ListEntitiesByEntityTypeAndDomain(string domainIdentifier, string entityTypeIdentifier,
            List<string> traitIdentifiers, HL7.ITS.CE status);

        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        List<SupportDomain> ListSupportedDomains();

        /// <summary>
        /// Takes a list of classifiers to restrict the catalogue.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        List<SupportedEntityClassifier> ListSupportedEntityTypesClassifiers(List<string> listOfEntitiesTypesClassifier);

        /// <summary>
        /// Takes a list of trait identifiers to restrict the definitions returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        List<SupportedTrait> ListTraitDefinitions(List<string> listOfTraitsIdentifiers);

        /// <summary>
        /// One entity type and one domain apply to every identifier in the list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(UnexpectedError))]
        List<Entity> FindEntitiesById(List<string> entityIdentifiers, string entityTypeIdentifier, string domainIdentifier,
            List<string> traitListOutputIdentifiers);
    }
}
