/*
 * Keeps a SQLite table of imported assets and mirrors its identifiers and filenames in two
 * in-memory sets, so skip checks never query the database. The constructor opens the database,
 * ensures the schema exists and loads the existing rows into the sets. Record writes a row and
 * then adds to the sets, and IsBackedUp reads only the sets. The connection stays open for the
 * object's lifetime and is closed by Dispose.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace PhotoDriveViewer.P2P.Backup;

/// <summary>
/// The record of what has already been imported, kept in a SQLite table beside the
/// backup. An asset counts as backed up when either its local identifier or its
/// original filename has been recorded.
/// </summary>
public sealed class BackupIndex : IDisposable
{
    readonly SqliteConnection _connection;
    /// <summary>
    /// Ordinal comparison makes matches case-sensitive, so "IMG_1.JPG" and "img_1.jpg" count as
    /// different filenames.
    /// </summary>
    readonly HashSet<string> _knownAssetIDs = new(StringComparer.Ordinal);
    readonly HashSet<string> _knownFilenames = new(StringComparer.Ordinal);

    public BackupIndex(string databasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        _connection.Open();
        try
        {
            using (var pragma = _connection.CreateCommand())
            {
                pragma.CommandText = @"PRAGMA journal_mode=WAL;";
                pragma.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                // IF NOT EXISTS lets the same statement run against a new database or an existing
                // one, and the index supports lookups by original_filename.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS backup_records (
    local_identifier TEXT PRIMARY KEY,
    original_filename TEXT NOT NULL,
    file_size INTEGER NOT NULL,
    creation_date REAL,
    backup_path TEXT NOT NULL,
    backup_date REAL NOT NULL,
    media_type INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_original_filename
ON backup_records(original_filename);";
                command.ExecuteNonQuery();
            }

            // This has to run after the table statement, because it selects from that table.
            LoadExisting();
        }
        catch
        {
            // The caller never receives an object to dispose when setup fails, so the open
            // connection is released here before the exception propagates.
            _connection.Dispose();
            throw;
        }
    }

    /// <summary>O(1) skip check: matches either the local identifier or the filename.</summary>
    public bool IsBackedUp(string assetID, string filename)
    {
        // Only the in-memory sets are consulted, so a row added to the table by other means is not
        // seen until a new BackupIndex loads it.
        return _knownAssetIDs.Contains(assetID) || _knownFilenames.Contains(filename);
    }

    /// <summary>Records one backed-up asset, stamping `backup_date` with the current UTC time.</summary>
    public void Record(
        string assetID,
        string filename,
        long byteCount,
        DateTime? creationDate,
        string destinationPath,
        bool isVideo)
    {
        using var command = _connection.CreateCommand();
        // INSERT OR REPLACE keys on local_identifier, so recording the same ID again overwrites
        // its row. The earlier filename stays in the filename set until the index is reloaded.
        command.CommandText = @"INSERT OR REPLACE INTO backup_records
(local_identifier, original_filename, file_size, creation_date, backup_path, backup_date, media_type)
VALUES ($id, $name, $size, $created, $path, $backed, $type);";
        command.Parameters.AddWithValue("$id", assetID);
        command.Parameters.AddWithValue("$name", filename);
        command.Parameters.AddWithValue("$size", byteCount);
        // The date is stored as seconds since the Unix epoch in UTC, so 1970-01-02 00:00 UTC gives
        // 86400. A null date is written as SQL NULL.
        command.Parameters.AddWithValue("$created", creationDate is { } created
            ? (created.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds
            : DBNull.Value);
        command.Parameters.AddWithValue("$path", destinationPath);
        command.Parameters.AddWithValue("$backed", (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);
        // 2 marks a video and 1 marks anything else.
        command.Parameters.AddWithValue("$type", isVideo ? 2 : 1);
        command.ExecuteNonQuery();

        // The sets are updated only after the insert succeeds, so a failed write leaves the asset
        // counted as not backed up.
        _knownAssetIDs.Add(assetID);
        _knownFilenames.Add(filename);
    }

    /// <summary>Seeds the lookup sets from an already-existing database.</summary>
    void LoadExisting()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT local_identifier, original_filename FROM backup_records;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Null columns are skipped instead of being read as strings.
            if (!reader.IsDBNull(0)) _knownAssetIDs.Add(reader.GetString(0));
            if (!reader.IsDBNull(1)) _knownFilenames.Add(reader.GetString(1));
        }
    }

    public void Dispose() => _connection.Dispose();
}
