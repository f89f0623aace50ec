/*
 * Changes stored entities through single SQL statements run by EisDAL: status changes, merging one
 * entity into another, undoing or splitting that merge, and adding or removing LINK pairs. Public
 * methods first resolve identifiers to ENTITY_KEY values through QueryFunctionsImpl.EntityKey,
 * which faults on an unknown domain or entity before any statement runs. ENTITY_LINK pairs are
 * treated as unordered: inserting and deleting check both orders of the two keys.
 */
using System;
using System.Data;
using System.ServiceModel;
using MinoTia.EIS.DAL;
using MinoTia.EIS.FaultContracts;

namespace MinoTia.EIS.ServiceGenericImplementation
{
    /// <summary>
    /// Status, merges and links of stored entities, whatever their standard.
    /// </summary>
    public class EntityManagementImpl
    {
        public void InactivateEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, DateTime timestamp, string methodeCallIdentifier)
        {
            // An entity that is already inactive faults with NoNotification; see SetStatus.
            SetStatus(domainIdentifier, entityTypeIdentifier, entityIdentifier, "inactive");
        }

        public void ActivateEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, DateTime timestamp, string methodeCallIdentifier)
        {
            SetStatus(domainIdentifier, entityTypeIdentifier, entityIdentifier, "active");
        }

        /// <summary>
        /// The deprecated entity is merged into the target, and inactivated when asked.
        /// </summary>
        public void MergeEntities(string domainIdentifier, string entityTypeIdentifier, string targetEntityIdentifier, string deprecatedEntityIdentifier, bool inactivateRequest)
        {
            // Both keys are resolved before the update, so an unknown entity faults before
            // anything changes.
            int target = QueryFunctionsImpl.EntityKey(domainIdentifier, entityTypeIdentifier, targetEntityIdentifier);
            int deprecated = QueryFunctionsImpl.EntityKey(domainIdentifier, entityTypeIdentifier, deprecatedEntityIdentifier);
            // The deprecated entity points to the target through MERGED_INTO; its status changes
            // only when inactivateRequest is true, otherwise the CASE keeps the stored status.
            EisDAL.Execute("UPDATE ENTITY SET MERGED_INTO = @target, STATUS = CASE WHEN @inactivate THEN 'inactive' ELSE STATUS END WHERE ENTITY_KEY = @deprecated",
                "target", target, "inactivate", inactivateRequest, "deprecated", deprecated);
        }

        /// <summary>
        /// Undoes the merge between the two entities; returns the identifier of the one that had
        /// been merged away.
        /// </summary>
        public string UndoMergeEntities(string domainIdentifier, string entityTypeIdentifier, string firstEntityIdentifier, string secondEntityIdentifier)
        {
            // The two identifiers may come in either order; MergedAway picks whichever entity
            // points to the other.
            DataRow merged = MergedAway(domainIdentifier, entityTypeIdentifier, firstEntityIdentifier, secondEntityIdentifier);
            // The merged-away entity is set active whatever status it had before.
            EisDAL.Execute("UPDATE ENTITY SET MERGED_INTO = NULL, STATUS = 'active' WHERE ENTITY_KEY = @key", "key", merged["ENTITY_KEY"]);
            return (string)merged["IDENTIFIER"];
        }

        /// <summary>
        /// Splits the entity that had been merged away off as a new active entity with its traits;
        /// the merged record stays as history. Returns the new identifier.
        /// </summary>
        public string UnMergeEntities(string domainIdentifier, string entityTypeIdentifier, string firstEntityIdentifier, string secondEntityIdentifier)
        {
            DataRow merged = MergedAway(domainIdentifier, entityTypeIdentifier, firstEntityIdentifier, secondEntityIdentifier);
            // A fresh GUID string becomes the identifier of the split-off entity.
            string identifier = Guid.NewGuid().ToString();
            // One statement inserts the new ENTITY row and, through the key the CTE returns,
            // copies every TRAIT_VALUE of the merged-away entity to it, so both inserts succeed or
            // fail together. ORDER BY keeps the copies in the order of the originals' keys, which
            // ReadEntities uses to order traits. The old entity keeps its MERGED_INTO.
            EisDAL.Execute("WITH n AS (INSERT INTO ENTITY (DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, IDENTIFIER) VALUES (@domain, @type, @identifier) RETURNING ENTITY_KEY) " +
                "INSERT INTO TRAIT_VALUE (ENTITY_KEY, TRAIT_IDENTIFIER, VALUE) SELECT n.ENTITY_KEY, v.TRAIT_IDENTIFIER, v.VALUE FROM n, TRAIT_VALUE v " +
                "WHERE v.ENTITY_KEY = @key ORDER BY v.TRAIT_VALUE_KEY",
                "domain", domainIdentifier, "type", entityTypeIdentifier, "identifier", identifier, "key", merged["ENTITY_KEY"]);
            return identifier;
        }

        public void LinkEntities(string firstDomainIdentifier, string firstEntityTypeIdentifier, string firstEntityIdentifier,
            string secondDomainIdentifier, string secondEntityTypeIdentifier, string secondEntityIdentifier)
        {
            // The first entity's key becomes FIRST_ENTITY_KEY of the stored pair.
            AddLink(QueryFunctionsImpl.EntityKey(firstDomainIdentifier, firstEntityTypeIdentifier, firstEntityIdentifier),
                QueryFunctionsImpl.EntityKey(secondDomainIdentifier, secondEntityTypeIdentifier, secondEntityIdentifier), "LINK");
        }

        public void UnlinkEntities(string firstDomainIdentifier, string firstEntityTypeIdentifier, string firstEntityIdentifier,
            string secondDomainIdentifier, string secondEntityTypeIdentifier, string secondEntityIdentifier)
        {
            // Removes the LINK pair in whichever order it was stored, while CONFLICT links between
            // the same two entities stay. Removing a link that does not exist changes nothing and
            // raises no fault.
            EisDAL.Execute("DELETE FROM ENTITY_LINK WHERE LINK_TYPE = 'LINK' AND " +
                "((FIRST_ENTITY_KEY = @first AND SECOND_ENTITY_KEY = @second) OR (FIRST_ENTITY_KEY = @second AND SECOND_ENTITY_KEY = @first))",
                "first", QueryFunctionsImpl.EntityKey(firstDomainIdentifier, firstEntityTypeIdentifier, firstEntityIdentifier),
                "second", QueryFunctionsImpl.EntityKey(secondDomainIdentifier, secondEntityTypeIdentifier, secondEntityIdentifier));
        }

        /// <summary>
        /// Links the two entities by the link type (LINK or CONFLICT), unless they are already.
        /// </summary>
        internal static void AddLink(int first, int second, string linkType)
        {
            // INSERT ... SELECT ... WHERE NOT EXISTS adds the row only if no link of this type
            // joins the two keys in either order, so adding A-B after B-A does nothing. Values go
            // by column position, so ENTITY_LINK's first three columns must be first key, second
            // key and link type.
            EisDAL.Execute("INSERT INTO ENTITY_LINK SELECT @first, @second, @type WHERE NOT EXISTS (SELECT 1 FROM ENTITY_LINK WHERE LINK_TYPE = @type AND " +
                "((FIRST_ENTITY_KEY = @first AND SECOND_ENTITY_KEY = @second) OR (FIRST_ENTITY_KEY = @second AND SECOND_ENTITY_KEY = @first)))",
                "first", first, "second", second, "type", linkType);
        }

        private static void SetStatus(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, string status)
        {
            int key = QueryFunctionsImpl.EntityKey(domainIdentifier, entityTypeIdentifier, entityIdentifier);
            // The STATUS <> @status condition makes a repeated call match no row: activating an
            // entity that is already active updates 0 rows and faults with NoNotification.
            if (EisDAL.Execute("UPDATE ENTITY SET STATUS = @status WHERE ENTITY_KEY = @key AND STATUS <> @status", "status", status, "key", key) == 0)
                throw new FaultException<NoNotification>(new NoNotification());
        }

        /// <summary>
        /// Of two entities, the one merged into the other. Two entities that are not merged are refused.
        /// </summary>
        private static DataRow MergedAway(string domainIdentifier, string entityTypeIdentifier, string firstEntityIdentifier, string secondEntityIdentifier)
        {
            int first = QueryFunctionsImpl.EntityKey(domainIdentifier, entityTypeIdentifier, firstEntityIdentifier);
            int second = QueryFunctionsImpl.EntityKey(domainIdentifier, entityTypeIdentifier, secondEntityIdentifier);
            // Only a direct merge counts, A into B or B into A; for A merged into B and B into C,
            // the pair A and C is not found.
            DataTable merged = EisDAL.Query("SELECT ENTITY_KEY, IDENTIFIER FROM ENTITY WHERE (ENTITY_KEY = @first AND MERGED_INTO = @second) " +
                "OR (ENTITY_KEY = @second AND MERGED_INTO = @first)", "first", first, "second", second);
            if (merged.Rows.Count == 0)
                throw new FaultException<UnexpectedError>(new UnexpectedError(
                    "The entities " + firstEntityIdentifier + " and " + secondEntityIdentifier + " are not merged"));
            return merged.Rows[0];
        }
    }
}
