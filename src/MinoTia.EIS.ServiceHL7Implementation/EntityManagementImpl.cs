/*
 * Writes entities and their trait values to the database for the HL7 service. Both writers first
 * check each given trait against the cached trait assignments of the entity's type. They then
 * compare the given traits with the stored ones as sorted identifier/value pairs, and an identical
 * set ends the call with a NoNotification fault instead of a write. Each write is a single SQL
 * statement that pairs the n-th trait identifier with the n-th value through unnest WITH
 * ORDINALITY.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.DAL;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Generic = MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl;

namespace MinoTia.EIS.ServiceHL7Implementation
{
    public class EntityManagementImpl
    {
        /// <summary>
        /// Stores the entity, active, with its traits. The same entity with the same traits
        /// already stored changes nothing; with other traits it is refused.
        /// </summary>
        public void CreateEntity(Entity entity, DateTime timestamp, string methodeCallIdentifier)
        {
            Generic.CheckDomain(entity.DomainIdentifier);
            CheckTraitsAssigned(entity);
            // The entity is looked up by domain, type and identifier, and FirstOrDefault yields
            // null when no row matches.
            Entity stored = Generic.ReadEntities("e.DOMAIN_IDENTIFIER = @domain AND e.ENTITY_TYPE_IDENTIFIER = @type AND e.IDENTIFIER = @identifier",
                null, "domain", entity.DomainIdentifier, "type", entity.EntityTypeIdentifier, "identifier", entity.Identifier).FirstOrDefault();
            if (stored != null)
            {
                // Traits are compared regardless of order, so stored {A=1,B=2} against given
                // {B=2,A=1} is a repeat that changes nothing. Any difference, even one extra
                // trait, is refused as an existing entity.
                if (SameTraits(stored.TraitList, entity.TraitList))
                    throw new FaultException<NoNotification>(new NoNotification());
                throw new FaultException<UnexpectedError>(new UnexpectedError("The entity " + entity.Identifier + " already exists"));
            }
            // The CTE inserts the ENTITY row and hands its new ENTITY_KEY to the trait insert.
            // With an empty trait list unnest yields no rows, so only the ENTITY row is written.
            EisDAL.Execute("WITH e AS (INSERT INTO ENTITY (DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, IDENTIFIER) VALUES (@domain, @type, @identifier) RETURNING ENTITY_KEY) " +
                "INSERT INTO TRAIT_VALUE (ENTITY_KEY, TRAIT_IDENTIFIER, VALUE) SELECT e.ENTITY_KEY, v.t, v.v FROM e, unnest(@traits::text[], @values::text[]) WITH ORDINALITY v(t, v, n) ORDER BY v.n",
                "domain", entity.DomainIdentifier, "type", entity.EntityTypeIdentifier, "identifier", entity.Identifier,
                "traits", entity.TraitList.Select(trait => trait.Identifier), "values", entity.TraitList.Select(trait => trait.Value));
        }

        /// <summary>
        /// The given traits replace the stored values of those trait identifiers.
        /// </summary>
        public void UpdateTraitValues(Entity entity, DateTime timestamp, string methodeCallIdentifier)
        {
            // The key is resolved once and reused by both the comparison read and the write.
            int key = Generic.EntityKey(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier);
            CheckTraitsAssigned(entity);
            string[] traits = entity.TraitList.Select(trait => trait.Identifier).ToArray();
            // Only the given trait identifiers are read back, so traits the call leaves alone take
            // no part in the comparison: stored {A=1,B=2} with given {A=1} is a no-op.
            if (SameTraits(Generic.ReadEntities("e.ENTITY_KEY = @key", traits.ToList(), "key", key)[0].TraitList, entity.TraitList))
                throw new FaultException<NoNotification>(new NoNotification());
            // All stored values of the given identifiers are deleted and the given pairs inserted
            // in one statement. Traits not named in the call keep their values.
            EisDAL.Execute("WITH d AS (DELETE FROM TRAIT_VALUE WHERE ENTITY_KEY = @key AND TRAIT_IDENTIFIER = ANY(@traits)) " +
                "INSERT INTO TRAIT_VALUE (ENTITY_KEY, TRAIT_IDENTIFIER, VALUE) SELECT @key, v.t, v.v FROM unnest(@traits::text[], @values::text[]) WITH ORDINALITY v(t, v, n) ORDER BY v.n",
                "key", key, "traits", traits, "values", entity.TraitList.Select(trait => trait.Value));
        }

        /// <summary>
        /// The first trait that has no TRAIT_ASSIGNMENT row for the entity's type ends the call
        /// with a TraitNotAssignedToEntityType fault. The check reads DTOCache rather than the
        /// database.
        /// </summary>
        private static void CheckTraitsAssigned(Entity entity)
        {
            foreach (Trait trait in entity.TraitList)
                if (!DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Rows.Cast<DataRow>().Any(row =>
                    (string)row["ENTITY_TYPE_IDENTIFIER"] == entity.EntityTypeIdentifier && (string)row["TRAIT_IDENTIFIER"] == trait.Identifier))
                    throw new FaultException<TraitNotAssignedToEntityType>(new TraitNotAssignedToEntityType(entity.EntityTypeIdentifier));
        }

        private static bool SameTraits(TraitList stored, TraitList given)
        {
            // Each trait becomes identifier, newline, value, and the list is sorted ordinally, so
            // order is ignored but repeats count: [A=1,A=1] differs from [A=1].
            Func<TraitList, string[]> pairs = traits => traits.Select(trait => trait.Identifier + "\n" + trait.Value).OrderBy(pair => pair, StringComparer.Ordinal).ToArray();
            return pairs(stored).SequenceEqual(pairs(given));
        }
    }
}
