/*
 * Tests of linking, merging and conflict detection between entities of one type across DOMAIN-A
 * and DOMAIN-B. Each test gets a fresh entity type and family name from its own instance. As a
 * result, the rules added with Rule apply only to that test's entities, and Found sees only them.
 * An entity created after the rules are in place is compared with the existing ones: a LINK match
 * becomes a link, and a CONFLICT match becomes a recorded conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class LinkTests
    {
        private readonly string type = Eis.NewEntityType();
        private readonly string family = Guid.NewGuid().ToString();

        static LinkTests()
        {
            // exact_match must exist before Rule can refer to it; the insert is skipped when the
            // row is already there.
            Eis.Sql("INSERT INTO LINK_MATCH VALUES ('exact_match') ON CONFLICT DO NOTHING");
        }

        private string Create(string domain, params string[] traits)
        {
            return Eis.Entities.CreateEntity(Eis.Entity(domain, type, traits));
        }

        private void Rule(string trait, string linkType, string condition, string detail = null)
        {
            Eis.Links.AddTraitToLinkAlgorithm(new LinkTrait { EntityTypeIdentifier = type, TraitIdentifier = trait, Detail = detail, Match = "exact_match", LinkType = linkType, ConditionOperator = condition });
        }

        /// <summary>
        /// A null domains list returns links in every domain, while a list keeps only the linked
        /// entities in those domains.
        /// </summary>
        private List<string> Linked(string domain, string identifier, List<string> domains = null)
        {
            return Eis.Queries.ListLinkedEntities(domain, type, identifier, domains).Select(e => e.Identifier).ToList();
        }

        private List<string> Conflicting(string domain, string identifier)
        {
            return Eis.Links.ListConflictingEntities(domain, type, identifier, null).Select(e => e.Identifier).ToList();
        }

        private List<string> Found()
        {
            return Eis.Queries.FindEntitiesByTrait(Eis.Entity(null, null, "FamilyName", family).TraitList, null, null, new List<string> { type }).Select(e => e.Identifier).ToList();
        }

        [Fact]
        public void MergesAreMadeUndoneAndSplit()
        {
            string target = Create("DOMAIN-A", "FamilyName", family);
            string deprecated = Create("DOMAIN-A", "FamilyName", family, "GivenName", "Bo");

            // After the merge, only the target is found by family name; the deprecated entity
            // drops out of searches.
            Eis.Entities.MergeEntities("DOMAIN-A", type, target, deprecated, true);
            Assert.Equal(new[] { target }, Found());

            Assert.Equal(deprecated, Eis.Entities.UndoMergeEntities("DOMAIN-A", type, target, deprecated));
            Assert.Equal(new[] { target, deprecated }.OrderBy(i => i), Found().OrderBy(i => i));
            Assert.Contains("not merged", Eis.Fault<UnexpectedError>(() => Eis.Entities.UnMergeEntities("DOMAIN-A", type, target, deprecated, false)).Message);

            Eis.Entities.MergeEntities("DOMAIN-A", type, target, deprecated, false);
            // Here the deprecated entity is passed before the target. The returned identifier
            // carries the deprecated entity's traits and is found beside the target.
            string split = Eis.Entities.UnMergeEntities("DOMAIN-A", type, deprecated, target, false);
            Assert.Equal("FamilyName=" + family + ",GivenName=Bo", Eis.Traits(Eis.Queries.GetInformationForEntity("DOMAIN-A", type, split)));
            Assert.Equal(new[] { target, split }.OrderBy(i => i), Found().OrderBy(i => i));
        }

        [Fact]
        public void LinkedEntitiesListEachOtherUntilUnlinked()
        {
            string first = Create("DOMAIN-A");
            string second = Create("DOMAIN-B");

            Eis.Entities.LinkEntities("DOMAIN-A", type, first, "DOMAIN-B", type, second);

            Assert.Equal(new[] { second }, Linked("DOMAIN-A", first));
            // The link is seen from both sides, and the domains filter keeps only the linked
            // entities in the named domains.
            Assert.Equal(new[] { first }, Linked("DOMAIN-B", second, new List<string> { "DOMAIN-A" }));
            Assert.Empty(Linked("DOMAIN-B", second, new List<string> { "DOMAIN-B" }));

            // Unlinking with the two entities in reverse order removes the link from both sides.
            Eis.Entities.UnlinkEntities("DOMAIN-B", type, second, "DOMAIN-A", type, first);
            Assert.Empty(Linked("DOMAIN-A", first));
            Assert.Empty(Linked("DOMAIN-B", second));
        }

        [Fact]
        public void CreatingAMatchingEntityLinksItOrRecordsTheConflict()
        {
            // FamilyName and BirthDate must both match for a link, and a UID equal to another
            // entity's UID under root 1.2 marks a conflict.
            Rule("FamilyName", "LINK", "AND");
            Rule("BirthDate", "LINK", "AND");
            Rule("UID", "CONFLICT", "OR", "1.2");
            string first = Create("DOMAIN-A", "FamilyName", family, "BirthDate", "2000-01-01", "UID", "1.2:5");

            // The same family name and birth date link this entity to first; its UID 1.2:6
            // differs, so there is no conflict.
            string linked = Create("DOMAIN-B", "FamilyName", family, "BirthDate", "2000-01-01", "UID", "1.2:6");
            Entity sameIdentifier = Eis.Entity("DOMAIN-B", type, "FamilyName", family, "BirthDate", "1999-01-01", "UID", "1.2:5", "GivenName", "Cy");
            // Reuses first's identifier in DOMAIN-B with another birth date but the same UID
            // 1.2:5. It is therefore not linked and is recorded as conflicting with first.
            sameIdentifier.Identifier = first;
            string conflicting = Eis.Entities.CreateEntity(sameIdentifier);

            Assert.Equal(new[] { linked }, Linked("DOMAIN-A", first));
            Assert.Equal(new[] { conflicting }, Conflicting("DOMAIN-A", first));
            Assert.Equal(new[] { first }, Conflicting("DOMAIN-B", conflicting));
            // Keyed by the conflicting entity, with first as the value. The key carries only the
            // requested traits, GivenName and UID, in the entity's own order.
            Dictionary<Entity, Entity> conflicts = Eis.Links.ListConflicts(new List<string> { "DOMAIN-A", "DOMAIN-B" }, type, new List<string> { "GivenName", "UID" });
            Assert.Equal(conflicting + ">" + first, String.Join(";", conflicts.Select(c => c.Key.Identifier + ">" + c.Value.Identifier)));
            Assert.Equal("UID=1.2:5,GivenName=Cy", Eis.Traits(conflicts.Keys.Single()));
            // Listing DOMAIN-B alone returns no conflict, even though the conflicting entity lives
            // there.
            Assert.Empty(Eis.Links.ListConflicts(new List<string> { "DOMAIN-B" }, type, null));
        }

        [Fact]
        public void AllAndRulesButOneOrRuleMustMatch()
        {
            // Every AND rule and at least one OR rule must match. Family alone, GivenName without
            // the family, and a UID under root 9.9 instead of 1.2 do not link; only family plus
            // GivenName Di does.
            Rule("FamilyName", "LINK", "AND");
            Rule("GivenName", "LINK", "OR");
            Rule("UID", "LINK", "OR", "1.2");
            string first = Create("DOMAIN-A", "FamilyName", family, "GivenName", "Di", "UID", "9.9:1");

            Create("DOMAIN-B", "FamilyName", family);
            Create("DOMAIN-B", "FamilyName", "other", "GivenName", "Di");
            Create("DOMAIN-B", "FamilyName", family, "UID", "9.9:1");
            string byGivenName = Create("DOMAIN-B", "FamilyName", family, "GivenName", "Di");

            Assert.Equal(new[] { byGivenName }, Linked("DOMAIN-A", first));
        }

        [Fact]
        public void AnUnknownEntityIsRefused()
        {
            string known = Create("DOMAIN-A");

            Assert.Contains("missing", Eis.Fault<UnexpectedError>(() => Eis.Entities.LinkEntities("DOMAIN-A", type, known, "DOMAIN-B", type, "missing")).Message);
            Assert.Contains("missing", Eis.Fault<UnexpectedError>(() => Eis.Entities.MergeEntities("DOMAIN-A", type, known, "missing", false)).Message);
            Assert.Contains("missing", Eis.Fault<UnexpectedError>(() => Eis.Queries.ListLinkedEntities("DOMAIN-A", type, "missing", null)).Message);
            // A null entity identifier is a missing parameter fault, not an unknown-entity error.
            Assert.Equal("entityIdentifier", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Links.ListConflictingEntities("DOMAIN-A", type, null, null)).ParameterName);
        }
    }
}
