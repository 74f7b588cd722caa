/*
 * Stores metrics and analytics in SQLite and hands back the unsent rows for sending. Every method
 * opens its own connection to the file path it is given and closes it before returning, so no
 * connection is kept between calls. The expected order is InitializeTables once, then inserts at
 * any time; a sender reads GetUnsentRows and, after a successful send, passes those row ids to
 * MarkRowsSent so the same rows are not read again. Timestamps are stored as round-trip ISO 8601
 * UTC strings.
 */
using Microsoft.Data.Sqlite;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// The metrics database: one SQLite file with a metrics and an analytics table. Each row keeps
    /// a sent flag so the agent sends it once. Values always go in as parameters.
    /// </summary>
    public static class DatabaseUtils
    {
        /// <summary>A stored row; Info is the dimension of a metric, or the info of an analytic.</summary>
        public record Row(long Id, string Name, long Value, string? Info, string? EndpointId, string Timestamp);

        public const string MetricsTable = "metrics";
        public const string AnalyticsTable = "analytics";

        public static void InitializeTables(string databaseFilePath)
        {
            // Creates the folder of the database file first, because SQLite creates the file but
            // not missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFilePath))!);
            // IF NOT EXISTS makes repeated calls harmless; sent defaults to 0, so inserts need not
            // name it.
            Execute(databaseFilePath,
                "CREATE TABLE IF NOT EXISTS metrics (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, value INTEGER NOT NULL, " +
                "dimension TEXT, timestamp TEXT NOT NULL, sent INTEGER NOT NULL DEFAULT 0);" +
                "CREATE TABLE IF NOT EXISTS analytics (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, value INTEGER NOT NULL, " +
                "info TEXT, endpoint_id TEXT, timestamp TEXT NOT NULL, sent INTEGER NOT NULL DEFAULT 0);");
        }

        public static void InsertMetric(string databaseFilePath, string name, long value, string? dimension)
        {
            Execute(databaseFilePath,
                "INSERT INTO metrics (name, value, dimension, timestamp) VALUES ($name, $value, $dimension, $timestamp)",
                ("$name", name), ("$value", value), ("$dimension", dimension), ("$timestamp", Now()));
        }

        public static void InsertAnalytic(string databaseFilePath, string name, long value, string info, string endpointId)
        {
            Execute(databaseFilePath,
                "INSERT INTO analytics (name, value, info, endpoint_id, timestamp) VALUES ($name, $value, $info, $endpointId, $timestamp)",
                ("$name", name), ("$value", value), ("$info", info), ("$endpointId", endpointId), ("$timestamp", Now()));
        }

        /// <summary>Rows of the metrics or analytics table whose sent flag is not set, oldest first.</summary>
        public static List<Row> GetUnsentRows(string databaseFilePath, string table)
        {
            // Any table name other than AnalyticsTable reads the metrics table. The metrics query
            // selects NULL in the endpoint position so both tables fill the same Row shape, with
            // dimension landing in Info; ORDER BY id returns rows in insertion order.
            var sql = table == AnalyticsTable
                ? "SELECT id, name, value, info, endpoint_id, timestamp FROM analytics WHERE sent = 0 ORDER BY id"
                : "SELECT id, name, value, dimension, NULL, timestamp FROM metrics WHERE sent = 0 ORDER BY id";
            var rows = new List<Row>();
            using var connection = Open(databaseFilePath);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Name, value and timestamp are NOT NULL columns, so only Info and EndpointId need
                // the null check.
                rows.Add(new Row(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5)));
            }
            return rows;
        }

        public static void MarkRowsSent(string databaseFilePath, string table, IEnumerable<long> ids)
        {
            // As in GetUnsentRows, any table name other than AnalyticsTable marks metrics rows.
            var sql = table == AnalyticsTable ? "UPDATE analytics SET sent = 1 WHERE id = $id" : "UPDATE metrics SET sent = 1 WHERE id = $id";
            using var connection = Open(databaseFilePath);
            // All updates commit together, so either every id given is marked sent or none is; an
            // empty id list commits an empty transaction.
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // One prepared parameter is reused, changing only its value for each id.
            var idParameter = command.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in ids)
            {
                idParameter.Value = id;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Round-trip format keeps UTC and sub-second precision.
        /// </summary>
        private static string Now() => DateTime.UtcNow.ToString("o");

        private static SqliteConnection Open(string databaseFilePath)
        {
            // Built through the builder so the path is quoted into a valid connection string.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFilePath }.ToString());
            connection.Open();
            return connection;
        }

        private static void Execute(string databaseFilePath, string sql, params (string Name, object? Value)[] parameters)
        {
            using var connection = Open(databaseFilePath);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                // A null value becomes DBNull.Value so the column is stored as SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            command.ExecuteNonQuery();
        }
    }
}
