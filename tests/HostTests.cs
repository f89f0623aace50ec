/*
 * Tests of the host as a whole. They check that every endpoint answers and that RefreshCache
 * reloads entity types inserted straight into the database. They also check that Start and Stop
 * fault and that the reference lists honour their filter arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class HostTests
    {
        [Fact]
        public void TheHostAnswersOnAllFiveEndpoints()
        {
            Assert.NotNull(Eis.Queries.ListSupportedDomains());
            Eis.Administration.RefreshCache();
            Assert.Equal("entity", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Entities.CreateEntity(null)).ParameterName);
            Eis.Links.GetAllLinkTraits();
            // The identifier returned by Subscribe is passed straight to Unsubscribe, so the
            // subscription is removed again.
            Eis.Subscriber.Unsubscribe(Eis.Subscriber.Subscribe("http://localhost:8091/none/", null, null, null));
        }

        [Fact]
        public void RefreshCacheMakesANewEntityTypeKnown()
        {
            string type = "T" + System.Guid.NewGuid().ToString("N");
            // Inserted without trait assignments, so the entity below is created with no traits.
            Eis.Sql("INSERT INTO ENTITY_TYPE VALUES ('" + type + "', 'HL7-RIM-V3-Entity')");
            // Until RefreshCache runs, the services go by their cached types and reject the new
            // one.
            Assert.Equal(type, Eis.Fault<EntityTypeIdentifierDoesNotExist>(() => Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type))).EntityTypeIdentifier);

            Eis.Administration.RefreshCache();

            Assert.NotNull(Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type)));
            Assert.Contains(type, Eis.Queries.ListSupportedEntityTypesClassifiers(null).Single(c => c.Identifier == "HL7-RIM-V3-Entity").EntityTypeIdentifiers);
        }

        [Fact]
        public void StartAndStopAreNotImplemented()
        {
            Assert.Throws<FaultException>(() => Eis.Administration.Start());
            Assert.Throws<FaultException>(() => Eis.Administration.Stop());
        }

        [Fact]
        public void TheReferenceListsAreLimitedByTheirArguments()
        {
            Assert.Equal(new[] { "DOMAIN-A:Domain A", "DOMAIN-B:Domain B" }, Eis.Queries.ListSupportedDomains().Select(d => d.Identifier + ":" + d.Name));
            Assert.Empty(Eis.Queries.ListSupportedEntityTypesClassifiers(new List<string> { "other" }));
            Assert.Contains("Person", Eis.Queries.ListSupportedEntityTypesClassifiers(new List<string> { "HL7-RIM-V3-Entity" }).Single().EntityTypeIdentifiers);
            // Sorted here, so the assertion does not rely on the order in which the service
            // returns trait definitions.
            Assert.Equal(new[] { "BirthDate:Date of birth", "UID:Unique identifier, written root:extension" },
                Eis.Queries.ListTraitDefinitions(new List<string> { "UID", "BirthDate" }).Select(t => t.Identifier + ":" + t.Description).OrderBy(t => t));
            // A null list returns every trait definition: four in all, the same traits that
            // NewEntityType assigns.
            Assert.Equal(4, Eis.Queries.ListTraitDefinitions(null).Count);
        }
    }
}
