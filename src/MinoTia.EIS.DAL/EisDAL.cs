/*
 * Maps DataSets onto PostgreSQL tables by table name through Npgsql. GetData builds a SELECT for
 * each table from an optional PARAMETERS row, and UpdateData writes each changed row back by its
 * primary key inside one transaction. Query and Execute run SQL given by the caller. Every call
 * opens its own connection from the EIS connection string and disposes of it before returning.
 * Values travel as named parameters that Command builds from a flat name, value list, while table
 * and column names are put straight into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Npgsql;

namespace MinoTia.EIS.DAL
{
    /// <summary>
    /// The error codes that the database reports for the service's own errors.
    /// </summary>
    public enum EIS_ERROR_CODE
    {
        /// <summary>
        /// Starting at 1, the following codes number on in order up to 6.
        /// </summary>
        LINK_TRAIT_ALREADY_ASSIGNED_TO_ENTITY_TYPE = 1,
        LINK_ALGORITHM_FUNCTION_SPECIFIED_UNKNOWN,
        LINK_TRAIT_DOES_NOT_EXISTS,
        FUNCTION_FOR_MATCH_DOES_NOT_EXISTS,
        FUNCTION_FOR_MATCH_ALREADY_EXISTS,
        FUNCTION_FOR_MATCH_IS_IN_USE_BY_LINK_ALGORITHM
    }

    /// <summary>
    /// Reads and writes DataSets whose tables are named after the tables of the database
    /// (PostgreSQL, connection string EIS).
    /// </summary>
    public static class EisDAL
    {
        /// <summary>
        /// Fills each table of TResult from the table of that name, filtered by the non-null
        /// columns of the first row of the table PARAMETERS of the parameters, if any.
        /// </summary>
        public static TResult GetData<TResult, TParams>(TParams parameters)
            where TResult : DataSet, new()
            where TParams : DataSet
        {
            TResult result = new TResult();
            DataTable parameterTable = parameters.Tables["PARAMETERS"];
            using (NpgsqlConnection connection = Open())
            {
                // Only the first PARAMETERS row counts, and only its non-null columns become
                // filters: a row with PK_LINK_TRAIT = 5 gives WHERE PK_LINK_TRAIT =
                // @PK_LINK_TRAIT, while a missing or empty table, or an all-null row, gives no
                // filter.
                List<DataColumn> filter = parameterTable == null || parameterTable.Rows.Count == 0 ? new List<DataColumn>() :
                    parameterTable.Columns.Cast<DataColumn>().Where(column => !parameterTable.Rows[0].IsNull(column)).ToList();
                // Flattened into name, value pairs for Command; each parameter name equals its
                // column name, matching the @name placeholders.
                object[] namesAndValues = filter.SelectMany(column => new object[] { column.ColumnName, parameterTable.Rows[0][column] }).ToArray();
                foreach (DataTable table in result.Tables)
                {
                    // The same filter is applied to every table of TResult, so each of those
                    // tables must have the filter columns. ORDER BY 1 sorts by the first column of
                    // the database table.
                    string sql = "SELECT * FROM " + table.TableName +
                        (filter.Count > 0 ? " WHERE " + String.Join(" AND ", filter.Select(column => column.ColumnName + " = @" + column.ColumnName)) : "") + " ORDER BY 1";
                    // Fill adds the read rows to the typed table, creating columns it lacks; the
                    // connection stays open for the next table.
                    new NpgsqlDataAdapter(Command(connection, sql, namesAndValues)).Fill(table);
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts, updates and deletes the changed rows of each table by the table's primary key,
        /// in one transaction, and writes the values that the database generated back into the rows.
        /// </summary>
        public static void UpdateData<T>(T data) where T : DataSet
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                foreach (DataTable table in data.Tables)
                {
                    // Tables are handled in Tables order and rows in row order; deleted rows are
                    // still in Rows with state Deleted and so are written too.
                    foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Unchanged).ToList())
                    {
                        NpgsqlCommand command = new NpgsqlCommand("", connection, transaction);
                        // Added rows need no key condition. Modified and deleted rows find the
                        // stored row by the Original key values, so a row whose key was edited
                        // still matches its old database row.
                        string key = String.Join(" AND ", table.PrimaryKey.Select(column => column.ColumnName + " = @key_" + column.ColumnName));
                        if (row.RowState != DataRowState.Added)
                            foreach (DataColumn column in table.PrimaryKey)
                                command.Parameters.AddWithValue("key_" + column.ColumnName, row[column, DataRowVersion.Original]);
                        List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
                        switch (row.RowState)
                        {
                            case DataRowState.Added:
                                // Auto-increment columns, such as the negative temporary keys, and
                                // null columns are left out of the INSERT, so the database
                                // supplies their values.
                                columns = columns.Where(column => !column.AutoIncrement && !row.IsNull(column)).ToList();
                                command.CommandText = "INSERT INTO " + table.TableName + " (" + String.Join(", ", columns.Select(column => column.ColumnName)) +
                                    ") VALUES (" + String.Join(", ", columns.Select(column => "@" + column.ColumnName)) + ") RETURNING *";
                                break;
                            case DataRowState.Modified:
                                // Every non-key column is written, changed or not.
                                columns = columns.Except(table.PrimaryKey).ToList();
                                command.CommandText = "UPDATE " + table.TableName + " SET " +
                                    String.Join(", ", columns.Select(column => column.ColumnName + " = @" + column.ColumnName)) + " WHERE " + key;
                                break;
                            // Only Deleted reaches this case, since Unchanged rows were filtered
                            // out; a deleted row sends no column values, because its current
                            // values can no longer be read.
                            default:
                                columns.Clear();
                                command.CommandText = "DELETE FROM " + table.TableName + " WHERE " + key;
                                break;
                        }
                        foreach (DataColumn column in columns)
                            command.Parameters.AddWithValue(column.ColumnName, row[column]);
                        int affected;
                        using (NpgsqlDataReader reader = command.ExecuteReader())
                        {
                            // RETURNING * hands back the stored row, and each returned column that
                            // the DataTable also has is copied into it; a temporary key of -1 is
                            // thereby replaced by the generated one.
                            if (row.RowState == DataRowState.Added && reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                    if (table.Columns.Contains(reader.GetName(i)))
                                        row[reader.GetName(i)] = reader.GetValue(i);
                                // An insert that returned its row counts as one affected row.
                                affected = 1;
                            }
                            else
                                affected = reader.RecordsAffected;
                        }
                        // Throwing here leaves before Commit, so disposing the transaction rolls
                        // back every statement of this call, and AcceptChanges is not reached,
                        // which leaves the row states as they were.
                        if (affected == 0)
                            throw new DBConcurrencyException("No row of " + table.TableName + " has the key of the " +
                                row.RowState.ToString().ToLowerInvariant() + " row");
                    }
                }
                transaction.Commit();
            }
            // Done only after Commit: rows become Unchanged and deleted rows are removed, so
            // calling UpdateData again on the same DataSet writes nothing.
            data.AcceptChanges();
        }

        /// <summary>
        /// Runs a query whose values are given as parameters: name, value, name, value, ...
        /// </summary>
        internal static DataTable Query(string sql, params object[] namesAndValues)
        {
            DataTable result = new DataTable();
            using (NpgsqlConnection connection = Open())
                new NpgsqlDataAdapter(Command(connection, sql, namesAndValues)).Fill(result);
            return result;
        }

        /// <summary>
        /// Runs a statement whose values are given as parameters and returns the rows it changed.
        /// </summary>
        internal static int Execute(string sql, params object[] namesAndValues)
        {
            using (NpgsqlConnection connection = Open())
                return Command(connection, sql, namesAndValues).ExecuteNonQuery();
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] namesAndValues)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            // Pairs are read two at a time, and a trailing name without a value is ignored: ("a",
            // 1, "b") adds only @a.
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                object value = namesAndValues[i + 1];
                // Any string sequence, such as a List<string>, becomes a string array, which
                // Npgsql sends as a PostgreSQL text array for the ANY(@...) conditions.
                if (value is IEnumerable<string>)
                    value = ((IEnumerable<string>)value).ToArray();
                // Null is sent as DBNull, that is SQL NULL, which the @x::text[] IS NULL checks
                // elsewhere rely on.
                command.Parameters.AddWithValue((string)namesAndValues[i], value ?? DBNull.Value);
            }
            return command;
        }

        private static NpgsqlConnection Open()
        {
            // The caller owns the returned open connection and has to dispose of it.
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["EIS"].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
