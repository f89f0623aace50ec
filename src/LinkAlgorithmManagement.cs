/*
 * Exposes a service class that manages link algorithm traits and match functions through typed
 * DataSets passed to a data access layer, and lists conflicting entities. Writes build a one-row
 * DataSet whose row state (added, modified or deleted) tells EisDAL.UpdateData what to send. Reads
 * pass a parameters DataSet to EisDAL.GetData and copy the rows into LinkTrait objects or strings.
 * Server errors arrive as SqlException, whose State is cast to EIS_ERROR_CODE and turned into a
 * typed FaultException; other failures are wrapped as UnexpectedError. Validation and the trait
 * filter in ListConflicts read the shared DTOCache, which the static constructor loads before any
 * member runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using MinoTia.Tracing;
using MinoTia.EIS.DTOGenericService;
using MinoTia.EIS.DAL;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using System.ServiceModel;
using System.Data.SqlClient;
using MinoTia.EIS.Cache;
using LinkAlgorithmDTO = MinoTia.EIS.DTOGenericService.LinkAlgorithmManagement;

namespace MinoTia.EIS
{
    /// <summary>
    /// Implements ILinkAlgorithmManagement with no instance fields, so each call builds its own
    /// DataSets; the only state shared between calls is DTOCache.
    /// </summary>
    public class LinkAlgorithmManagement : ILinkAlgorithmManagement
    {
        /// <summary>
        /// Runs once, before the first instance is created or a static member is used. It loads
        /// DTOCache only when the cache is not already loaded, so later validations and the trait
        /// filter in ListConflicts query populated tables. The timestamp taken first is passed to
        /// both Entry and Exit, and Exit sits in finally so it is traced even when LoadCache
        /// throws. Every public method below follows the same tracing pattern.
        /// </summary>
        static LinkAlgorithmManagement()
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                if (!DTOCache.IsLoaded)
                    DTOCache.LoadCache();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        //Link Algorithm Management
        #region "Link Trait Management"
        // adds a trait to the link
        public int AddTraitToLinkAlgorithm(LinkTrait linkTrait)
        {
            // Validates the trait and inserts it as one new LINK_ALGORITHM row, then returns
            // PK_LINK_TRAIT as read from that row; LinkTraitIdentifier on the input is not used.
            // Validation runs outside the inner try, so its faults reach the caller unchanged
            // instead of being wrapped as UnexpectedError.
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                performValidations(linkTrait);

                LinkAlgorithmDTO.LinkAlgorithmTrait linkAlgorithm = new LinkAlgorithmDTO.LinkAlgorithmTrait();
                // The row is added without AcceptChanges, so it stays in the Added state and the
                // update is sent as an insert.
                LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow algorithmRow = linkAlgorithm.LINK_ALGORITHM.NewLINK_ALGORITHMRow();
                algorithmRow.TRAIT_IDENTIFIER = linkTrait.TraitIdentifier;
                algorithmRow.DETAIL = linkTrait.Detail;
                algorithmRow.MATCH = linkTrait.Match;
                algorithmRow.ENTITY_TYPE_IDENTIFIER = linkTrait.EntityTypeIdentifier;
                algorithmRow.ENTITY_LINK_TYPE = linkTrait.LinkType;
                algorithmRow.OPERATOR = linkTrait.ConditionOperator;
                linkAlgorithm.LINK_ALGORITHM.AddLINK_ALGORITHMRow(algorithmRow);
                try
                {
                    EisDAL.UpdateData<LinkAlgorithmDTO.LinkAlgorithmTrait>(linkAlgorithm);
                    // The key is read only after UpdateData, so the value returned is the one the
                    // row holds once the update has finished, not the one it had when created.
                    return algorithmRow.PK_LINK_TRAIT;
                }
                catch (SqlException se)
                {
                    // SqlException.State is a byte set by the server when it raises the error, and
                    // here it is reused as an EIS_ERROR_CODE value. A state matching no listed
                    // code falls to the default and becomes UnexpectedError. A FaultException
                    // thrown from this handler is not caught by the catch (Exception) below,
                    // because sibling catch clauses of one try do not handle each other's
                    // exceptions.
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.LINK_TRAIT_ALREADY_ASSIGNED_TO_ENTITY_TYPE:
                            throw new FaultException<LinkTraitAlreadyAssignedToEntityType>(new LinkTraitAlreadyAssignedToEntityType(se.Message, linkTrait.TraitIdentifier, linkTrait.EntityTypeIdentifier));

                        case EIS_ERROR_CODE.LINK_ALGORITHM_FUNCTION_SPECIFIED_UNKNOWN:
                            throw new FaultException<FunctionForMatchUnknown>(new FunctionForMatchUnknown(se.Message, linkTrait.Match));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    // Any other failure of the update reaches the caller only as UnexpectedError
                    // carrying the message text.
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Deletes a match function by name. Only a null name is rejected here; whether the name
        /// exists or is still used by a trait is decided by the server and reported through the
        /// State codes below.
        /// </summary>
        public void DeleteFunction(string functionName)
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                if (functionName == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("functionName"));

                LinkAlgorithmDTO.Match match = new LinkAlgorithmDTO.Match();
                LinkAlgorithmDTO.Match.LINK_MATCHRow matchRow = match.LINK_MATCH.NewLINK_MATCHRow();
                matchRow.MATCH = functionName;
                match.LINK_MATCH.AddLINK_MATCHRow(matchRow);
                // AcceptChanges first marks the new row Unchanged, so Delete then marks it
                // Deleted. Calling Delete on a row still in the Added state would remove it from
                // the table and leave UpdateData nothing to send.
                matchRow.AcceptChanges();
                matchRow.Delete();
                try
                {
                    EisDAL.UpdateData<LinkAlgorithmDTO.Match>(match);
                }
                catch (SqlException se)
                {
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.FUNCTION_FOR_MATCH_DOES_NOT_EXISTS:
                            throw new FaultException<FunctionForMatchDoesNotExists>(new FunctionForMatchDoesNotExists(se.Message, functionName));

                        case EIS_ERROR_CODE.FUNCTION_FOR_MATCH_IS_IN_USE_BY_LINK_ALGORITHM:
                            throw new FaultException<FunctionForMatchIsInUseByLinkAlgorithm>(new FunctionForMatchIsInUseByLinkAlgorithm(se.Message, functionName));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }

        }

        /// <summary>
        /// Deletes a link trait for the linkalgorith  
        /// </summary>
        public void DeleteTraitFromLinkAlgorithm(int linkTraitIdentifier)
        {
            // Builds a row holding only the key, marks it as an existing row and then deletes it,
            // the same pattern as DeleteFunction, so the update carries a delete for
            // PK_LINK_TRAIT. Any int is accepted here; an unknown key comes back from the server
            // as LINK_TRAIT_DOES_NOT_EXISTS.
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                LinkAlgorithmDTO.LinkAlgorithmTrait linkAlgorithm = new LinkAlgorithmDTO.LinkAlgorithmTrait();
                LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow algorithmRow = linkAlgorithm.LINK_ALGORITHM.NewLINK_ALGORITHMRow();
                algorithmRow.PK_LINK_TRAIT = linkTraitIdentifier;
                linkAlgorithm.LINK_ALGORITHM.AddLINK_ALGORITHMRow(algorithmRow);
                algorithmRow.AcceptChanges();
                algorithmRow.Delete();
                try
                {
                    EisDAL.UpdateData<LinkAlgorithmDTO.LinkAlgorithmTrait>(linkAlgorithm);
                }
                catch (SqlException se)
                {
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.LINK_TRAIT_DOES_NOT_EXISTS:
                            throw new FaultException<LinkTraitDoesNotExists>(new LinkTraitDoesNotExists(se.Message, linkTraitIdentifier));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Reads every match function name using an empty parameters DataSet, which carries no
        /// filter row. Only the GetData call is wrapped and there is no SqlException mapping, so
        /// every read failure becomes UnexpectedError.
        /// </summary>
        public List<string> GetAllFunctions()
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                LinkAlgorithmDTO.Match match = null;
                LinkAlgorithmDTO.ParametersLinkAlgorithm parameters = new LinkAlgorithmDTO.ParametersLinkAlgorithm();
                List<string> functionList = null;
                try
                {
                    match = EisDAL.GetData<LinkAlgorithmDTO.Match, LinkAlgorithmDTO.ParametersLinkAlgorithm>(parameters);
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
                // The nested ifs leave functionList null unless at least one row came back. For
                // example, zero rows or a null DataSet give null, not an empty list, while two
                // rows give a list of two names in table order; callers must check for null before
                // iterating.
                if (match != null)
                    if (match.LINK_MATCH.Rows.Count > 0)
                    {
                        functionList = new List<string>();
                        foreach (LinkAlgorithmDTO.Match.LINK_MATCHRow mRow in match.LINK_MATCH.Rows)
                            functionList.Add(mRow.MATCH);
                    }

                return functionList;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Retrieves a list of all traits each is configured for a defined link for determnining the algorithm for each match function
        /// </summary>
        public List<LinkTrait> GetAllLinkTraits()
        {
            // Reads all link traits with an empty parameters DataSet and copies each
            // LINK_ALGORITHM row field by field into a new LinkTrait, including PK_LINK_TRAIT as
            // LinkTraitIdentifier. As with GetAllFunctions, a null DataSet or an empty table
            // yields null rather than an empty list.
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                LinkAlgorithmDTO.LinkAlgorithmTraits traits = null;
                LinkAlgorithmDTO.ParametersLinkAlgorithm parameters = new LinkAlgorithmDTO.ParametersLinkAlgorithm();
                List<LinkTrait> resultList = null;
                try
                {
                    traits = EisDAL.GetData<LinkAlgorithmDTO.LinkAlgorithmTraits, LinkAlgorithmDTO.ParametersLinkAlgorithm>(parameters);
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }

                if (traits != null)
                {
                    if (traits.LINK_ALGORITHM.Rows.Count > 0)
                    {
                        resultList = new List<LinkTrait>();
                        LinkTrait linkTrait;
                        foreach (LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow row in traits.LINK_ALGORITHM.Rows)
                        {
                            linkTrait = new LinkTrait();
                            linkTrait.LinkTraitIdentifier = row.PK_LINK_TRAIT;
                            linkTrait.TraitIdentifier = row.TRAIT_IDENTIFIER;
                            linkTrait.Detail = row.DETAIL;
                            linkTrait.Match = row.MATCH;
                            linkTrait.EntityTypeIdentifier = row.ENTITY_TYPE_IDENTIFIER;
                            linkTrait.LinkType = row.ENTITY_LINK_TYPE;
                            linkTrait.ConditionOperator = row.OPERATOR;
                            resultList.Add(linkTrait);
                        }
                    }
                }
                return resultList;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }
        
        /// <summary>
        /// Passes the key in a PARAMETERS row so GetData can filter by it, and maps only the first
        /// returned row; any further rows are ignored. A missing key can surface in two ways: as a
        /// null return when no row comes back, or as a LinkTraitDoesNotExists fault when the server
        /// raises that state.
        /// </summary>
        public LinkTrait GetLinkTrait(int linkTraitIdentifier)
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                LinkTrait linkTrait = null;
                LinkAlgorithmDTO.LinkAlgorithmTrait table = null;
                LinkAlgorithmDTO.ParametersLinkAlgorithm parameters = new LinkAlgorithmDTO.ParametersLinkAlgorithm();
                LinkAlgorithmDTO.ParametersLinkAlgorithm.PARAMETERSRow paramRow = parameters.PARAMETERS.NewPARAMETERSRow();
                paramRow.PK_LINK_TRAIT = linkTraitIdentifier;
                parameters.PARAMETERS.AddPARAMETERSRow(paramRow);
                try
                {
                    table = EisDAL.GetData<LinkAlgorithmDTO.LinkAlgorithmTrait, LinkAlgorithmDTO.ParametersLinkAlgorithm>(parameters);
                }
                catch (SqlException se)
                {
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.LINK_TRAIT_DOES_NOT_EXISTS:
                            throw new FaultException<LinkTraitDoesNotExists>(new LinkTraitDoesNotExists(se.Message, linkTraitIdentifier));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }

                if (table != null)
                    if (table.LINK_ALGORITHM.Rows.Count > 0)
                    {
                        // The cast to the typed row is needed because Rows[0] is a plain DataRow.
                        // The field mapping matches the one in GetAllLinkTraits, so a new column
                        // has to be added in both places.
                        LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow row = (LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow)table.LINK_ALGORITHM.Rows[0];
                        linkTrait = new LinkTrait();
                        linkTrait.LinkTraitIdentifier = row.PK_LINK_TRAIT;
                        linkTrait.TraitIdentifier = row.TRAIT_IDENTIFIER;
                        linkTrait.Detail = row.DETAIL;
                        linkTrait.Match = row.MATCH;
                        linkTrait.EntityTypeIdentifier = row.ENTITY_TYPE_IDENTIFIER;
                        linkTrait.LinkType = row.ENTITY_LINK_TYPE;
                        linkTrait.ConditionOperator = row.OPERATOR;
                    }

                return linkTrait;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Inserts one match function name as an Added row, without AcceptChanges, so the update is
        /// an insert. Only null is rejected locally; a duplicate name is detected by the server and
        /// reported as FUNCTION_FOR_MATCH_ALREADY_EXISTS.
        /// </summary>
        public void InsertFunction(string functionName)
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                if (functionName == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("functionName"));

                LinkAlgorithmDTO.Match match = new LinkAlgorithmDTO.Match();
                LinkAlgorithmDTO.Match.LINK_MATCHRow matchRow = match.LINK_MATCH.NewLINK_MATCHRow();
                matchRow.MATCH = functionName;
                match.LINK_MATCH.AddLINK_MATCHRow(matchRow);
                try
                {
                    EisDAL.UpdateData<LinkAlgorithmDTO.Match>(match);
                }
                catch (SqlException se)
                {
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.FUNCTION_FOR_MATCH_DOES_NOT_EXISTS:
                            throw new FaultException<FunctionForMatchDoesNotExists>(new FunctionForMatchDoesNotExists(se.Message, functionName));

                        case EIS_ERROR_CODE.FUNCTION_FOR_MATCH_ALREADY_EXISTS:
                            throw new FaultException<FunctionForMatchAlreadyExists>(new FunctionForMatchAlreadyExists(se.Message, functionName));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }

        }

        /// <summary>
        /// Updates an existing trait in place by its LinkTraitIdentifier, after the same
        /// validations as AddTraitToLinkAlgorithm; the server reports an unknown key, an assignment
        /// clash or an unknown match function through the codes below.
        /// </summary>
        public void ModifyTraitFromLinkAlgorithm(LinkTrait linkTrait)
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                performValidations(linkTrait);

                LinkAlgorithmDTO.LinkAlgorithmTrait linkAlgorithm = new LinkAlgorithmDTO.LinkAlgorithmTrait();
                LinkAlgorithmDTO.LinkAlgorithmTrait.LINK_ALGORITHMRow row = linkAlgorithm.LINK_ALGORITHM.NewLINK_ALGORITHMRow();
                row.PK_LINK_TRAIT = linkTrait.LinkTraitIdentifier;
                linkAlgorithm.LINK_ALGORITHM.AddLINK_ALGORITHMRow(row);
                // AcceptChanges is called after only the key is set and before the other fields.
                // The row becomes Unchanged with that key as its original value, and the following
                // assignments move it to Modified. Setting the fields first would leave the row
                // Unchanged with nothing to send. Skipping AcceptChanges would leave the row Added
                // and send an insert instead of an update.
                row.AcceptChanges();
                row.TRAIT_IDENTIFIER = linkTrait.TraitIdentifier;
                row.DETAIL = linkTrait.Detail;
                row.MATCH = linkTrait.Match;
                row.ENTITY_TYPE_IDENTIFIER = linkTrait.EntityTypeIdentifier;
                row.ENTITY_LINK_TYPE = linkTrait.LinkType;
                row.OPERATOR = linkTrait.ConditionOperator;
                try
                {
                    EisDAL.UpdateData<LinkAlgorithmDTO.LinkAlgorithmTrait>(linkAlgorithm);
                }
                catch (SqlException se)
                {
                    EIS_ERROR_CODE eisErrorCode = (EIS_ERROR_CODE)se.State;
                    switch (eisErrorCode)
                    {
                        case EIS_ERROR_CODE.LINK_TRAIT_DOES_NOT_EXISTS:
                            throw new FaultException<LinkTraitDoesNotExists>(new LinkTraitDoesNotExists(se.Message, linkTrait.LinkTraitIdentifier));

                        case EIS_ERROR_CODE.LINK_TRAIT_ALREADY_ASSIGNED_TO_ENTITY_TYPE:
                            throw new FaultException<LinkTraitAlreadyAssignedToEntityType>(new LinkTraitAlreadyAssignedToEntityType(se.Message, linkTrait.TraitIdentifier, linkTrait.EntityTypeIdentifier));

                        case EIS_ERROR_CODE.LINK_ALGORITHM_FUNCTION_SPECIFIED_UNKNOWN:
                            throw new FaultException<FunctionForMatchUnknown>(new FunctionForMatchUnknown(se.Message, linkTrait.Match));

                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }

                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// ListConflictingEntities
        /// </summary>
        public List<Entity> ListConflictingEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers)
        {
            // Rejects a null domain, entity type or entity identifier, then hands all four
            // arguments to the generic QueryFunctionsImpl and returns its result as is.
            // domainIdentifiers is not checked and is passed on even when null or empty.
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                if (domainIdentifier == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("domainIdentifier"));

                if (entityTypeIdentifier == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entityTypeIdentifier"));

                if (entityIdentifier == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entityIdentifier"));

                List<Entity> result = null;
                try
                {
                    ServiceGenericImplementation.QueryFunctionsImpl impl = new ServiceGenericImplementation.QueryFunctionsImpl();
                    result = impl.ListConflictingEntities(domainIdentifier, entityTypeIdentifier, entityIdentifier, domainIdentifiers);
                }
                catch (Exception ex)
                {
                    // Failures are rethrown without being wrapped into a FaultException, unlike
                    // the trait and function methods above.
                    throw ex;
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }



        /// <summary>
        /// ListConflicts
        /// </summary>
        public Dictionary<Entity, Entity> ListConflicts(List<string> domainIdentifiers, string entityTypeIdentifier, List<string> traitListOutputIdentifiers)
        {
            // Gets entity pairs from the generic QueryFunctionsImpl, keyed by one entity with the
            // other as value. When output traits are requested, it then fills TraitList on both
            // sides of each pair from the HL7 query implementation.
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                Dictionary<Entity, Entity> results = null;
                ServiceGenericImplementation.QueryFunctionsImpl impl;

                try
                {
                    impl = new ServiceGenericImplementation.QueryFunctionsImpl();
                    results = impl.ListConflicts(domainIdentifiers, entityTypeIdentifier);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // With no output traits requested, the pairs come back exactly as the generic
                // query returned them, with no second query.
                if (traitListOutputIdentifiers == null || traitListOutputIdentifiers.Count == 0)
                    return results;

                // Maps each domain, then each entity type, to the distinct identifiers seen on
                // either side of any pair, so each combination is queried once. For example, the
                // pairs A(d1, Person, 1) to B(d2, Person, 7) and C(d1, Person, 1) to D(d2, Person,
                // 9) give d1 with Person holding [1] and d2 with Person holding [7, 9].
                Dictionary<string, Dictionary<string, List<string>>> entitiesByDomainAndType = new Dictionary<string, Dictionary<string, List<string>>>();

                #region "Find needed traits"
                foreach (Entity e in results.Keys)
                {
                    // The key and its value go through the same grouping, so entities that appear
                    // only as the value side are also queried.
                    foreach (Entity s in new Entity[] { e, results[e] })
                    {
                        if (!entitiesByDomainAndType.ContainsKey(s.DomainIdentifier)) entitiesByDomainAndType.Add(s.DomainIdentifier, new Dictionary<string, List<string>>());
                        if (!entitiesByDomainAndType[s.DomainIdentifier].ContainsKey(s.EntityTypeIdentifier)) entitiesByDomainAndType[s.DomainIdentifier].Add(s.EntityTypeIdentifier, new List<string>());
                        // The Contains check keeps identifiers unique per domain and type, since
                        // one entity can take part in several pairs.
                        if (!entitiesByDomainAndType[s.DomainIdentifier][s.EntityTypeIdentifier].Contains(s.Identifier)) entitiesByDomainAndType[s.DomainIdentifier][s.EntityTypeIdentifier].Add(s.Identifier);
                    }
                }
                #endregion

                try
                {
                    MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl queryFunctions = new ServiceHL7Implementation.QueryFunctionsImpl();
                    List<Entity> entityList;

                    #region "Find Entities By Id"
                    foreach (string domainIdentifier in entitiesByDomainAndType.Keys)
                        foreach (string type in entitiesByDomainAndType[domainIdentifier].Keys)
                        {
                            // Each domain and type starts from a fresh copy of the requested
                            // traits, because the filter below removes entries and must not affect
                            // the next type.
                            List<string> traits = new List<string>(traitListOutputIdentifiers);

                            // Walks backwards so RemoveAt does not shift entries still to be
                            // checked. A trait stays only if DTOCache has a TRAIT_ASSIGNMENT row
                            // for this entity type; for example, requesting [NAME, UID] for a type
                            // with only NAME assigned queries [NAME]. Values go through
                            // EscapeFilterValue so a quote inside them cannot end the filter
                            // literal.
                            for (int i = traits.Count - 1; i >= 0; --i)
                                if (DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(type) +
                                    "' AND TRAIT_IDENTIFIER ='" + EscapeFilterValue(traits[i]) + "'").Length == 0)
                                    traits.RemoveAt(i);

                            ///Find entities by id of based on domainId and traitList
                            entityList = queryFunctions.FindEntitiesById(entitiesByDomainAndType[domainIdentifier][type], type, domainIdentifier, traits);

                            ///Complete traitlists for each entity in the results it might be that one of the entities is NOT included in the subsequent call
                            foreach (Entity e in results.Keys)
                            {
                                // A pair is updated only when at least one of its sides lies in
                                // the domain just queried; the identifier, domain and type checks
                                // below then decide which side, if any, receives the trait list.
                                if (e.DomainIdentifier != domainIdentifier && results[e].DomainIdentifier != domainIdentifier) continue;

                                foreach (Entity dbE in entityList)
                                {
                                    // Each side is matched by domain, type and Identifier, since
                                    // the same identifier may stand in another domain. An entity that
                                    // FindEntitiesById does not return keeps whatever TraitList it
                                    // already had.
                                    if (dbE.Identifier == e.Identifier && dbE.DomainIdentifier == e.DomainIdentifier && dbE.EntityTypeIdentifier == e.EntityTypeIdentifier) e.TraitList = dbE.TraitList;
                                    // The key and the value are checked separately, so in one pass
                                    // both sides of a pair can be filled when they share the
                                    // queried domain and type.
                                    if (dbE.Identifier == results[e].Identifier && dbE.DomainIdentifier == results[e].DomainIdentifier && dbE.EntityTypeIdentifier == results[e].EntityTypeIdentifier) results[e].TraitList = dbE.TraitList;
                                }
                            }
                        }
                        #endregion
                }
                catch (Exception ex)
                {
                    // Failures of the HL7 query are rethrown as they are, so they reach the caller
                    // unwrapped, like those of the first query.
                    throw ex;
                }
                // The dictionary returned is the one the generic query produced; the trait lists
                // were set on its entities in place.
                return results;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Checks in order that linkTrait, TraitIdentifier, Detail when the trait is UID, Match and
        /// EntityTypeIdentifier are not null. Against DTOCache, it then checks that the entity type
        /// exists, that the trait exists, and that the trait is assigned to that entity type. The
        /// first failed check throws its fault, so a caller with several bad fields learns only of
        /// the first. Detail may be null for any trait other than UID.
        /// </summary>
        private void performValidations(LinkTrait linkTrait)
        {
            DateTime startDateTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startDateTime);
            try
            {
                if (linkTrait == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("linkTrait"));

                if (linkTrait.TraitIdentifier == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait Identifier"));

                // The comparison is exact and case sensitive, so only the identifier "UID"
                // requires Detail.
                if (linkTrait.TraitIdentifier == "UID" && linkTrait.Detail == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Detail"));

                if (linkTrait.Match == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Match"));

                if (linkTrait.EntityTypeIdentifier == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Entity Type Identifier"));

                //Validate Parameters!!
                if (DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(linkTrait.EntityTypeIdentifier) + "' ").Length == 0)
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(linkTrait.EntityTypeIdentifier));

                if (DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(linkTrait.TraitIdentifier) + "' ").Length == 0)
                    throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(linkTrait.TraitIdentifier));

                // An existing entity type and an existing trait are not enough: both must be
                // linked in TRAIT_ASSIGNMENT, the same table ListConflicts uses to filter
                // requested traits. The fault carries only the entity type identifier.
                if (DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("ENTITY_TYPE_IDENTIFIER ='" + EscapeFilterValue(linkTrait.EntityTypeIdentifier) + "' and TRAIT_IDENTIFIER ='" + EscapeFilterValue(linkTrait.TraitIdentifier) + "'").Length == 0)
                    throw new FaultException<TraitNotAssignedToEntityType>(new TraitNotAssignedToEntityType(linkTrait.EntityTypeIdentifier));
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startDateTime);
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal of a
        /// DataTable.Select filter, where a doubled quote stands for one quote; for example, it's
        /// becomes it''s. A null value is returned as null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion
    }
}
