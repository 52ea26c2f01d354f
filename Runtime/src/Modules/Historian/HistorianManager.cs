/*
 * Stores tag samples in a SQLite table and reads them back by tag and time range. Initialize must
 * come first, because it sets the config and the connection string. LoadTagConfigurations builds
 * the skip list from the same config. Start opens the connection and creates the table and index,
 * and Stop closes it. One lock guards the connection, so writes and queries run one at a time, and
 * while no connection is open both return without touching storage.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Runtime.Modules.Historian;

/// <summary>
/// The local historian: tag values in a SQLite file (config "storagePath"), written and read while
/// started.
/// </summary>
public sealed class HistorianManager
{
    private readonly object _lock = new object();
    private readonly HashSet<string> _disabledTags = new(StringComparer.OrdinalIgnoreCase);
    private JsonObject _config = new JsonObject();
    private string _connectionString = string.Empty;
    private SqliteConnection? _connection;

    public void Initialize(JsonObject config)
    {
        _config = config;
        // SQLite resolves a relative path such as the default against the process's current
        // directory.
        var storagePath = config["storagePath"]?.GetValue<string>() ?? "historian.db";
        _connectionString = new SqliteConnectionStringBuilder { DataSource = storagePath }.ToString();
    }

    /// <summary>
    /// Reads the config's tag rows; a tag with enabled false is not stored.
    /// </summary>
    public void LoadTagConfigurations()
    {
        _disabledTags.Clear();
        foreach (var row in (_config["tags"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var name = row["tagName"]?.GetValue<string>();
            // Only an explicit false disables a tag. A missing or null "enabled" compares unequal
            // to false, so that tag is still recorded.
            if (!string.IsNullOrWhiteSpace(name) && row["enabled"]?.GetValue<bool>() == false)
                _disabledTags.Add(name);
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            // Disposing any earlier connection first lets Start run again without leaving a second
            // handle open.
            _connection?.Dispose();
            _connection = new SqliteConnection(_connectionString);
            _connection.Open();
            using var command = _connection.CreateCommand();
            // The value column has no declared type, so SQLite keeps each sample in its own
            // storage class, such as integer, real or text. The index on tag and time serves the
            // range query.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS tag_values (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    tag_name TEXT NOT NULL,
                    timestamp_ms INTEGER NOT NULL,
                    value,
                    quality INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_tag_values_tag_time ON tag_values (tag_name, timestamp_ms);
                """;
            command.ExecuteNonQuery();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _connection?.Dispose();
            _connection = null;
            // Clearing the pools releases pooled handles, so the database file is not held open
            // after Stop.
            SqliteConnection.ClearAllPools();
        }
    }

    public void RecordTagValue(string tagName, object? value, int quality)
    {
        lock (_lock)
        {
            if (_connection is null || _disabledTags.Contains(tagName))
                return;

            using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO tag_values (tag_name, timestamp_ms, value, quality) VALUES ($tag, $time, $value, $quality)";
            command.Parameters.AddWithValue("$tag", tagName);
            // The timestamp is the UTC clock at the time of writing, in Unix milliseconds.
            command.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // A null value is stored as SQL NULL, because the parameter takes DBNull rather than a
            // CLR null.
            command.Parameters.AddWithValue("$value", value ?? DBNull.Value);
            command.Parameters.AddWithValue("$quality", quality);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A tag's values between two Unix-millisecond times, oldest first, at most maxRows when above 0.
    /// </summary>
    public IReadOnlyList<(DateTime TimestampUtc, object? Value, int Quality)> QueryTagValues(
        string tagName, long startTimeMs, long endTimeMs, int maxRows = 0)
    {
        var rows = new List<(DateTime, object?, int)>();
        lock (_lock)
        {
            if (_connection is null)
                return rows;

            using var command = _connection.CreateCommand();
            // BETWEEN includes both ends. Ordering by id as well keeps samples with equal
            // timestamps in insertion order.
            command.CommandText = """
                SELECT timestamp_ms, value, quality FROM tag_values
                WHERE tag_name = $tag AND timestamp_ms BETWEEN $start AND $end
                ORDER BY timestamp_ms, id LIMIT $limit
                """;
            command.Parameters.AddWithValue("$tag", tagName);
            command.Parameters.AddWithValue("$start", startTimeMs);
            command.Parameters.AddWithValue("$end", endTimeMs);
            // SQLite treats a negative LIMIT as no limit, so maxRows of 0 or less returns every
            // row in range, while maxRows 100 returns the 100 oldest.
            command.Parameters.AddWithValue("$limit", maxRows > 0 ? maxRows : -1);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Converts the stored milliseconds back to a UTC DateTime and turns SQL NULL back
                // into null.
                rows.Add((DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).UtcDateTime,
                    reader.IsDBNull(1) ? null : reader.GetValue(1),
                    reader.GetInt32(2)));
            }
        }
        return rows;
    }
}
