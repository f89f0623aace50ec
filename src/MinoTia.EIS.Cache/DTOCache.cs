/*
 * Holds four reference DataSets as static properties. LoadCache fills each of them with one
 * unfiltered read through EisDAL.GetData and sets IsLoaded only after all four reads have
 * succeeded. Each DataSet type declares a single table whose name GetData uses as the database
 * table to select from.
 */
using System.Data;
using MinoTia.EIS.DAL;

namespace MinoTia.EIS.Cache
{
    /// <summary>
    /// The reference tables, read once from the database and kept in memory.
    /// </summary>
    public static class DTOCache
    {
        public static bool IsLoaded { get; private set; }

        public static EntityTypeDS EntityTypeDS { get; private set; }

        public static TraitDS TraitDS { get; private set; }

        public static TraitAssignmentDS TraitAssignmentDS { get; private set; }

        public static DomainDS DomainDS { get; private set; }

        public static void LoadCache()
        {
            // An empty DataSet has no PARAMETERS table, so GetData adds no WHERE clause and every
            // row of each table is read.
            DataSet noParameters = new DataSet();
            EntityTypeDS = EisDAL.GetData<EntityTypeDS, DataSet>(noParameters);
            TraitDS = EisDAL.GetData<TraitDS, DataSet>(noParameters);
            TraitAssignmentDS = EisDAL.GetData<TraitAssignmentDS, DataSet>(noParameters);
            DomainDS = EisDAL.GetData<DomainDS, DataSet>(noParameters);
            // Set last: if any read throws, IsLoaded keeps its previous value, although properties
            // assigned before the failure already hold new data.
            IsLoaded = true;
        }
    }

    public class EntityTypeDS : DataSet
    {
        public EntityTypeDS()
        {
            // The table name must equal the database table's name, because GetData builds its
            // SELECT from it.
            ENTITY_TYPE = Tables.Add("ENTITY_TYPE");
        }

        public DataTable ENTITY_TYPE { get; private set; }
    }

    public class TraitDS : DataSet
    {
        public TraitDS()
        {
            TRAIT = Tables.Add("TRAIT");
        }

        public DataTable TRAIT { get; private set; }
    }

    public class TraitAssignmentDS : DataSet
    {
        public TraitAssignmentDS()
        {
            TRAIT_ASSIGNMENT = Tables.Add("TRAIT_ASSIGNMENT");
        }

        public DataTable TRAIT_ASSIGNMENT { get; private set; }
    }

    public class DomainDS : DataSet
    {
        public DomainDS()
        {
            DOMAIN = Tables.Add("DOMAIN");
        }

        public DataTable DOMAIN { get; private set; }
    }
}
