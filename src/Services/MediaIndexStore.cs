/*
 * Keeps a per-library SQLite table of media metadata keyed by path, so indexed drive contents can
 * be reloaded without rescanning. The constructor opens the connection, creates the schema and
 * then adds any newer columns to older database files. Every public query or write takes `_gate`,
 * so all callers share one connection one at a time. Writes go through `UpsertMany`, which
 * `ReplaceAll` also reuses, and rows come back newest first through `ReadItem`. `DeleteMissing`
 * prunes rows whose paths are not in a given set.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>SQLite cache of indexed drive contents (metadata, not media bytes).</summary>
public sealed class MediaIndexStore : IDisposable
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Guards `_connection` for every public read and write, because the one connection is shared
    /// by all callers.
    /// </summary>
    private readonly object _gate = new();

    public MediaIndexStore(Guid libraryId)
    {
        AppPaths.EnsureRoot();
        var dbPath = AppPaths.IndexDb(libraryId);
        _connection = new SqliteConnection($"Data Source={dbPath}");
        // The connection has to be open before the schema script and the column checks below can
        // run.
        _connection.Open();
        // Microsoft.Data.Sqlite runs every statement in this batch. The `IF NOT EXISTS` clauses
        // let it run again on each open of an existing file. `COLLATE NOCASE` on `path` makes
        // paths that differ only in ASCII letter case share one row.
        Execute("""
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
CREATE TABLE IF NOT EXISTS media (
  path TEXT PRIMARY KEY COLLATE NOCASE,
  kind INTEGER NOT NULL,
  is_live INTEGER NOT NULL,
  live_video_path TEXT,
  capture_date TEXT NOT NULL,
  duration_seconds REAL,
  latitude REAL,
  longitude REAL,
  orientation INTEGER NOT NULL,
  rotation_degrees INTEGER NOT NULL,
  file_size INTEGER NOT NULL,
  last_write_utc INTEGER NOT NULL,
  metadata_complete INTEGER NOT NULL,
  camera_make TEXT,
  camera_model TEXT,
  software TEXT,
  has_exposure INTEGER NOT NULL DEFAULT 0,
  is_junk INTEGER NOT NULL DEFAULT 0,
  junk_classifier_version INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_media_capture ON media(capture_date DESC);
""");
        // Must run after the `CREATE TABLE`. A table created just now already has every column, so
        // each probe finds its column and nothing is altered.
        EnsureColumns();
    }

    private void EnsureColumns()
    {
        // CREATE TABLE IF NOT EXISTS does not add columns to existing libraries.
        AddColumnIfMissing("camera_make", "TEXT");
        AddColumnIfMissing("camera_model", "TEXT");
        AddColumnIfMissing("software", "TEXT");
        AddColumnIfMissing("has_exposure", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("is_junk", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("junk_classifier_version", "INTEGER NOT NULL DEFAULT 0");
    }

    private void AddColumnIfMissing(string name, string decl)
    {
        using (var probe = _connection.CreateCommand())
        {
            probe.CommandText = "SELECT 1 FROM pragma_table_info('media') WHERE name=$name LIMIT 1;";
            probe.Parameters.AddWithValue("$name", name);
            // `ExecuteScalar` returns null when the probe matches no row, meaning the column is
            // absent.
            if (probe.ExecuteScalar() != null) return;
        }
        using var alter = _connection.CreateCommand();
        // Column names and types cannot be bound as SQL parameters, so they are spliced into the
        // text. The only callers pass fixed literals.
        alter.CommandText = $"ALTER TABLE media ADD COLUMN {name} {decl};";
        alter.ExecuteNonQuery();
    }

    public int Count()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM media;";
            // SQLite returns `COUNT(*)` as a 64-bit integer, so it is converted down to `int`
            // here.
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    public List<MediaItem> LoadAll()
    {
        lock (_gate)
        {
            var items = new List<MediaItem>();
            using var command = _connection.CreateCommand();
            // The column order here is the order `ReadItem` reads by index, so the two must change
            // together.
            command.CommandText = """
SELECT path, kind, is_live, live_video_path, capture_date, duration_seconds,
       latitude, longitude, orientation, rotation_degrees,
       file_size, last_write_utc, metadata_complete,
       camera_make, camera_model, software, has_exposure,
       is_junk, junk_classifier_version
FROM media
ORDER BY capture_date DESC;
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                items.Add(ReadItem(reader));
            return items;
        }
    }

    public Dictionary<string, MediaItem> LoadMap()
    {
        // The comparer is case-insensitive to line up with the `NOCASE` key. That way a lookup for
        // "IMG_1.JPG" finds a row stored as "img_1.jpg".
        var map = new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in LoadAll())
            map[item.Path] = item;
        return map;
    }

    /// <summary>
    /// Writes all items in one transaction: new paths are inserted and existing paths (matched
    /// case-insensitively) have every column overwritten. An empty sequence commits nothing.
    /// </summary>
    public void UpsertMany(IEnumerable<MediaItem> items)
    {
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO media (
  path, kind, is_live, live_video_path, capture_date, duration_seconds,
  latitude, longitude, orientation, rotation_degrees,
  file_size, last_write_utc, metadata_complete,
  camera_make, camera_model, software, has_exposure,
  is_junk, junk_classifier_version)
VALUES (
  $path, $kind, $is_live, $live_video_path, $capture_date, $duration_seconds,
  $latitude, $longitude, $orientation, $rotation_degrees,
  $file_size, $last_write_utc, $metadata_complete,
  $camera_make, $camera_model, $software, $has_exposure,
  $is_junk, $junk_classifier_version)
ON CONFLICT(path) DO UPDATE SET
  kind=excluded.kind,
  is_live=excluded.is_live,
  live_video_path=excluded.live_video_path,
  capture_date=excluded.capture_date,
  duration_seconds=excluded.duration_seconds,
  latitude=excluded.latitude,
  longitude=excluded.longitude,
  orientation=excluded.orientation,
  rotation_degrees=excluded.rotation_degrees,
  file_size=excluded.file_size,
  last_write_utc=excluded.last_write_utc,
  metadata_complete=excluded.metadata_complete,
  camera_make=excluded.camera_make,
  camera_model=excluded.camera_model,
  software=excluded.software,
  has_exposure=excluded.has_exposure,
  is_junk=excluded.is_junk,
  junk_classifier_version=excluded.junk_classifier_version;
""";
            // Parameters are created once and only their values are rebound per item, so one
            // prepared command serves the whole batch.
            var pPath = command.Parameters.Add("$path", SqliteType.Text);
            var pKind = command.Parameters.Add("$kind", SqliteType.Integer);
            var pLive = command.Parameters.Add("$is_live", SqliteType.Integer);
            var pLiveVid = command.Parameters.Add("$live_video_path", SqliteType.Text);
            var pCapture = command.Parameters.Add("$capture_date", SqliteType.Text);
            var pDuration = command.Parameters.Add("$duration_seconds", SqliteType.Real);
            var pLat = command.Parameters.Add("$latitude", SqliteType.Real);
            var pLon = command.Parameters.Add("$longitude", SqliteType.Real);
            var pOrient = command.Parameters.Add("$orientation", SqliteType.Integer);
            var pRot = command.Parameters.Add("$rotation_degrees", SqliteType.Integer);
            var pSize = command.Parameters.Add("$file_size", SqliteType.Integer);
            var pWrite = command.Parameters.Add("$last_write_utc", SqliteType.Integer);
            var pMeta = command.Parameters.Add("$metadata_complete", SqliteType.Integer);
            var pMake = command.Parameters.Add("$camera_make", SqliteType.Text);
            var pModel = command.Parameters.Add("$camera_model", SqliteType.Text);
            var pSoftware = command.Parameters.Add("$software", SqliteType.Text);
            var pExposure = command.Parameters.Add("$has_exposure", SqliteType.Integer);
            var pJunk = command.Parameters.Add("$is_junk", SqliteType.Integer);
            var pJunkVer = command.Parameters.Add("$junk_classifier_version", SqliteType.Integer);

            foreach (var item in items)
            {
                pPath.Value = item.Path;
                pKind.Value = (int)item.Kind;
                pLive.Value = item.IsLivePhoto ? 1 : 0;
                // Null optionals become `DBNull`, which stores SQL NULL. `ReadItem` maps NULL back
                // to null.
                pLiveVid.Value = (object?)item.LiveVideoPath ?? DBNull.Value;
                // The round-trip "o" format keeps full precision and the `DateTimeKind`. For
                // example, a UTC value is written as "2021-05-03T10:15:00.0000000Z", which
                // `ReadItem` parses back with the same kind.
                pCapture.Value = item.CaptureDate.ToString("o", CultureInfo.InvariantCulture);
                pDuration.Value = (object?)item.DurationSeconds ?? DBNull.Value;
                pLat.Value = (object?)item.Latitude ?? DBNull.Value;
                pLon.Value = (object?)item.Longitude ?? DBNull.Value;
                pOrient.Value = item.Orientation;
                pRot.Value = item.RotationDegrees;
                pSize.Value = item.FileSize;
                pWrite.Value = item.LastWriteUtcTicks;
                pMeta.Value = item.MetadataComplete ? 1 : 0;
                pMake.Value = (object?)item.CameraMake ?? DBNull.Value;
                pModel.Value = (object?)item.CameraModel ?? DBNull.Value;
                pSoftware.Value = (object?)item.Software ?? DBNull.Value;
                pExposure.Value = item.HasExposureParams ? 1 : 0;
                pJunk.Value = item.IsJunk ? 1 : 0;
                pJunkVer.Value = item.JunkClassifierVersion;
                // If any item throws, the transaction is disposed uncommitted, so none of this
                // batch's rows are kept.
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Removes every row whose path is not in `keepPaths`, comparing paths case-insensitively. An
    /// empty `keepPaths` therefore deletes all rows.
    /// </summary>
    public void DeleteMissing(IReadOnlyCollection<string> keepPaths)
    {
        lock (_gate)
        {
            var keep = new HashSet<string>(keepPaths, StringComparer.OrdinalIgnoreCase);
            var stale = new List<string>();
            // This scope closes the reader before the delete transaction begins.
            using (var list = _connection.CreateCommand())
            {
                list.CommandText = "SELECT path FROM media;";
                using var reader = list.ExecuteReader();
                while (reader.Read())
                {
                    var path = reader.GetString(0);
                    if (!keep.Contains(path))
                        stale.Add(path);
                }
            }

            // Skips opening a write transaction when nothing is stale.
            if (stale.Count == 0) return;

            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM media WHERE path=$path;";
            var pPath = command.Parameters.Add("$path", SqliteType.Text);
            // One parameterised delete is reused for each stale path, and all of the deletes
            // commit together.
            foreach (var path in stale)
            {
                pPath.Value = path;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Clears the table, then upserts `items`, all under `_gate`. `UpsertMany` takes `_gate` again,
    /// which is allowed because C# `lock` is re-entrant on the same thread.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<MediaItem> items)
    {
        lock (_gate)
        {
            using (var transaction = _connection.BeginTransaction())
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM media;";
                clear.ExecuteNonQuery();
                // The clear commits on its own, before `UpsertMany` opens its separate
                // transaction.
                transaction.Commit();
            }

            // The table is empty at this point, so every item is inserted.
            UpsertMany(items);
        }
    }

    // Column order must match LoadAll SELECT.
    private static MediaItem ReadItem(SqliteDataReader reader)
    {
        // Index 4 is `capture_date`, stored as round-trip text by `UpsertMany`.
        var captureRaw = reader.GetString(4);
        DateTime capture;
        // `RoundtripKind` restores the stored `Kind`, so "…Z" reads back as UTC. Text that fails
        // to parse falls back to the current local time instead of throwing.
        if (DateTime.TryParse(captureRaw, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed))
            capture = parsed;
        else
            capture = DateTime.Now;

        // Reads by column index in `LoadAll`'s `SELECT` order.
        return new MediaItem
        {
            Path = reader.GetString(0),
            Kind = (MediaKind)reader.GetInt32(1),
            IsLivePhoto = reader.GetInt32(2) != 0,
            LiveVideoPath = reader.IsDBNull(3) ? null : reader.GetString(3),
            CaptureDate = capture,
            DurationSeconds = reader.IsDBNull(5) ? null : reader.GetDouble(5),
            Latitude = reader.IsDBNull(6) ? null : reader.GetDouble(6),
            Longitude = reader.IsDBNull(7) ? null : reader.GetDouble(7),
            Orientation = reader.GetInt32(8),
            RotationDegrees = reader.GetInt32(9),
            FileSize = reader.GetInt64(10),
            LastWriteUtcTicks = reader.GetInt64(11),
            MetadataComplete = reader.GetInt32(12) != 0,
            CameraMake = reader.IsDBNull(13) ? null : reader.GetString(13),
            CameraModel = reader.IsDBNull(14) ? null : reader.GetString(14),
            Software = reader.IsDBNull(15) ? null : reader.GetString(15),
            HasExposureParams = !reader.IsDBNull(16) && reader.GetInt32(16) != 0,
            IsJunk = !reader.IsDBNull(17) && reader.GetInt32(17) != 0,
            JunkClassifierVersion = reader.IsDBNull(18) ? 0 : reader.GetInt32(18)
        };
    }

    /// <summary>
    /// Runs SQL without parameters or results. It is used for the schema script, so it takes no
    /// lock.
    /// </summary>
    private void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Releases the connection without taking `_gate`.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
