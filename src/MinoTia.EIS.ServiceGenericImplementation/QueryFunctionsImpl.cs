/*
 * Answers read-only queries about entities, their links and the reference data. Links and
 * conflicts come from ENTITY_LINK through EisDAL.Query, while domains, entity types and traits
 * come from the DTOCache tables, which must have been loaded first. EntityKey turns a domain, type
 * and identifier into ENTITY_KEY after checking the domain against the cache, and ReadEntities
 * builds Entity objects and their traits in two queries, for Partners and other callers that pass
 * their own WHERE condition. A domain list given as null reaches SQL as a NULL text array, and the
 * @domains::text[] IS NULL checks then lift the domain limit.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.DAL;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS.ServiceGenericImplementation
{
    /// <summary>
    /// The queries that do not depend on a standard, and the reading of stored entities that the
    /// back ends share.
    /// </summary>
    public class QueryFunctionsImpl
    {
        public List<Entity> ListLinkedEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers)
        {
            return Partners(domainIdentifier, entityTypeIdentifier, entityIdentifier, domainIdentifiers, "LINK");
        }

        public List<Entity> ListConflictingEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers)
        {
            return Partners(domainIdentifier, entityTypeIdentifier, entityIdentifier, domainIdentifiers, "CONFLICT");
        }

        /// <summary>
        /// Each CONFLICT pair of the entity type with both ends in the domains (null: all), once,
        /// from its first entity to its second, without traits.
        /// </summary>
        public Dictionary<Entity, Entity> ListConflicts(List<string> domainIdentifiers, string entityTypeIdentifier)
        {
            Dictionary<Entity, Entity> conflicts = new Dictionary<Entity, Entity>();
            // Both ends must be of the given type and, when domains are listed, both must lie in
            // them, so a pair with one end outside is left out; an empty list, unlike null,
            // matches no domain. Rows come sorted by first domain and identifier, then by second.
            foreach (DataRow row in EisDAL.Query(
                "SELECT f.DOMAIN_IDENTIFIER, f.IDENTIFIER, s.DOMAIN_IDENTIFIER, s.IDENTIFIER FROM ENTITY_LINK l " +
                "JOIN ENTITY f ON f.ENTITY_KEY = l.FIRST_ENTITY_KEY JOIN ENTITY s ON s.ENTITY_KEY = l.SECOND_ENTITY_KEY " +
                "WHERE l.LINK_TYPE = 'CONFLICT' AND f.ENTITY_TYPE_IDENTIFIER = @type AND s.ENTITY_TYPE_IDENTIFIER = @type " +
                "AND (@domains::text[] IS NULL OR (f.DOMAIN_IDENTIFIER = ANY(@domains) AND s.DOMAIN_IDENTIFIER = ANY(@domains))) " +
                "ORDER BY 1, 2, 3, 4", "type", entityTypeIdentifier, "domains", domainIdentifiers).Rows)
            {
                // These entities carry no TraitList, and their type is taken from the argument,
                // since the query filtered on it.
                conflicts.Add(
                    new Entity { DomainIdentifier = (string)row[0], EntityTypeIdentifier = entityTypeIdentifier, Identifier = (string)row[1] },
                    new Entity { DomainIdentifier = (string)row[2], EntityTypeIdentifier = entityTypeIdentifier, Identifier = (string)row[3] });
            }
            return conflicts;
        }

        public List<SupportDomain> ListSupportedDomains()
        {
            // Read from the cache, so a domain stored after the last LoadCache is not listed.
            return DTOCache.DomainDS.DOMAIN.Rows.Cast<DataRow>()
                .Select(row => new SupportDomain { Identifier = (string)row["IDENTIFIER"], Name = (string)row["NAME"] }).ToList();
        }

        /// <summary>
        /// The entity types of each classifier, limited to the listed classifiers (null: all).
        /// </summary>
        public List<SupportedEntityClassifier> ListSupportedEntityTypesClassifiers(List<string> listOfEntitiesTypesClassifier)
        {
            // Groups the cached entity types by classifier, in the order in which each classifier
            // first occurs in the cached table. A listed classifier without entity types yields no
            // group.
            return DTOCache.EntityTypeDS.ENTITY_TYPE.Rows.Cast<DataRow>()
                .GroupBy(row => (string)row["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"])
                .Where(group => listOfEntitiesTypesClassifier == null || listOfEntitiesTypesClassifier.Contains(group.Key))
                .Select(group => new SupportedEntityClassifier
                {
                    Identifier = group.Key,
                    EntityTypeIdentifiers = group.Select(row => (string)row["IDENTIFIER"]).ToList()
                }).ToList();
        }

        public List<SupportedTrait> ListTraitDefinitions(List<string> listOfTraitsIdentifiers)
        {
            // DESCRIPTION may be empty, since as string turns DBNull into null, whereas IDENTIFIER
            // is cast and has to be set.
            return DTOCache.TraitDS.TRAIT.Rows.Cast<DataRow>()
                .Where(row => listOfTraitsIdentifiers == null || listOfTraitsIdentifiers.Contains((string)row["IDENTIFIER"]))
                .Select(row => new SupportedTrait { Identifier = (string)row["IDENTIFIER"], Description = row["DESCRIPTION"] as string }).ToList();
        }

        /// <summary>
        /// The partners of an entity by links of the type, on either side, in the domains (null: all).
        /// </summary>
        private static List<Entity> Partners(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers, string linkType)
        {
            // Resolving the key first faults on an unknown domain or entity before the link query
            // runs.
            int key = EntityKey(domainIdentifier, entityTypeIdentifier, entityIdentifier);
            // The UNION gathers partners from both sides of each pair and removes duplicates, so a
            // partner linked in both orders appears once. The domain limit applies to the partners
            // only, and null trait identifiers return all their traits.
            return ReadEntities(
                "e.ENTITY_KEY IN (SELECT SECOND_ENTITY_KEY FROM ENTITY_LINK WHERE FIRST_ENTITY_KEY = @key AND LINK_TYPE = @type " +
                "UNION SELECT FIRST_ENTITY_KEY FROM ENTITY_LINK WHERE SECOND_ENTITY_KEY = @key AND LINK_TYPE = @type) " +
                "AND (@domains::text[] IS NULL OR e.DOMAIN_IDENTIFIER = ANY(@domains))",
                null, "key", key, "type", linkType, "domains", domainIdentifiers);
        }

        internal static void CheckDomain(string domainIdentifier)
        {
            // Looked up in the cached DOMAIN table with exact, case-sensitive comparison.
            if (!DTOCache.DomainDS.DOMAIN.Rows.Cast<DataRow>().Any(row => (string)row["IDENTIFIER"] == domainIdentifier))
                throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
        }

        /// <summary>
        /// The key of a stored entity. An unknown domain or entity is refused.
        /// </summary>
        internal static int EntityKey(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
        {
            CheckDomain(domainIdentifier);
            // All three values must match, so the same identifier under another type or domain is
            // a different entity.
            DataTable found = EisDAL.Query(
                "SELECT ENTITY_KEY FROM ENTITY WHERE DOMAIN_IDENTIFIER = @domain AND ENTITY_TYPE_IDENTIFIER = @type AND IDENTIFIER = @identifier",
                "domain", domainIdentifier, "type", entityTypeIdentifier, "identifier", entityIdentifier);
            if (found.Rows.Count == 0)
                throw new FaultException<UnexpectedError>(new UnexpectedError(
                    "The entity " + entityIdentifier + " of type " + entityTypeIdentifier + " does not exist in the domain " + domainIdentifier));
            // ENTITY_KEY must come back as a 32-bit integer, since the boxed value is unboxed
            // straight to int.
            return (int)found.Rows[0][0];
        }

        /// <summary>
        /// The entities e that the condition selects, ordered by domain and identifier, with their
        /// traits limited to the trait identifiers (null: all).
        /// </summary>
        internal static List<Entity> ReadEntities(string condition, List<string> traitIdentifiers, params object[] namesAndValues)
        {
            // byKey lets the second query attach each trait to its entity by key, while entities
            // keeps the first query's order.
            Dictionary<int, Entity> byKey = new Dictionary<int, Entity>();
            List<Entity> entities = new List<Entity>();
            // The condition is put into the SQL as it stands and must refer to ENTITY by the alias
            // e; its parameters arrive through namesAndValues.
            foreach (DataRow row in EisDAL.Query("SELECT e.ENTITY_KEY, e.DOMAIN_IDENTIFIER, e.ENTITY_TYPE_IDENTIFIER, e.IDENTIFIER FROM ENTITY e WHERE " +
                condition + " ORDER BY e.DOMAIN_IDENTIFIER, e.IDENTIFIER", namesAndValues).Rows)
            {
                Entity entity = new Entity
                {
                    DomainIdentifier = (string)row[1],
                    EntityTypeIdentifier = (string)row[2],
                    Identifier = (string)row[3],
                    TraitList = new TraitList()
                };
                byKey.Add((int)row[0], entity);
                entities.Add(entity);
            }
            // Skipped when nothing matched, so an empty result costs one query; every returned
            // entity, even one without traits, has a non-null TraitList.
            if (entities.Count > 0)
                foreach (DataRow row in EisDAL.Query("SELECT ENTITY_KEY, TRAIT_IDENTIFIER, VALUE FROM TRAIT_VALUE WHERE ENTITY_KEY = ANY(@keys) " +
                    "AND (@traits::text[] IS NULL OR TRAIT_IDENTIFIER = ANY(@traits)) ORDER BY TRAIT_VALUE_KEY",
                    "keys", byKey.Keys.ToArray(), "traits", traitIdentifiers).Rows)
                    byKey[(int)row[0]].TraitList.Add(new Trait { Identifier = (string)row[1], Value = (string)row[2] });
            return entities;
        }
    }
}
