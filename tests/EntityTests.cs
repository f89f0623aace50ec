/*
 * Integration tests of entity creation, update, status, paging, purge and faults, run against the
 * running host and its database. xUnit builds a new instance for each test, so the field
 * initializers give each test its own entity type and its own family name. Find and WithStatus
 * filter by these, which keeps other tests' entities out of the results. Traits are compared as
 * comma-joined identifier=value strings, so the assertions depend on the order in which the
 * services return traits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class EntityTests
    {
        private readonly string type = Eis.NewEntityType();
        private readonly string family = Guid.NewGuid().ToString();

        /// <summary>
        /// outputTraits limits the traits returned, as with GivenName only below, and a null
        /// domains list leaves the domains unrestricted.
        /// </summary>
        private List<Entity> Find(List<string> outputTraits = null, List<string> domains = null)
        {
            return Eis.Queries.FindEntitiesByTrait(Eis.Entity(null, null, "FamilyName", family).TraitList, outputTraits, domains, new List<string> { type });
        }

        private List<string> WithStatus(string status)
        {
            return Eis.Queries.ListEntitiesByEntityTypeAndDomain("DOMAIN-A", type, null, new CE { code = status }).Select(e => e.Identifier).ToList();
        }

        [Fact]
        public void ACreatedEntityComesBackWithItsTraits()
        {
            Entity entity = Eis.Entity("DOMAIN-A", type, "FamilyName", family, "GivenName", "Ann", "UID", "1.2:7");

            Assert.Equal(entity.Identifier, Eis.Entities.CreateEntity(entity));

            Assert.Equal(Eis.Traits(entity), Eis.Traits(Eis.Queries.GetInformationForEntity("DOMAIN-A", type, entity.Identifier)));
            Assert.Equal("GivenName=Ann", Eis.Traits(Find(new List<string> { "GivenName" }).Single()));
            Assert.Equal("UID=1.2:7", Eis.Traits(Eis.Queries.FindEntitiesById(new List<string> { entity.Identifier }, type, "DOMAIN-A", new List<string> { "UID" }).Single()));
            // A null domain still lists the entity of this type, although it lives in DOMAIN-A.
            Assert.Equal(entity.Identifier, Eis.Queries.ListEntitiesByEntityTypeAndDomain(null, type, new List<string>(), null).Single().Identifier);
            Assert.Empty(Find(null, new List<string> { "DOMAIN-B" }));
            // An empty type list matches nothing, unlike a null domain list.
            Assert.Empty(Eis.Queries.FindEntitiesByTrait(Eis.Entity(null, null, "FamilyName", family).TraitList, null, null, new List<string>()));
            // The create is audited as a trace line that AuditListener keeps, and that line
            // carries the entity identifier.
            Assert.Contains(AuditListener.Lines, line => line.Contains("AUDIT Info EIS CreateEntity") && line.Contains(entity.Identifier));
        }

        [Fact]
        public void AMissingIdentifierIsMade()
        {
            Entity entity = Eis.Entity("DOMAIN-A", type);
            // An empty identifier makes the service generate a GUID and return it.
            entity.Identifier = "";

            Assert.True(Guid.TryParse(Eis.Entities.CreateEntity(entity), out Guid made));
        }

        [Fact]
        public void UpdateTraitValuesReplacesTheValuesOfTheGivenTraits()
        {
            // GivenName has two values here. The update below replaces both with the single value
            // Anna and leaves FamilyName untouched.
            Entity entity = Eis.Entity("DOMAIN-A", type, "FamilyName", family, "GivenName", "Ann", "GivenName", "Maria");
            Eis.Entities.CreateEntity(entity);

            Eis.Entities.UpdateTraitValues(new Entity { DomainIdentifier = "DOMAIN-A", EntityTypeIdentifier = type, Identifier = entity.Identifier, TraitList = Eis.Entity(null, null, "GivenName", "Anna").TraitList });

            Assert.Equal("FamilyName=" + family + ",GivenName=Anna", Eis.Traits(Eis.Queries.GetInformationForEntity("DOMAIN-A", type, entity.Identifier)));
        }

        [Fact]
        public void StatusChangesShowInTheStatusFilter()
        {
            string identifier = Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type));

            Eis.Entities.InactivateEntity("DOMAIN-A", type, identifier);
            Assert.Equal(new[] { identifier }, WithStatus("inactive"));
            Assert.Empty(WithStatus("active"));

            Eis.Entities.ActivateEntity("DOMAIN-A", type, identifier);
            Assert.Equal(new[] { identifier }, WithStatus("active"));
            Assert.Empty(WithStatus("inactive"));
        }

        [Fact]
        public void PagingReturnsPagesPerDomainThenNothing()
        {
            // Three entities go into DOMAIN-A and two into DOMAIN-B, paged two at a time per
            // domain. The first page takes two from each domain (4), the second takes the one left
            // in DOMAIN-A (1), and the third is empty (0).
            foreach (string domain in new[] { "DOMAIN-A", "DOMAIN-B", "DOMAIN-A", "DOMAIN-B", "DOMAIN-A" })
                Eis.Entities.CreateEntity(Eis.Entity(domain, type, "FamilyName", family));
            // The final assertion requires Find to return these ordered by domain, then
            // identifier, as the sorted paged results are.
            List<string> all = Find().Select(e => e.DomainIdentifier + e.Identifier).ToList();
            List<string> seen = new List<string>();
            string indexes = null;
            List<int> pages = new List<int>();
            List<Entity> page;
            do
            {
                // indexes goes back in as the previous call's out value, so each call resumes
                // where the last page ended; null starts from the beginning.
                page = Eis.Queries.FindEntitiesByTraitWithPaging(Eis.Entity(null, null, "FamilyName", family).TraitList, null, null, null, indexes, 2, out indexes);
                pages.Add(page.Count);
                seen.AddRange(page.Select(e => e.DomainIdentifier + e.Identifier));
            } while (page.Count > 0);

            Assert.Equal(new[] { 4, 1, 0 }, pages);
            // An empty type list yields an empty page.
            Assert.Empty(Eis.Queries.FindEntitiesByTraitWithPaging(Eis.Entity(null, null, "FamilyName", family).TraitList, null, null, new List<string>(), null, 2, out indexes));
            Assert.Equal(all, seen.OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void PurgeEntityRemovesTheEntity()
        {
            string identifier = Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-B", type, "FamilyName", family));

            Eis.Administration.PurgeEntity("DOMAIN-B", type, identifier);

            Assert.Null(Eis.Queries.GetInformationForEntity("DOMAIN-B", type, identifier));
            Assert.Empty(Find());
        }

        [Fact]
        public void ACallThatChangesNothingRaisesNoError()
        {
            Entity entity = Eis.Entity("DOMAIN-A", type, "FamilyName", family);
            Eis.Entities.CreateEntity(entity);

            // Creating an identical entity again returns its identifier instead of a fault. An
            // update with unchanged values and the activation of an already active entity also
            // pass.
            Assert.Equal(entity.Identifier, Eis.Entities.CreateEntity(entity));
            Eis.Entities.UpdateTraitValues(entity);
            Eis.Entities.ActivateEntity("DOMAIN-A", type, entity.Identifier);
            // Once a trait value differs, the same identifier is reported as already existing.
            entity.TraitList[0].Value = "other";
            Assert.Contains("already exists", Eis.Fault<UnexpectedError>(() => Eis.Entities.CreateEntity(entity)).Message);
        }

        [Fact]
        public void WrongInputComesBackAsItsFault()
        {
            // Each kind of wrong input maps to its own fault contract, whose detail names the
            // offending parameter, type or domain.
            Assert.Equal("entity", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Entities.UpdateTraitValues(null)).ParameterName);
            Assert.Equal("Nobody", Eis.Fault<EntityTypeIdentifierDoesNotExist>(() => Eis.Queries.GetInformationForEntity("DOMAIN-A", "Nobody", "x")).EntityTypeIdentifier);
            Assert.Equal("Nowhere", Eis.Fault<DomainIdentifierDoesNotExist>(() => Eis.Entities.CreateEntity(Eis.Entity("Nowhere", type))).DomainIdentifier);
            Assert.Equal("Nowhere", Eis.Fault<DomainIdentifierDoesNotExist>(() => Find(null, new List<string> { "Nowhere" })).DomainIdentifier);
            // Height is not assigned to the type, so creation is refused.
            Assert.Equal(type, Eis.Fault<TraitNotAssignedToEntityType>(() => Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type, "Height", "2"))).EntityTypeIdentifier);
            Assert.Contains("missing", Eis.Fault<UnexpectedError>(() => Eis.Entities.InactivateEntity("DOMAIN-A", type, "missing")).Message);
            Assert.Contains("missing", Eis.Fault<UnexpectedError>(() => Eis.Administration.PurgeEntity("DOMAIN-A", type, "missing")).Message);
        }
    }
}
