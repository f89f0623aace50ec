using System;
using System.Collections.Generic;
using System.Linq;

using System.ServiceModel.Channels;
using System.ServiceModel;



using MinoTia.EIS.Cache;
using MinoTia.EIS.ServiceGenericImplementation;

using MinoTia.Security.Audit;
using MinoTia.EIS.FaultContracts;


using System.Reflection;
using System.Data;

using TraitList = MinoTia.HL7.ITS.Extension.EIS.TraitList;
using Entity = MinoTia.HL7.ITS.Extension.EIS.Entity;
using MinoTia.Tracing;

namespace MinoTia.EIS
{
  /// <summary>
  /// Implementation of the interface IQueryFunctions
  /// </summary>
  
  [ServiceBehavior(IgnoreExtensionDataObject = true, InstanceContextMode = InstanceContextMode.PerSession,
    ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
  public class QueryFunctionsImpl : IQueryFunctions
  {
    #region static constructor
    /// <summary>
    /// The static constructor runs once per AppDomain, before the first instance of this
    /// per-session WCF service is built. Every operation below reads the reference tables in
    /// DTOCache, so loading them here means the first request does not have to.
    /// </summary>
    static QueryFunctionsImpl()
    {
      // The start time is taken before the entry trace so that the exit trace can report the
      // elapsed time of the whole block, tracing included.
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // Loading only when the cache is not yet loaded avoids reloading reference data that other
        // code has already loaded. If LoadCache throws here, the type initializer fails and the
        // class cannot be used for the rest of the AppDomain's life.
        if(!DTOCache.IsLoaded)
          DTOCache.LoadCache();
      }
      finally
      {
        // The exit trace sits in finally so it is written even when cache loading throws.
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }
    #endregion
        
    #region interface methode impleementation
    /// <summary>
    /// Retrieve informations for an entity
    /// with the given identifier and type of a domain
    /// </summary>
    /// <param name="domainIdentifier">the domain identifier</param>
    /// <param name="entityTypeIdentifier">the entity type</param>
    /// <param name="entityIdentifier">the entity identifier</param>
    /// <returns>Entity</returns>
    public Entity GetInformationForEntity(
      string domainIdentifier,
      string entityTypeIdentifier,
      string entityIdentifier)
    {
      // Every public operation follows the same pattern: take a timestamp, write an entry trace,
      // do the work, and write an exit trace in finally. This keeps entry and exit paired on the
      // fault paths too.
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************

        //check the method parameter for null value
        if (domainIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("domainIdentifier"));

        // Each required argument is checked on its own, so the fault names the first null
        // parameter in declaration order.
        if (entityTypeIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("entityTypeIdentifier"));

        if (entityIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("entityIdentifier"));

        // check for cache loaded
        if(false == DTOCache.IsLoaded)
          throw new FaultException<UnexpectedError>(
            new UnexpectedError("Cache is not loaded"));

        // determine entity type
        DataRow[] rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'");
        // An entity type that is not in the cached ENTITY_TYPE table is rejected before any
        // standard-specific code runs. The filter value is escaped by EscapeFilterValue so an
        // apostrophe in the identifier cannot break the filter expression.
        if(rows.Length == 0)
          throw new FaultException<EntityTypeIdentifierDoesNotExist>(
            new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
        
        //******************************************
        // implementation for all standards
        //******************************************

        // this try catch is needed to prevent a stackoverflow
      try
      {
        // The standard is chosen by the classifier column of the matched entity type row. Only
        // "HL7-RIM-V3-Entity" has a case; any other classifier skips the switch and reaches the
        // "Standard not implemented!" fault.
        switch ((string)rows[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
        {
          case "HL7-RIM-V3-Entity":
            // A new HL7 implementation object is created for each call, so no state is shared
            // between concurrent calls on this ConcurrencyMode.Multiple service.
            MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl();
          
            #region HL7-RIM-V3-Entity
            // ********************************
            // HL7 implementation
            // ********************************

            Entity entity = impl.GetInformationForEntity(
              domainIdentifier, entityTypeIdentifier, entityIdentifier);

            // *************************
            // audit logging
            // *************************
        
            AuditUtils.LogMessage(Security.Audit.AuditLevel.Informational, AuditFacility.EIS, 
                  Security.Audit.CodeSystem.EIS.GetInformationForEntity,
                  entity, InstantHelper.BuildContractDictionary("entity", entity));

            // The audit record is written only after the lookup has returned. A lookup that throws
            // leaves no audit entry, and the return here means the fault below is reached only by
            // unknown classifiers.
            return entity;
            #endregion
        }

        // ******************************
        // standard specified in entity type not implemented 
        // ******************************
        throw new FaultException<UnexpectedError>(
          new UnexpectedError("Standard not implemented!"));
        
      }
      catch (Exception ex)
      {
        throw ex;
      }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// FindEntitiesByTrait
    /// </summary>
    /// <param name="TraitListInput">Trait list to search for</param>
    /// <param name="TraitListOutputIdentifiers">list of the entries that an entity should have (may be null???)</param>
    /// <param name="DomainIdentifiers">list of domains in which should searched (maybe null), if not all domains are searched</param>
    /// <param name="EntityTypeIdentifiers">list of entity types to search for</param>
    /// <returns>list of entities</returns>
    public List<Entity> FindEntitiesByTrait(
      TraitList TraitListInput, 
      List<string> TraitListOutputIdentifiers, 
      List<string> DomainIdentifiers, 
      List<string> EntityTypeIdentifiers)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************

        //check the method parameter for null value
        if (TraitListInput == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("Trait List Input"));

        // check for cache loaded
        if (false == DTOCache.IsLoaded)
          throw new FaultException<UnexpectedError>(
            new UnexpectedError("Cache is not loaded"));

        // check for correct domain list
        if(DomainIdentifiers != null)
        {
          // A null domain list skips this check, and an empty list passes it with no lookups.
          // Otherwise every listed domain must exist in the cached DOMAIN table, and the first
          // unknown one aborts the whole search.
          foreach (string identifier in DomainIdentifiers)
          {
            if (0 == DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(identifier) + "'").Length)
              throw new FaultException<DomainIdentifierDoesNotExist>(
                new DomainIdentifierDoesNotExist(identifier));
          }
        }

        // check for correct entity type list
        DataRow[] rows = null;
        if (EntityTypeIdentifiers != null && EntityTypeIdentifiers.Count > 0)
        {
          // Every listed entity type must exist. After the loop, rows holds only the match for the
          // last identifier, and that row alone decides the standard below.
          foreach (string identifier in EntityTypeIdentifiers)
          {
            rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(identifier) + "'");
            if (rows.Length == 0)
              throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                new EntityTypeIdentifierDoesNotExist(identifier));
          }
        }
        else // Entity Types were not specified, so use all
        {
          // A null type list means all entity types, an empty one none. Dispatch then uses the
          // first row of the unfiltered table, so its classifier stands for every type.
          rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select();
        }

        
        
        //******************************************
        // all entity type classifier must be the same
        // implementation for all standards
        //******************************************

        // this try catch is needed to prevent a stackoverflow
        try
        {
          // Only one row's classifier is consulted. Sending all the listed types to one
          // implementation relies on them sharing the same classifier, as the comment above
          // requires.
          switch ((string)rows[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
          {
            case "HL7-RIM-V3-Entity":
              // A fresh HL7 implementation instance is created for each call, as in
              // GetInformationForEntity.
              MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl();
          
              #region HL7-RIM-V3-Entity
              // ********************************
              // HL7 implementation
              // ********************************

              List<Entity> entities = impl.FindEntitiesByTrait(TraitListInput, TraitListOutputIdentifiers, DomainIdentifiers, EntityTypeIdentifiers);

              // *************************
              // audit logging
              // *************************

              AuditUtils.LogMessage(Security.Audit.AuditLevel.Informational, AuditFacility.EIS,
                    Security.Audit.CodeSystem.EIS.FindEntitiesByTrait,
                    TraitListInput, InstantHelper.BuildContractDictionary(
                    "TraitListInput", TraitListInput, "TraitListOutputIdentifiers", TraitListOutputIdentifiers,
                    "DomainIdentifiers", DomainIdentifiers, "EntityTypeIdentifiers", EntityTypeIdentifiers));

              // The audit records all four search arguments, with the trait list input as the
              // subject. It is written only after a successful search.
              return entities;
              #endregion
          }

          // ******************************
          // standard specified in entity type not implemented 
          // ******************************
          throw new FaultException<UnexpectedError>(
            new UnexpectedError("Standard not implemented!"));


        }
        catch (Exception ex)
        {
          throw ex;
        }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }
    
    /// <summary>
    ///  FindEntitiesByTraitWithPaging
    /// </summary>
    /// <param name="TraitListInput">Trait list to search for</param>
    /// <param name="TraitListOutputIdentifiers">list of the entries that an entity should have (may be null???)</param>
    /// <param name="DomainIdentifiers">list of domains in which should searched (maybe null), if not, all domains are searched</param>
    /// <param name="EntityTypeIdentifiers">list of entity types to search for</param>
    /// <param name="pageCount">Paging: how many items should be returned in the list</param>
    /// <param name="lastIndexes">Paging: the serialized string of paging indexes, passed as null for the first request</param>
    /// <param name="lastIndexesResult">Paging: the serialized string of paging indexes, passed from the service to the client</param>
    /// <returns>a page of entities, length == pageCount foreach domain</returns>
    public List<Entity> FindEntitiesByTraitWithPaging(
      TraitList TraitListInput,
      List<string> TraitListOutputIdentifiers,
      List<string> DomainIdentifiers,
      
      List<string> EntityTypeIdentifiers,
      string lastIndexes,
      int pageCount,
      out string lastIndexesResult)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************

        //check the method parameter for null value
        if (TraitListInput == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("Trait List Input"));

        // check for cache loaded
        if (false == DTOCache.IsLoaded)
          throw new FaultException<UnexpectedError>(
            new UnexpectedError("Cache is not loaded"));

        // check for correct domain list
        if (DomainIdentifiers != null)
        {
          foreach (string identifier in DomainIdentifiers)
          {
            if (0 == DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(identifier) + "'").Length)
              throw new FaultException<DomainIdentifierDoesNotExist>(
                new DomainIdentifierDoesNotExist(identifier));
          }
        }

        // check for correct entity type list
        DataRow[] rows = null;
        if (EntityTypeIdentifiers != null && EntityTypeIdentifiers.Count > 0)
        {
          foreach (string identifier in EntityTypeIdentifiers)
          {
            rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(identifier) + "'");
            if (rows.Length == 0)
              throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                new EntityTypeIdentifierDoesNotExist(identifier));
          }
        }
        else // Entity Types were not specified, so use all
        {
          rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select();
        }



        //******************************************
        // all entity type classifier must be the same
        // implementation for all standards
        //******************************************

        // this try catch is needed to prevent a stackoverflow
        try
        {
          // Dispatch works exactly as in FindEntitiesByTrait: the classifier of the last listed
          // type, or of the first row in the table, decides the standard.
          switch ((string)rows[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
          {
            case "HL7-RIM-V3-Entity":
              // The paging indexes are passed through unchanged. lastIndexesResult is assigned by
              // the out argument of the HL7 call, which is the only path that returns normally.
              MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl();

              #region HL7-RIM-V3-Entity
              // ********************************
              // HL7 implementation
              // ********************************

              List<Entity> entities = impl.FindEntitiesByTraitWithPaging(TraitListInput, TraitListOutputIdentifiers,
                DomainIdentifiers, EntityTypeIdentifiers, lastIndexes, pageCount, out lastIndexesResult);

              // *************************
              // audit logging
              // *************************

              AuditUtils.LogMessage(Security.Audit.AuditLevel.Informational, AuditFacility.EIS,
                    Security.Audit.CodeSystem.EIS.FindEntitiesByTrait,
                    TraitListInput, InstantHelper.BuildContractDictionary(
                    "TraitListInput", TraitListInput, "TraitListOutputIdentifiers", TraitListOutputIdentifiers,
                    "DomainIdentifiers", DomainIdentifiers, "EntityTypeIdentifiers", EntityTypeIdentifiers));

              // This audit uses the same FindEntitiesByTrait audit code as the unpaged search, and
              // it records neither lastIndexes nor pageCount.
              return entities;
              #endregion
          }

          // ******************************
          // standard specified in entity type not implemented 
          // ******************************
          throw new FaultException<UnexpectedError>(
            new UnexpectedError("Standard not implemented!"));


        }
        catch (Exception ex)
        {
          throw ex;
        }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }


    /// <summary>
    /// Get a list of all linked entities for a given list of domainIdentifier or not (then only the local DB is wrapped)
    /// </summary>
    /// <param name="domainIdentifier">(local)</param>
    /// <param name="entityTypeIdentifier">real</param>
    /// <param name="entityIdentifier">(local)</param>
    /// <param name="domainIdentifiers">real</param>
    /// <returns>a list of all linked entities</returns>
    public List<Entity> ListLinkedEntities(
      string domainIdentifier,
      string entityTypeIdentifier, 
      string entityIdentifier,
      List<string> domainIdentifiers)
    {

      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************

        //check the method parameter for null value
        if (domainIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("domainIdentifier"));

        if (entityTypeIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("entityTypeIdentifier"));

        if (entityIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("entityIdentifier"));

        //******************************************
        // implementation for all standards
        //******************************************
        List<Entity> entityList = null;
        // this try catch is needed to prevent a stackoverflow


        try
        {
          // Linked entities go to the generic implementation rather than the HL7 one, and no
          // classifier lookup is made. domainIdentifiers is passed on as given and may be null.
          MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl();
          entityList = impl.ListLinkedEntities(domainIdentifier, entityTypeIdentifier,
            entityIdentifier, domainIdentifiers);
        }
        catch (Exception ex)
        {
          throw ex;
        }

        // This operation writes no audit record in this layer.
        return entityList;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// Provides a list of entities belonging to specified domain and entity type.
    /// </summary>        
    /// <param name="domainIdentifier"></param> optional
    /// <param name="entityTypeIdentifier"></param>
    /// <returns></returns>
    public List<Entity> ListEntitiesByEntityTypeAndDomain(
      string domainIdentifier, 
      string entityTypeIdentifier,
      List<string> traitIdentifiers,
      HL7.ITS.CE status)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************

        //check the method parameter for null value
        if (entityTypeIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("entityTypeIdentifier"));

        //******************************************
        // implementation for all standards
        //******************************************
        List<Entity> entityList = null;
        
        // this try catch is needed to prevent a stackoverflow
        try
        {
          // domainIdentifier is not checked and may be null; it is handed on as it is. Only
          // entityTypeIdentifier is required.
          MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl();
          entityList = impl.ListEntitiesByEntityTypeAndDomain(domainIdentifier,
            entityTypeIdentifier, traitIdentifiers, status);

          // *************************
          // audit logging
          // *************************
          List<string> pars = new List<string>();
          // Null identifiers are stored as empty strings in the audit subject list, so the list
          // always has exactly two entries: domain first, then entity type.
          pars.Add(domainIdentifier == null ? "" : domainIdentifier);
          pars.Add(entityTypeIdentifier == null ? "" : entityTypeIdentifier);

          // The audit is written inside the try after the query. If auditing throws, the caller
          // gets a fault even though the entities were found.
          AuditUtils.LogMessage(Security.Audit.AuditLevel.Informational, AuditFacility.EIS,
                Security.Audit.CodeSystem.EIS.ListeEntitiesByEntityTypeAndDomain,
                pars, InstantHelper.BuildContractDictionary(
                "domainIdentifier", domainIdentifier,
                "entityTypeIdentifier", entityTypeIdentifier,
                "traitIdentifiers", traitIdentifiers,
                "status", status));
        
          
        
        }
        catch (Exception ex)
        {
          throw ex;
        }

        

        return entityList;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// List all supports domains
    /// </summary>
    /// <returns></returns>
    public List<HL7.ITS.Extension.EIS.SupportDomain> ListSupportedDomains()
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        
        //******************************************
        // list supported domains are not stanadard
        // specific
        //******************************************

        // this try catch is needed to prevent a stackoverflow
        List<HL7.ITS.Extension.EIS.SupportDomain> result = null;
        try
        {
          // The supported domains come from the generic implementation. This operation takes no
          // input to check and writes no audit record here.
          MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl();
          result = impl.ListSupportedDomains();
        }
        catch (Exception ex)
        {
          throw ex;
        }

        return result;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// List all supported entity types
    /// </summary>
    /// <param name="listOfEntitiesTypesClassifier"></param>
    /// <returns></returns>
    public List<HL7.ITS.Extension.EIS.SupportedEntityClassifier>
      ListSupportedEntityTypesClassifiers(List<string>
      listOfEntitiesTypesClassifier)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        
        //******************************************
        // list supported entity types are not stanadard
        // specific
        //******************************************

        // this try catch is needed to prevent a stackoverflow
        List<HL7.ITS.Extension.EIS.SupportedEntityClassifier> result = null;
        try
        {
          MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl();
          // The classifier filter list is passed through as given, including null.
          result = impl.ListSupportedEntityTypesClassifiers(listOfEntitiesTypesClassifier);
        }
        catch (Exception ex)
        {
          throw ex;
        }
        return result;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// List all supported trait definitions
    /// </summary>
    /// <param name="listOfTraitsIdentifiers"></param>
    /// <returns></returns>
    public List<HL7.ITS.Extension.EIS.SupportedTrait> ListTraitDefinitions(List<string>
      listOfTraitsIdentifiers)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        
        //******************************************
        // list supported domains are not stanadard
        // specific
        //******************************************
        List<HL7.ITS.Extension.EIS.SupportedTrait> result = new List<HL7.ITS.Extension.EIS.SupportedTrait>();
        // this try catch is needed to prevent a stackoverflow
        try
        {
          MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl();
          // The list created above is replaced by whatever the generic implementation returns.
          result = impl.ListTraitDefinitions(listOfTraitsIdentifiers);
        }
        catch (Exception ex)
        {
          throw ex;
        }

        return result;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }

    /// <summary>
    /// Find a list of entities, identified by Id
    /// </summary>
    /// <param name="entityIdentifiers">list of entity identifiers</param>
    /// <param name="domainIdentifier">the domain of the types</param>
    /// <param name="entityTypeIdentifier">the type of the queried entities</param>
    /// <param name="traitListOutputIdentifiers">the specified entity identifiers</param>
    /// <returns></returns>
    public List<Entity> FindEntitiesById(List<string> entityIdentifiers, 
      string entityTypeIdentifier, string domainIdentifier, List<string> traitListOutputIdentifiers)
    {
      DateTime beginTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
      {
         IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), beginTime);
      }
      try
      {
        // ********************************
        // Validation of input from level 1
        // ********************************
        //check the method parameter for null value

        if (entityTypeIdentifier == null)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("Entity type identifier"));

        // An empty identifier list is rejected with the same fault as a null one, so the lookup
        // always gets at least one id.
        if (entityIdentifiers == null || entityIdentifiers.Count == 0)
          throw new FaultException<NullMethodeParameterOrNoValueStored>(
           new NullMethodeParameterOrNoValueStored("Entity identifiers"));

        //******************************************
        // implementation for all standards
        //******************************************
        List<Entity> entities = null;

        // this try catch is needed to prevent a stackoverflow
        try
        {
          MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl impl = new MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl();
          
          // domainIdentifier and traitListOutputIdentifiers are not checked and may be null.
          entities = impl.FindEntitiesById(entityIdentifiers, entityTypeIdentifier,
            domainIdentifier, traitListOutputIdentifiers);          

          // Unlike the other audits, the subject here is the list of found entities, not the query
          // input.
          AuditUtils.LogMessage(Security.Audit.AuditLevel.Informational, AuditFacility.EIS,
                  Security.Audit.CodeSystem.EIS.FindEntitiesById,
                  entities, InstantHelper.BuildContractDictionary(
                  "entityIdentifiers", entityIdentifiers, "entityTypeIdentifier", entityTypeIdentifier,
                  "domainIdentifier", domainIdentifier, "traitListOutputIdentifiers", traitListOutputIdentifiers));

        }
        catch (Exception ex)
        {
          throw ex;
        }



        return entities;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, beginTime);
        }
      }
    }    

    #endregion

    /// <summary>
    /// Escapes a value for use inside a quoted DataTable filter expression
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
      // Single quotes are doubled because DataTable.Select filter strings use doubled quotes
      // inside quoted literals. For example, O'Brien becomes O''Brien, so the filter reads
      // IDENTIFIER = 'O''Brien'.
      return value == null ? null : value.Replace("'", "''");
    }

  }
}
