using System.Collections.Generic;
using System.Data;
using System.Linq;
using MinoTia.EIS.DAL;
using MinoTia.HL7.ITS.Extension.EIS;
using Generic = MinoTia.EIS.ServiceGenericImplementation;

namespace MinoTia.EIS
{
    /// <summary>
    /// Links a new entity to the stored ones that the rules of the link algorithm match.
    /// </summary>
    public static class AutomaticLink
    {
        /// <summary>
        /// For each link type, the rules of the entity's type: another stored entity matches when
        /// every AND rule matches and, where OR rules exist, one of them does.
        /// </summary>
        public static void Link(Entity entity)
        {
            List<LinkTrait> rules = new LinkAlgorithmManagement().GetAllLinkTraits();
            if (rules == null)
                return;
            int key = Generic.QueryFunctionsImpl.EntityKey(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier);
            foreach (IGrouping<string, LinkTrait> linkType in rules.Where(rule => rule.EntityTypeIdentifier == entity.EntityTypeIdentifier).GroupBy(rule => rule.LinkType))
            {
                IEnumerable<int> matches = null;
                foreach (LinkTrait rule in linkType.Where(rule => rule.ConditionOperator == "AND"))
                    matches = matches == null ? Matches(key, rule) : matches.Intersect(Matches(key, rule));
                List<LinkTrait> orRules = linkType.Where(rule => rule.ConditionOperator == "OR").ToList();
                if (orRules.Count > 0)
                {
                    IEnumerable<int> any = orRules.SelectMany(rule => Matches(key, rule)).ToList();
                    matches = matches == null ? any : matches.Intersect(any);
                }
                foreach (int other in matches.Distinct().ToList())
                    Generic.EntityManagementImpl.AddLink(key, other, linkType.Key);
            }
        }

        /// <summary>
        /// The other active, not merged entities of the type for which the rule's match function
        /// is true on a pair of values of the rule's trait; for UID, values whose root is the
        /// rule's Detail. The function's name was checked when LINK_MATCH took it.
        /// </summary>
        private static List<int> Matches(int key, LinkTrait rule)
        {
            return EisDAL.Query("SELECT DISTINCT o.ENTITY_KEY FROM ENTITY n JOIN ENTITY o ON o.ENTITY_TYPE_IDENTIFIER = n.ENTITY_TYPE_IDENTIFIER AND o.ENTITY_KEY <> n.ENTITY_KEY " +
                "JOIN TRAIT_VALUE nv ON nv.ENTITY_KEY = n.ENTITY_KEY JOIN TRAIT_VALUE ov ON ov.ENTITY_KEY = o.ENTITY_KEY AND ov.TRAIT_IDENTIFIER = nv.TRAIT_IDENTIFIER " +
                "WHERE n.ENTITY_KEY = @key AND o.STATUS = 'active' AND o.MERGED_INTO IS NULL AND nv.TRAIT_IDENTIFIER = @trait " +
                "AND (nv.TRAIT_IDENTIFIER <> 'UID' OR (starts_with(nv.VALUE, @root::text || ':') AND starts_with(ov.VALUE, @root::text || ':'))) " +
                "AND " + rule.Match + "(nv.VALUE, ov.VALUE)", "key", key, "trait", rule.TraitIdentifier, "root", rule.Detail)
                .Rows.Cast<DataRow>().Select(row => (int)row[0]).ToList();
        }
    }
}
