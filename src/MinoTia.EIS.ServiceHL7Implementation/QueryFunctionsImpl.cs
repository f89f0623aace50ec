/*
 * Answers the HL7 query operations by building SQL conditions on the entity alias e and passing
 * them, with named parameters, to the generic ReadEntities, together with the trait identifiers to
 * return. The trait search keeps only entities that hold every input pair, and a null list of
 * domains or types turns that filter off. Paging runs the full search and cuts each domain's
 * results in memory. Each domain's progress travels between calls in an ampersand-separated token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.Extension.EIS;
using Generic = MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl;

namespace MinoTia.EIS.ServiceHL7Implementation
{
    public class QueryFunctionsImpl
    {
        /// <summary>
        /// Active entities, not merged, of the types and domains (null: all) that hold every
        /// input trait with an equal value.
        /// </summary>
        private const string Search = "e.STATUS = 'active' AND e.MERGED_INTO IS NULL " +
            "AND (@domains::text[] IS NULL OR e.DOMAIN_IDENTIFIER = ANY(@domains)) " +
            "AND (@types::text[] IS NULL OR e.ENTITY_TYPE_IDENTIFIER = ANY(@types)) " +
            "AND NOT EXISTS (SELECT 1 FROM unnest(@traits::text[], @values::text[]) q(t, v) WHERE NOT EXISTS " +
            "(SELECT 1 FROM TRAIT_VALUE s WHERE s.ENTITY_KEY = e.ENTITY_KEY AND s.TRAIT_IDENTIFIER = q.t AND s.VALUE = q.v))";

        /// <summary>
        /// The entity with all its traits; null when it is not stored.
        /// </summary>
        public Entity GetInformationForEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
        {
            // The domain is checked before the read. An entity that is not stored gives null
            // through FirstOrDefault.
            Generic.CheckDomain(domainIdentifier);
            return Generic.ReadEntities("e.DOMAIN_IDENTIFIER = @domain AND e.ENTITY_TYPE_IDENTIFIER = @type AND e.IDENTIFIER = @identifier", null,
                "domain", domainIdentifier, "type", entityTypeIdentifier, "identifier", entityIdentifier).FirstOrDefault();
        }

        /// <summary>
        /// With an empty input trait list the inner NOT EXISTS over unnest is always true, so every
        /// active, unmerged entity of the chosen domains and types is returned.
        /// </summary>
        public List<Entity> FindEntitiesByTrait(TraitList traitListInput, List<string> traitListOutputIdentifiers, List<string> domainIdentifiers, List<string> entityTypeIdentifiers)
        {
            return Generic.ReadEntities(Search, traitListOutputIdentifiers, "domains", domainIdentifiers, "types", entityTypeIdentifiers,
                "traits", traitListInput.Select(trait => trait.Identifier), "values", traitListInput.Select(trait => trait.Value));
        }

        /// <summary>
        /// A page of FindEntitiesByTrait: at most pageCount entities of each domain, after those
        /// that lastIndexes says the domain has returned; lastIndexesResult says how far each
        /// domain has got, written domain=count&amp;domain=count.
        /// </summary>
        public List<Entity> FindEntitiesByTraitWithPaging(TraitList traitListInput, List<string> traitListOutputIdentifiers, List<string> domainIdentifiers,
            List<string> entityTypeIdentifiers, string lastIndexes, int pageCount, out string lastIndexesResult)
        {
            // A token such as d1=10&d2=5 becomes a count per domain, with keys unescaped so that a
            // domain containing & or = survives the round trip. A part without =, a count that is
            // not a number, or a repeated domain throws here.
            Dictionary<string, int> returned = String.IsNullOrEmpty(lastIndexes) ? new Dictionary<string, int>() : lastIndexes.Split('&')
                .Select(index => index.Split('=')).ToDictionary(index => Uri.UnescapeDataString(index[0]), index => Int32.Parse(index[1]));
            List<Entity> page = new List<Entity>();
            // Every call reads the whole result set and groups it by domain. GroupBy keeps the
            // groups in the order each domain first appears.
            foreach (IGrouping<string, Entity> domain in FindEntitiesByTrait(traitListInput, traitListOutputIdentifiers, domainIdentifiers, entityTypeIdentifiers)
                .GroupBy(entity => entity.DomainIdentifier))
            {
                int skip;
                // A domain missing from the token keeps skip at 0, the default TryGetValue leaves.
                returned.TryGetValue(domain.Key, out skip);
                page.AddRange(domain.Skip(skip).Take(pageCount));
                // Worked example: 25 entities, skip 20, pageCount 10, so Take yields 5 and the
                // count becomes min(25, 30) = 25. Math.Max stops a negative pageCount, for which
                // Take returns nothing, from moving the count backwards.
                returned[domain.Key] = Math.Min(domain.Count(), skip + Math.Max(pageCount, 0));
            }
            // Domains in the token that matched nothing this time are kept with their old counts,
            // because the dictionary is only ever added to.
            lastIndexesResult = String.Join("&", returned.Select(index => Uri.EscapeDataString(index.Key) + "=" + index.Value));
            return page;
        }

        /// <summary>
        /// The entities of the type that are not merged, of the domain and the status code when given.
        /// </summary>
        public List<Entity> ListEntitiesByEntityTypeAndDomain(string domainIdentifier, string entityTypeIdentifier, List<string> traitIdentifiers, CE status)
        {
            // A null domain skips the check and means any domain in the SQL below.
            if (domainIdentifier != null)
                Generic.CheckDomain(domainIdentifier);
            // A null domain or status turns its condition off through the IS NULL test. Unlike
            // Search, this condition keeps inactive entities when no status is given.
            return Generic.ReadEntities("e.MERGED_INTO IS NULL AND e.ENTITY_TYPE_IDENTIFIER = @type AND (@domain::text IS NULL OR e.DOMAIN_IDENTIFIER = @domain) " +
                "AND (@status::text IS NULL OR e.STATUS = @status)", traitIdentifiers,
                "type", entityTypeIdentifier, "domain", domainIdentifier, "status", status == null ? null : status.code);
        }

        public List<Entity> FindEntitiesById(List<string> entityIdentifiers, string entityTypeIdentifier, string domainIdentifier, List<string> traitListOutputIdentifiers)
        {
            if (domainIdentifier != null)
                Generic.CheckDomain(domainIdentifier);
            // Unlike the other lookups here, merged entities are not excluded. Identifiers that
            // are not stored are simply absent from the result.
            return Generic.ReadEntities("e.ENTITY_TYPE_IDENTIFIER = @type AND e.IDENTIFIER = ANY(@identifiers) AND (@domain::text IS NULL OR e.DOMAIN_IDENTIFIER = @domain)",
                traitListOutputIdentifiers, "type", entityTypeIdentifier, "identifiers", entityIdentifiers, "domain", domainIdentifier);
        }
    }
}
