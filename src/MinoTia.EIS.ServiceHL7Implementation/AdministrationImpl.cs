/*
 * Deletes one ENTITY row, found by the key that the generic query functions derive from the
 * domain, entity type and entity identifier.
 */
using MinoTia.EIS.DAL;
using Generic = MinoTia.EIS.ServiceGenericImplementation.QueryFunctionsImpl;

namespace MinoTia.EIS.ServiceHL7Implementation
{
    public class AdministrationImpl
    {
        /// <summary>
        /// Deletes the entity with its traits and links.
        /// </summary>
        public void PurgeEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
        {
            EisDAL.Execute("DELETE FROM ENTITY WHERE ENTITY_KEY = @key",
                "key", Generic.EntityKey(domainIdentifier, entityTypeIdentifier, entityIdentifier));
        }
    }
}
