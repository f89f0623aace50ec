/*
 * Tests of link algorithm administration: registering and removing matching functions, and adding,
 * reading, modifying and deleting link traits, including the faults for invalid rules. Functions
 * are created in the database under fresh names before they are registered. Each rule is bound to
 * a new entity type, so tests do not see each other's rules. Database errors come back as
 * UnexpectedError faults whose message carries the database text, such as duplicate key or foreign
 * key.
 */
using System;
using System.Linq;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class LinkAlgorithmTests
    {
        static LinkAlgorithmTests()
        {
            // Registers exact_match, which Rule uses as its match. ON CONFLICT DO NOTHING lets the
            // insert pass when the row already exists.
            Eis.Sql("INSERT INTO LINK_MATCH VALUES ('exact_match') ON CONFLICT DO NOTHING");
        }

        private static LinkTrait Rule(string type, string trait, string detail = null)
        {
            // A LINK rule combined with AND that uses exact_match; each test changes the fields it
            // needs.
            return new LinkTrait { EntityTypeIdentifier = type, TraitIdentifier = trait, Detail = detail, Match = "exact_match", LinkType = "LINK", ConditionOperator = "AND" };
        }

        private static string Fields(LinkTrait rule)
        {
            // Joins every field, showing a null Detail as null, so two rules compare as one
            // string.
            return String.Join("|", rule.LinkTraitIdentifier, rule.TraitIdentifier, rule.Detail ?? "null", rule.Match, rule.EntityTypeIdentifier, rule.LinkType, rule.ConditionOperator);
        }

        [Fact]
        public void InsertFunctionTakesOnlyADatabaseFunction()
        {
            string name = "match_" + Guid.NewGuid().ToString("N");
            // A two-argument text function that returns true when both arguments are equal; it
            // exists in the database, so InsertFunction accepts it.
            Eis.Sql("CREATE FUNCTION " + name + "(text, text) RETURNS boolean AS 'SELECT $1 = $2' LANGUAGE sql");

            Eis.Links.InsertFunction(name);

            Assert.Contains(name, Eis.Links.GetAllFunctions());
            // A name with no database function behind it is refused, and registering the same name
            // twice hits the table's unique key.
            Assert.Contains("No function", Eis.Fault<UnexpectedError>(() => Eis.Links.InsertFunction(name + "_missing")).Message);
            Assert.Contains("duplicate key", Eis.Fault<UnexpectedError>(() => Eis.Links.InsertFunction(name)).Message);
            Assert.Equal("functionName", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Links.InsertFunction(null)).ParameterName);
        }

        [Fact]
        public void LinkTraitsAreAddedReadModifiedAndDeleted()
        {
            string type = Eis.NewEntityType();
            LinkTrait rule = Rule(type, "FamilyName");

            // The service assigns the rule's number, which the later reads and changes use.
            rule.LinkTraitIdentifier = Eis.Links.AddTraitToLinkAlgorithm(rule);

            Assert.True(rule.LinkTraitIdentifier > 0);
            Assert.Equal(Fields(rule), Fields(Eis.Links.GetLinkTrait(rule.LinkTraitIdentifier)));
            // The type is new, so this rule is the only one for it among all link traits.
            Assert.Equal(Fields(rule), Fields(Eis.Links.GetAllLinkTraits().Single(r => r.EntityTypeIdentifier == type)));

            rule.TraitIdentifier = "UID";
            rule.Detail = "1.2.3";
            rule.LinkType = "CONFLICT";
            rule.ConditionOperator = "OR";
            Eis.Links.ModifyTraitFromLinkAlgorithm(rule);
            Assert.Equal(Fields(rule), Fields(Eis.Links.GetLinkTrait(rule.LinkTraitIdentifier)));

            Eis.Links.DeleteTraitFromLinkAlgorithm(rule.LinkTraitIdentifier);
            Assert.Null(Eis.Links.GetLinkTrait(rule.LinkTraitIdentifier));
            // Deleting the same number again is an error, not a no-op.
            Eis.Fault<UnexpectedError>(() => Eis.Links.DeleteTraitFromLinkAlgorithm(rule.LinkTraitIdentifier));
        }

        [Fact]
        public void AFunctionInUseCannotBeDeleted()
        {
            string name = "match_" + Guid.NewGuid().ToString("N");
            Eis.Sql("CREATE FUNCTION " + name + "(text, text) RETURNS boolean AS 'SELECT $1 = $2' LANGUAGE sql");
            Eis.Links.InsertFunction(name);
            LinkTrait rule = Rule(Eis.NewEntityType(), "GivenName");
            rule.Match = name;
            rule.LinkTraitIdentifier = Eis.Links.AddTraitToLinkAlgorithm(rule);

            // The rule's Match references the function, so the database refuses the delete until
            // the rule is gone.
            Assert.Contains("foreign key", Eis.Fault<UnexpectedError>(() => Eis.Links.DeleteFunction(name)).Message);

            Eis.Links.DeleteTraitFromLinkAlgorithm(rule.LinkTraitIdentifier);
            Eis.Links.DeleteFunction(name);
            Assert.DoesNotContain(name, Eis.Links.GetAllFunctions());
        }

        [Fact]
        public void InvalidLinkTraitsAreRefusedWithTheirFaults()
        {
            string type = Eis.NewEntityType();
            string bare = "T" + Guid.NewGuid().ToString("N");
            // A type without trait assignments, made known by RefreshCache, for the not-assigned
            // fault below.
            Eis.Sql("INSERT INTO ENTITY_TYPE VALUES ('" + bare + "', 'HL7-RIM-V3-Entity')");
            Eis.Administration.RefreshCache();

            Assert.Equal("linkTrait", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Links.AddTraitToLinkAlgorithm(null)).ParameterName);
            // A UID rule without Detail is refused, and the fault names Detail as the missing
            // value.
            Assert.Equal("Detail", Eis.Fault<NullMethodeParameterOrNoValueStored>(() => Eis.Links.AddTraitToLinkAlgorithm(Rule(type, "UID"))).ParameterName);
            Assert.Equal("unknown", Eis.Fault<EntityTypeIdentifierDoesNotExist>(() => Eis.Links.AddTraitToLinkAlgorithm(Rule("unknown", "UID", "1"))).EntityTypeIdentifier);
            Assert.Equal("Height", Eis.Fault<TraitIdentifierDoesNotExist>(() => Eis.Links.ModifyTraitFromLinkAlgorithm(Rule(type, "Height"))).TraitIdentifier);
            Assert.Equal(bare, Eis.Fault<TraitNotAssignedToEntityType>(() => Eis.Links.AddTraitToLinkAlgorithm(Rule(bare, "GivenName"))).EntityTypeIdentifier);
        }

        [Fact]
        public void TheDatabaseRefusesTheSameTraitTwiceForOneType()
        {
            LinkTrait rule = Rule(Eis.NewEntityType(), "BirthDate");
            Eis.Links.AddTraitToLinkAlgorithm(rule);

            Assert.Contains("duplicate key", Eis.Fault<UnexpectedError>(() => Eis.Links.AddTraitToLinkAlgorithm(rule)).Message);
        }
    }
}
