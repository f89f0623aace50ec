/*
 * Exposes a per-session WCF service that checks entity requests, hands the work to back-end
 * implementation classes, and then audits, links and notifies. Create and update look up the
 * entity type in the cached ENTITY_TYPE table and choose a back end from its classifier; the HL7
 * classifier is the only one handled, and any other raises a fault. Activate, inactivate, merge,
 * undo-merge, unmerge, link and unlink go straight to the generic implementation. Create, update,
 * activate and inactivate each stamp one UTC timestamp and one fresh GUID per call and pass them
 * to both the back end and the notification, so the two can be matched. A NoNotification fault
 * from the back end ends those four calls as a success with no notification. The static
 * constructor runs once before any of this, loading the cache and the identifier-overwrite flag.
 */
using System;
using System.Linq;
using MinoTia.EIS.FaultContracts;
using System.ServiceModel;
using System.Data;
using MinoTia.EIS.Cache;
using MinoTia.HL7.ITS.Extension.EIS;
using System.Reflection;
using MinoTia.Tracing;
using System.Configuration;
using Minotia.Configuration;

namespace MinoTia.EIS
{
    /// <summary>
    /// One service instance exists per client session, and with ConcurrencyMode.Multiple several
    /// calls on it may run at the same time. The class keeps no instance fields; its only state is
    /// the static flag, which is written once in the static constructor.
    /// IncludeExceptionDetailInFaults sends exception details back to clients in the faults.
    /// </summary>
    [ServiceBehavior(IgnoreExtensionDataObject = true, InstanceContextMode = InstanceContextMode.PerSession,  ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class EntityManagementImpl : IEntityManagement
    {
        /// <summary>
        /// Controls how CreateEntity sets the identifier. It defaults to true and stays true unless
        /// the "OverwriteCreateEntityId" setting parses as a boolean. For example, "false" gives
        /// false, while "no" or a missing setting keeps true.
        /// </summary>
        private static bool overwriteCreateEntityId = true;
        /// <summary>
        /// Loads the DT cache if it is not already loaded
        /// </summary>
        static EntityManagementImpl()
        {
            // The entry time is taken before tracing so the exit trace in the finally block can
            // report the elapsed time against it.
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            // An exception thrown here surfaces as a TypeInitializationException, and every later
            // use of this type in the same AppDomain fails with it as well.
            try
            {
                // The cache is only loaded if it is not already loaded. Create and update fault on
                // every call if it is still not loaded afterwards.
                if (!DTOCache.IsLoaded)
                    DTOCache.LoadCache();

                // Read the config setting
                string shouldOverWriteSetting = Minotia.Configuration.ConfigurationManager.ServiceAppSettings["OverwriteCreateEntityId"];
                // A missing setting leaves the default of true in place.
                if (shouldOverWriteSetting != null)
                {
                    // TryParse writes false to the out field when parsing fails, so the field has
                    // to be set back to true explicitly. Otherwise an unreadable value would turn
                    // overwriting off.
                    if (!Boolean.TryParse(shouldOverWriteSetting, out overwriteCreateEntityId))
                        overwriteCreateEntityId = true;
                }
            }
            finally
            {
                // The exit trace sits in finally so that it is written even when loading the cache
                // throws.
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }

        // Escapes a value for use inside a quoted DataTable filter expression
        private static string EscapeFilterValue(string value)
        {
            // Each single quote is doubled so the value stays inside the quoted filter literal.
            // For example, a'b becomes a''b, and the filter IDENTIFIER = 'a''b' then matches the
            // literal a'b. A null input returns null, and concatenating null gives the empty
            // filter value ''.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the identifier the entity was stored under. It runs four steps in order: check
        /// the arguments, assign the identifier, dispatch to a back end by classifier, then link
        /// and notify. A NoNotification fault skips both linking and notifying but still returns
        /// the identifier.
        /// </summary>
        public string CreateEntity(Entity entity)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                string ret = null;
                #region Check Arguments
                // Ensure an entity
                if (entity == null || entity.TraitList == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(
                        new NullMethodeParameterOrNoValueStored("entity"));

                // Ensure cache is loaded
                if (!DTOCache.IsLoaded)
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError("Cache is not loaded"));

                // Ensure the Entity Type Identfier exists
                DataRow[] entityType = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entity.EntityTypeIdentifier) + "'");
                // No matching type row raises a fault. If several rows match, only the first row's
                // classifier is used below.
                if (entityType.Length == 0)
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                        new EntityTypeIdentifierDoesNotExist(entity.EntityTypeIdentifier));

                // When the flag is true, any identifier the caller sent is replaced. When it is
                // false, the caller's identifier is kept and a GUID is generated only for a null
                // or empty one. The entity object is changed in place in both cases.
                if (overwriteCreateEntityId)
                    entity.Identifier = Guid.NewGuid().ToString();
                else
                {
                    if (String.IsNullOrEmpty(entity.Identifier))
                        entity.Identifier = Guid.NewGuid().ToString();
                }
                // The identifier is captured before dispatching so that the NoNotification path
                // can still return it.
                ret = entity.Identifier;
                #endregion

                // Create a timestamp
                DateTime timestamp = DateTime.Now.ToUniversalTime();

                // Create a GUID for the identify of this create step
                string methodeCallIdentifier = Guid.NewGuid().ToString();

                // This inner try separates the NoNotification outcome, which counts as success,
                // from every other exception, which propagates to the caller.
                try
                {
                    // Which Classifier type is this ?
                    switch ((string)entityType[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
                    {
                        // The audit entry is written only after the HL7 back end returns without
                        // throwing.
                        case "HL7-RIM-V3-Entity":
                            // Forward method call to HL7 Implementation
                            ServiceHL7Implementation.EntityManagementImpl serviceHL7Impl = new ServiceHL7Implementation.EntityManagementImpl();
                            serviceHL7Impl.CreateEntity(entity, timestamp, methodeCallIdentifier);
                            AuditUtils.LogMessage(Security.Audit.AuditLevel.Info, Security.Audit.AuditFacility.EIS, Security.Audit.CodeSystem.EIS.CreateEntity,
                               entity, Security.Audit.InstantHelper.BuildContractDictionary("entity", entity));
                            break;

                        // Any classifier other than the HL7 one faults. The catch-all below
                        // rethrows that fault to the caller.
                        default:
                            throw new FaultException<UnexpectedError>(
                                new UnexpectedError("Standard not implemented!"));

                    }
                }
                catch (FaultException<NoNotification>)
                {
                    // Return the create but don't send a notification
                    return ret;
                }
                catch (Exception exception)
                {
                    // Exceptions other than NoNotification, including the fault from the default
                    // case, propagate. The outer finally still writes the exit trace.
                    throw exception;
                }

                // Always link the data
                AutomaticLink.Link(entity);

                // Notification runs after linking and uses the same timestamp and call GUID that
                // were passed to the back end.
                Notification.Notify(entity, timestamp, "create", methodeCallIdentifier);

                return entity.Identifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }
        /// <summary>
        /// The three identifiers go to the generic implementation without any checks here. Only
        /// after it returns is a notification sent, tagged "inactivate".
        /// </summary>
        public void InactivateEntity(String domainIdentifier, String entityTypeIdentifier, String entityIdentifier)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                // The entity stays null until the back end succeeds. Because the NoNotification
                // path returns early, Notify never receives a null entity from a failed call.
                Entity entity = null;
                // Create a timestamp
                DateTime timestamp = DateTime.Now.ToUniversalTime();

                // Create a GUID for the identity of this create step
                String methodeCallIdentifier = Guid.NewGuid().ToString();
                try
                {
                    // Forward methode call to generic Implementation
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    serviceGenericImpl.InactivateEntity(domainIdentifier, entityTypeIdentifier, entityIdentifier, timestamp, methodeCallIdentifier);

                    // We have to rebuild the Entity-class here to have a comparable notification xml
                    entity = new Entity();
                    entity.DomainIdentifier = domainIdentifier;
                    entity.EntityTypeIdentifier = entityTypeIdentifier;
                    entity.Identifier = entityIdentifier;
                    // The audit entry is written only after the back end call returns without
                    // throwing, and it records the rebuilt entity.
                    AuditUtils.LogMessage(Security.Audit.AuditLevel.Info, Security.Audit.AuditFacility.EIS, Security.Audit.CodeSystem.EIS.InactivateEntity,
                                   entity, Security.Audit.InstantHelper.BuildContractDictionary("entity", entity));
                }
                catch (FaultException<NoNotification>)
                {
                    // End  with faultCode = success and no notification
                    return;
                }
                catch (Exception exception)
                {
                    throw exception;
                }

                // Update Notifications
                Notification.Notify(entity, timestamp, "inactivate", methodeCallIdentifier);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }
        /// <summary>
        /// Mirrors InactivateEntity, but uses the "activate" operation name and audits the three
        /// identifiers as separate named values instead of as an entity.
        /// </summary>
        public void ActivateEntity(String domainIdentifier, String entityTypeIdentifier, String entityIdentifier)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                // Create a timestamp
                DateTime timestamp = DateTime.Now.ToUniversalTime();

                // Create a GUID for the identifiy of this create step
                String methodeCallIdentifier = Guid.NewGuid().ToString();

                //this is additional info for the update-notification-message to loop back
                Entity entity = null;
                try
                {
                    // Forward methode call to generic Implementation
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    serviceGenericImpl.ActivateEntity(domainIdentifier, entityTypeIdentifier, entityIdentifier, timestamp, methodeCallIdentifier);

                    // We have to rebuild the Entity-class here to have a comparable notification xml
                    entity = new Entity();
                    entity.DomainIdentifier = domainIdentifier;
                    entity.EntityTypeIdentifier = entityTypeIdentifier;
                    entity.Identifier = entityIdentifier;
                    // The contract dictionary is built from alternating name and value arguments,
                    // giving three entries.
                    AuditUtils.LogMessage(Security.Audit.AuditLevel.Info, Security.Audit.AuditFacility.EIS, Security.Audit.CodeSystem.EIS.ActivateEntity,
                                   entity, Security.Audit.InstantHelper.BuildContractDictionary("domainIdentifier", domainIdentifier, "entityTypeIdentifier", entityTypeIdentifier, "entityIdentifier", entityIdentifier));
                }
                catch (FaultException<NoNotification>)
                {
                    // End  with faultCode = success and no notification
                    return;
                }
                catch (Exception exception)
                {
                    throw exception;
                }

                // Update Notifications
                Notification.Notify(entity, timestamp, "activate", methodeCallIdentifier);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }
        /// <summary>
        /// Forwards the merge to the generic implementation. No timestamp, audit or notification is
        /// produced here, and there is no NoNotification catch, so such a fault reaches the caller.
        /// </summary>
        public void MergeEntities(String domainIdentifier, String entityTypeIdentifier,
               String targetEntityIdentifier, String deprecatedEntityIdentifier, Boolean InactivateRequest)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                try
                {
                    // A new generic implementation object is created on every call; no back end
                    // instance is shared between calls.
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    serviceGenericImpl.MergeEntities(domainIdentifier, entityTypeIdentifier, targetEntityIdentifier, deprecatedEntityIdentifier, InactivateRequest);
                }
                catch (Exception exception)
                {
                    throw exception;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }

        }

        /// <summary>
        /// Returns the identifier reported by the generic implementation's undo-merge. No audit or
        /// notification is produced here.
        /// </summary>
        public String UndoMergeEntities(String domainIdentifier, String entityTypeIdentifier, String firstEntityIdentifier, String secondEntityIdentifier)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                // The empty string is overwritten on every normal return; an exception leaves the
                // method before it could be returned.
                string identifier = "";
                try
                {
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    identifier = serviceGenericImpl.UndoMergeEntities(domainIdentifier, entityTypeIdentifier, firstEntityIdentifier, secondEntityIdentifier);
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                return identifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }

        /// <summary>
        /// Returns the identifier from the generic implementation's unmerge, which receives the
        /// domain, the type and the two entity identifiers.
        /// </summary>
        public String UnMergeEntities(String domainIdentifier, String entityTypeIdentifier,
                   String firstEntityIdentifier, String secondEntityIdentifier, Boolean InactivateRequest)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                string identifier = "";
                try
                {
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    identifier = serviceGenericImpl.UnMergeEntities(domainIdentifier, entityTypeIdentifier, firstEntityIdentifier, secondEntityIdentifier);
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                return identifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }

        }
        /// <summary>
        /// Forwards the six identifiers to the generic link in the same first-then-second order.
        /// There is no audit, notification or NoNotification handling here.
        /// </summary>
        public void LinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier,
                   String firstEntityIdentifier, String secondDomainIdentifier,
                   String secondEntityTypeIdentifier, String secondEntityIdentifier)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                try
                {
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    serviceGenericImpl.LinkEntities(firstDomainIdentifier, firstEntityTypeIdentifier,
                   firstEntityIdentifier, secondDomainIdentifier,
                   secondEntityTypeIdentifier, secondEntityIdentifier);

                }
                catch (Exception exception)
                {
                    throw exception;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }

        }
        /// <summary>
        /// Unlinking takes the same six identifiers in the same order as LinkEntities and likewise
        /// only forwards them.
        /// </summary>
        public void UnlinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier,
                   String firstEntityIdentifier, String secondDomainIdentifier,
                   String secondEntityTypeIdentifier, String secondEntityIdentifier)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                try
                {
                    ServiceGenericImplementation.EntityManagementImpl serviceGenericImpl = new EIS.ServiceGenericImplementation.EntityManagementImpl();
                    serviceGenericImpl.UnlinkEntities(firstDomainIdentifier, firstEntityTypeIdentifier,
                   firstEntityIdentifier, secondDomainIdentifier,
                   secondEntityTypeIdentifier, secondEntityIdentifier);


                }
                catch (Exception exception)
                {
                    throw exception;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            } 
        }
        /// <summary>
        /// Performs the same argument, cache and type checks as CreateEntity, but never assigns an
        /// identifier and does not call AutomaticLink. On success it sends a notification tagged
        /// "update".
        /// </summary>
        public void UpdateTraitValues(Entity entity)
        {
            DateTime entryTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), entryTime);
            }

            try
            {
                #region Param checks

                // Ensure an entity
                if (entity == null || entity.TraitList == null)
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(
                        new NullMethodeParameterOrNoValueStored("entity"));


                // Ensure cache is loaded
                if (!DTOCache.IsLoaded)
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError("Cache is not loaded"));

                // Ensure the Entity Type Identfier exists
                DataRow[] entityType = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entity.EntityTypeIdentifier) + "'");
                // As in CreateEntity, an unknown type faults, and only the first matching row
                // decides the back end.
                if (entityType.Length == 0)
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                        new EntityTypeIdentifierDoesNotExist(entity.EntityTypeIdentifier));
                #endregion

                // Create a timestamp
                DateTime timestamp = DateTime.Now.ToUniversalTime();

                // Create a GUID for the identity of this create step
                String methodeCallIdentifier = Guid.NewGuid().ToString();

                // A NoNotification fault here ends the call without a notification, so the caller
                // sees success even though no update notification was sent.
                try
                {
                    // Which Classifier type is this ?
                    switch ((string)entityType[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
                    {
                        // The audit entry is written only when the HL7 back end returns normally.
                        case "HL7-RIM-V3-Entity":
                            // Forward methode call to HL7 Implementation
                            ServiceHL7Implementation.EntityManagementImpl serviceHL7Impl = new ServiceHL7Implementation.EntityManagementImpl();
                            serviceHL7Impl.UpdateTraitValues(entity, timestamp, methodeCallIdentifier);
                            AuditUtils.LogMessage(Security.Audit.AuditLevel.Info, Security.Audit.AuditFacility.EIS, Security.Audit.CodeSystem.EIS.UpdateTraitValues,
                                 entity, Security.Audit.InstantHelper.BuildContractDictionary("entity", entity));
                            break;

                        // Unsupported classifiers fault, and that fault passes through the
                        // catch-all below.
                        default:
                            throw new FaultException<UnexpectedError>(
                                new UnexpectedError("Standard not implemented!"));

                    }

                }
                catch (FaultException<NoNotification>)
                {
                    // End without Notification with faultCode = success
                    return;
                }
                catch (Exception exception)
                {
                    // The outer finally still writes the exit trace when this rethrows.
                    throw exception;
                }

                // Update Notification
                Notification.Notify(entity, timestamp, "update", methodeCallIdentifier);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, entryTime);
                }
            }
        }

    }

}
