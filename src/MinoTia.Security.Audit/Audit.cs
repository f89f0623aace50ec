/*
 * Audit vocabulary: the levels, the facilities and the EIS operation codes under which audit
 * records are filed. A helper turns a flat name, value, name, value argument list into the
 * dictionary attached to a record.
 */
using System.Collections.Generic;

namespace MinoTia.Security.Audit
{
    public enum AuditLevel
    {
        Info,
        Informational,
        Severe
    }

    public enum AuditFacility
    {
        EIS,
        MessageTransaction
    }

    /// <summary>
    /// The codes of the audited operations.
    /// </summary>
    public static class CodeSystem
    {
        public enum EIS
        {
            CreateEntity,
            UpdateTraitValues,
            ActivateEntity,
            InactivateEntity,
            PurgeEntity,
            GetInformationForEntity,
            FindEntitiesByTrait,
            FindEntitiesById,
            ListeEntitiesByEntityTypeAndDomain
        }
    }

    public static class InstantHelper
    {
        /// <summary>
        /// Builds the contract dictionary of an audit record from name, value, name, value, ...
        /// </summary>
        public static Dictionary<string, object> BuildContractDictionary(params object[] nameValuePairs)
        {
            Dictionary<string, object> contract = new Dictionary<string, object>();
            // The i + 1 bound drops a trailing name that has no value. A repeated name keeps its
            // last value, and a name that is not a string throws InvalidCastException.
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                contract[(string)nameValuePairs[i]] = nameValuePairs[i + 1];
            return contract;
        }
    }
}
