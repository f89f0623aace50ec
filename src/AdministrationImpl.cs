/*
 * Serves the administration contract. A static constructor makes sure the shared DTOCache is
 * loaded before the type is first used. Each operation brackets its work with IWTrace entry and
 * exit records; the exit record sits in a finally block so it is written even when the method
 * throws. PurgeEntity finds the entity type in the cached ENTITY_TYPE table. Only types classified
 * as HL7-RIM-V3-Entity are passed to the HL7 administration implementation, then audited and
 * announced as a "delete" notification. RefreshCache reloads the cache and turns any failure into
 * an UnexpectedError fault.
 */
using System;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.Contracts;
using MinoTia.EIS.Cache;
using MinoTia.EIS.ServiceHL7Implementation;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Security.Audit;
using MinoTia.Tracing;
using System.Reflection;

namespace MinoTia.EIS
{
    public class AdministrationImpl : IAdministration
    {
        /// <summary>
        /// Runs once per application domain before the first use of the type, and loads the cache
        /// only if it is not already loaded. If LoadCache throws, the exit trace is still written,
        /// and the exception reaches callers wrapped in a TypeInitializationException.
        /// </summary>
        static AdministrationImpl()
        {
            #region IWTrace Entry
            // The start time is taken before any work so the exit trace can measure the method's
            // duration against it.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            }
            #endregion
            // Make sure the Cache is loaded
            #region Try ... Catch ... finally
            try
            {
                if (!DTOCache.IsLoaded)
                    DTOCache.LoadCache();
            }
            finally
            {
                #region IWTrace Exit
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
                #endregion
            }
            #endregion
        }

        #region IAdministration Members

        /// <summary>
        /// Requires a loaded cache and a known entity type identifier; otherwise it raises the
        /// matching typed fault before anything is purged.
        /// </summary>
        public void PurgeEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
        {
            #region IWTrace Entry
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            }
            #endregion
            #region Try ... Catch ... finally
            try
            {
                // Unlike the static constructor, this does not try to load the cache; it fails
                // with a fault instead.
                if (!DTOCache.IsLoaded)
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError("Cache is not loaded"));
                // Check if it exists
                System.Data.DataRow[] rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select(
                    "IDENTIFIER = '" + (entityTypeIdentifier ?? string.Empty).Replace("'", "''") + "'");
                // The filter above turns a null identifier into an empty string and doubles single
                // quotes. An identifier such as a'b is therefore matched as the literal 'a''b'
                // rather than ending the expression. No matching row means the type is unknown.
                if (rows.Length == 0)
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                        new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                try
                {
                    // Only the first matching row's classifier is read, and the cast requires that
                    // column to hold a string.
                    switch ((string)rows[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
                    {
                        case "HL7-RIM-V3-Entity":
                            #region Purge HL7 Entity
                            // The fully qualified name selects the HL7 implementation rather than
                            // this class of the same name. The purge runs first, so the audit
                            // entry and notification happen only if it returns without throwing.
                            ServiceHL7Implementation.AdministrationImpl adminImpl = new ServiceHL7Implementation.AdministrationImpl();
                            adminImpl.PurgeEntity(
                                domainIdentifier,
                                entityTypeIdentifier,
                                entityIdentifier);

                            // A contract Entity is built from the three inputs so the same object
                            // feeds both the audit record and the notification.
                            Entity entity = new Entity();
                            entity.DomainIdentifier = domainIdentifier;
                            entity.EntityTypeIdentifier = entityTypeIdentifier;
                            entity.Identifier = entityIdentifier;
                            AuditUtils.LogMessage(Security.Audit.AuditLevel.Severe, AuditFacility.MessageTransaction,
                                    Security.Audit.CodeSystem.EIS.PurgeEntity, entity,
                                    InstantHelper.BuildContractDictionary("entity", entity));

                            // The notification gets a UTC timestamp and a fresh GUID string, so
                            // every purge call carries its own token.
                            DateTime now = System.DateTime.Now.ToUniversalTime();
                            string tokenID = System.Guid.NewGuid().ToString();
                            // Notify current automatic links
                            Notification.Notify(entity, now, "delete", tokenID);
                            break;
                            #endregion
                        // Any classifier other than the HL7 one is rejected with a fault, after
                        // the existence check has passed.
                        default:
                            throw new FaultException<UnexpectedError>(
                                new UnexpectedError("Standard not implemented!"));
                    }
                }
                    #region catch (Exception e)
                catch (Exception e)
                {
                    throw e;
                }
                #endregion
            }
            #endregion
            finally
            {
                #region IWTrace Exit
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
                #endregion
            }
        }

        public void RefreshCache()
        {
            #region IWTrace Entry
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            }
            #endregion
            #region Try ... Catch ... finally
            #region Try ... catch
            try
            {
                // Reloads the cache unconditionally, even when it is already loaded.
                DTOCache.LoadCache();
            }
            catch (Exception e)
            {
                // Only the message of the original exception is carried into the fault sent to the
                // caller.
                throw new FaultException<UnexpectedError>(
                    new UnexpectedError(
                        e.Message));
            }
            #endregion
            finally
            {
                #region IWTrace Exit
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
                #endregion
            }
            #endregion
        }

        public void Stop()
        {
            #region IWTrace Entry
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            }
            #endregion
            #region Try ... Finally
            try
            {
                throw new Exception("The method or operation is not implemented.");
            }
            finally
            {
                #region IWTrace Exit
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
                #endregion
            }
            #endregion
        }

        public void Start()
        {
            #region IWTrace Entry
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            }
            #endregion
            #region TRY ... Finally
            try
            {
                throw new Exception("The method or operation is not implemented.");
            }
            finally
            {
                #region IWTrace Exit
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
                #endregion
            }
            #endregion
        }

        #endregion
    }
}
