/*
 * Defines the WCF service contract for changing entities: creating them, activating and
 * inactivating, merging and undoing merges, linking and unlinking two entities, and replacing
 * trait values. Each operation lists as FaultContract the detail types that the service metadata
 * describes to clients as typed SOAP faults.
 */
using System;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS
{
    [ServiceContract]
    public interface IEntityManagement
    {
        /// <summary>
        /// Only CreateEntity and UpdateTraitValues declare NullMethodeParameterOrNoValueStored,
        /// EntityTypeIdentifierDoesNotExist and TraitNotAssignedToEntityType. CreateEntity also
        /// returns a string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitNotAssignedToEntityType))]
        string CreateEntity(Entity entity);

        /// <summary>
        /// The single-entity operations name the entity by domain, entity type and identifier, and
        /// declare only UnexpectedError and DomainIdentifierDoesNotExist.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void InactivateEntity(String domainIdentifier, String entityTypeIdentifier, String entityIdentifier);

        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void ActivateEntity(String domainIdentifier, String entityTypeIdentifier, String entityIdentifier);

        /// <summary>
        /// Target and deprecated entity share one domain and entity type. InactivateRequest is
        /// passed along with the pair.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void MergeEntities(String domainIdentifier, String entityTypeIdentifier,
            String targetEntityIdentifier, String deprecatedEntityIdentifier, Boolean InactivateRequest);

        /// <summary>
        /// UndoMergeEntities and UnMergeEntities take the same pair of entities within one domain
        /// and type. Both return a string, and only UnMergeEntities also takes InactivateRequest.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        String UndoMergeEntities(String domainIdentifier, String entityTypeIdentifier, String firstEntityIdentifier, String secondEntityIdentifier);

        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        String UnMergeEntities(String domainIdentifier, String entityTypeIdentifier,
            String firstEntityIdentifier, String secondEntityIdentifier, Boolean InactivateRequest);

        /// <summary>
        /// Each side carries its own domain, type and identifier, so a link can join entities of
        /// different domains and types.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void LinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier, String firstEntityIdentifier,
            String secondDomainIdentifier, String secondEntityTypeIdentifier, String secondEntityIdentifier);

        /// <summary>
        /// UnlinkEntities names both sides in the same way as LinkEntities.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void UnlinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier, String firstEntityIdentifier,
            String secondDomainIdentifier, String secondEntityTypeIdentifier, String secondEntityIdentifier);

        /// <summary>
        /// Declares the same five faults as CreateEntity but returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(NullMethodeParameterOrNoValueStored))]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        [FaultContract(typeof(TraitNotAssignedToEntityType))]
        void UpdateTraitValues(Entity entity);
    }
}
