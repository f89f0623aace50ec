/*
 * Typed DataSets for the link algorithm tables, each table built on EisDataTable so that its rows
 * are the nested row class with typed properties. LinkAlgorithmTrait, and LinkAlgorithmTraits
 * through inheritance, carry LINK_ALGORITHM with a generated integer key. Match carries
 * LINK_MATCH, keyed by function name, and ParametersLinkAlgorithm carries the PARAMETERS row that
 * EisDAL.GetData turns into a WHERE filter. Table and column names must match the database,
 * because EisDAL builds its SQL from them.
 */
using System;
using System.Data;
using MinoTia.EIS.DAL;

namespace MinoTia.EIS.DTOGenericService.LinkAlgorithmManagement
{
    /// <summary>
    /// The rules of the link algorithm: table LINK_ALGORITHM.
    /// </summary>
    public class LinkAlgorithmTrait : DataSet
    {
        /// <summary>
        /// The table is made and added in the constructor, so the parameterless new() that
        /// EisDAL.GetData calls yields a DataSet ready to fill.
        /// </summary>
        public LinkAlgorithmTrait()
        {
            LINK_ALGORITHM = new LINK_ALGORITHMDataTable();
            Tables.Add(LINK_ALGORITHM);
        }

        public LINK_ALGORITHMDataTable LINK_ALGORITHM { get; private set; }

        public class LINK_ALGORITHMDataTable : EisDataTable<LINK_ALGORITHMRow>
        {
            public LINK_ALGORITHMDataTable() : base("LINK_ALGORITHM", builder => new LINK_ALGORITHMRow(builder))
            {
                DataColumn key = Columns.Add("PK_LINK_TRAIT", typeof(int));
                // The database generates the key; new rows hold a negative one until they are stored.
                key.AutoIncrement = true;
                // With seed and step of -1, rows made in this table get keys -1, -2, -3 in order
                // of creation; being auto-increment, the column is left out of the INSERT and
                // overwritten with the returned key.
                key.AutoIncrementSeed = -1;
                key.AutoIncrementStep = -1;
                // EisDAL.UpdateData uses this key in the WHERE clause of updates and deletes.
                PrimaryKey = new DataColumn[] { key };
                // All other columns are strings that may hold null.
                foreach (string column in new string[] { "TRAIT_IDENTIFIER", "DETAIL", "MATCH", "ENTITY_TYPE_IDENTIFIER", "ENTITY_LINK_TYPE", "OPERATOR" })
                    Columns.Add(column, typeof(string));
            }

            public LINK_ALGORITHMRow NewLINK_ALGORITHMRow()
            {
                // NewRow goes through EisDataTable.NewRowFromBuilder, so the cast holds; the row
                // is not in the table until it is added.
                return (LINK_ALGORITHMRow)NewRow();
            }

            public void AddLINK_ALGORITHMRow(LINK_ALGORITHMRow row)
            {
                Rows.Add(row);
            }
        }

        public class LINK_ALGORITHMRow : DataRow
        {
            internal LINK_ALGORITHMRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int PK_LINK_TRAIT
            {
                // Unboxing throws InvalidCastException when the column holds DBNull.
                get { return (int)this["PK_LINK_TRAIT"]; }
                set { this["PK_LINK_TRAIT"] = value; }
            }

            public string TRAIT_IDENTIFIER
            {
                // The getter's as string turns DBNull into null and the setter turns null back
                // into DBNull, so callers only ever see null for an empty value; the other string
                // properties below work the same way.
                get { return this["TRAIT_IDENTIFIER"] as string; }
                set { this["TRAIT_IDENTIFIER"] = (object)value ?? DBNull.Value; }
            }

            public string DETAIL
            {
                get { return this["DETAIL"] as string; }
                set { this["DETAIL"] = (object)value ?? DBNull.Value; }
            }

            public string MATCH
            {
                get { return this["MATCH"] as string; }
                set { this["MATCH"] = (object)value ?? DBNull.Value; }
            }

            public string ENTITY_TYPE_IDENTIFIER
            {
                get { return this["ENTITY_TYPE_IDENTIFIER"] as string; }
                set { this["ENTITY_TYPE_IDENTIFIER"] = (object)value ?? DBNull.Value; }
            }

            public string ENTITY_LINK_TYPE
            {
                get { return this["ENTITY_LINK_TYPE"] as string; }
                set { this["ENTITY_LINK_TYPE"] = (object)value ?? DBNull.Value; }
            }

            public string OPERATOR
            {
                get { return this["OPERATOR"] as string; }
                set { this["OPERATOR"] = (object)value ?? DBNull.Value; }
            }
        }
    }

    /// <summary>
    /// All the rules of the link algorithm: the same table LINK_ALGORITHM.
    /// </summary>
    public class LinkAlgorithmTraits : LinkAlgorithmTrait
    {
    }

    /// <summary>
    /// The match functions: table LINK_MATCH.
    /// </summary>
    public class Match : DataSet
    {
        public Match()
        {
            LINK_MATCH = new LINK_MATCHDataTable();
            Tables.Add(LINK_MATCH);
        }

        public LINK_MATCHDataTable LINK_MATCH { get; private set; }

        public class LINK_MATCHDataTable : EisDataTable<LINK_MATCHRow>
        {
            public LINK_MATCHDataTable() : base("LINK_MATCH", builder => new LINK_MATCHRow(builder))
            {
                // The function name is the table's only column and also its primary key.
                PrimaryKey = new DataColumn[] { Columns.Add("MATCH", typeof(string)) };
            }

            public LINK_MATCHRow NewLINK_MATCHRow()
            {
                return (LINK_MATCHRow)NewRow();
            }

            public void AddLINK_MATCHRow(LINK_MATCHRow row)
            {
                Rows.Add(row);
            }
        }

        public class LINK_MATCHRow : DataRow
        {
            internal LINK_MATCHRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string MATCH
            {
                // Unlike the LINK_ALGORITHM strings, this getter casts, so DBNull would throw; a
                // key column refuses null once the row is in the table.
                get { return (string)this["MATCH"]; }
                set { this["MATCH"] = value; }
            }
        }
    }

    /// <summary>
    /// The parameters of a query of the link algorithm: table PARAMETERS.
    /// </summary>
    public class ParametersLinkAlgorithm : DataSet
    {
        public ParametersLinkAlgorithm()
        {
            PARAMETERS = new PARAMETERSDataTable();
            Tables.Add(PARAMETERS);
        }

        public PARAMETERSDataTable PARAMETERS { get; private set; }

        public class PARAMETERSDataTable : EisDataTable<PARAMETERSRow>
        {
            public PARAMETERSDataTable() : base("PARAMETERS", builder => new PARAMETERSRow(builder))
            {
                // No primary key, as the table only carries filter values: PK_LINK_TRAIT left null
                // reads every rule, while PK_LINK_TRAIT = 7 reads only the rule with key 7.
                Columns.Add("PK_LINK_TRAIT", typeof(int));
            }

            public PARAMETERSRow NewPARAMETERSRow()
            {
                return (PARAMETERSRow)NewRow();
            }

            public void AddPARAMETERSRow(PARAMETERSRow row)
            {
                Rows.Add(row);
            }
        }

        public class PARAMETERSRow : DataRow
        {
            internal PARAMETERSRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int PK_LINK_TRAIT
            {
                // Throws when the value was never set, since DBNull cannot be unboxed to int.
                get { return (int)this["PK_LINK_TRAIT"]; }
                set { this["PK_LINK_TRAIT"] = value; }
            }
        }
    }
}
