/*
 * Brings an existing SQLite database up to the current schema in place, each step checking the
 * catalog first so the whole sequence can run on every start and changes only what is absent.
 * ApplyMigrations uses the context's own connection to add missing columns through
 * AddColumnIfMissing, create missing tables through CreateTableIfMissing, and then run
 * ApplyDataFixes. The order matters: column additions on CommercialBlocks and Rotations come after
 * the CREATE TABLE calls for those tables, and the one-time data fix comes last because it reads
 * TrackPlayLogs, which is created earlier in the same pass.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DordaNia.Data
{
    public static class DbMigrationHelper
    {
        /// <summary>
        /// The connection is opened here only if it was closed, and this method never closes it, so
        /// every helper below runs on the same open connection the context holds.
        /// </summary>
        public static void ApplyMigrations(AppDbContext db)
        {
            // The cast assumes the context uses the SQLite provider; any other connection type
            // makes it throw InvalidCastException.
            var conn = (SqliteConnection)db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            // Track audio fields
            AddColumnIfMissing(conn, "Tracks", "CueIn",     "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Tracks", "CueOut",    "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Tracks", "FadeIn",    "REAL NOT NULL DEFAULT 0");
            // Rows that already exist when the column is added take the default, so every older
            // track starts with FadeOut 2, not 0.
            AddColumnIfMissing(conn, "Tracks", "FadeOut",   "REAL NOT NULL DEFAULT 2");
            AddColumnIfMissing(conn, "Tracks", "IntroEnd",  "REAL NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Tracks", "SweeperMode","INTEGER NOT NULL DEFAULT 0");
            // The backfill runs only on the start that actually adds EchoTail. For example, a
            // track with CueOut 180 and FadeOut 0 gets EchoTail 1, and one with FadeOut 2 keeps 0.
            // On later starts the column exists, the call returns false, and values edited since
            // then are left alone.
            if (AddColumnIfMissing(conn, "Tracks", "EchoTail", "INTEGER NOT NULL DEFAULT 0"))
            {
                using var fix = conn.CreateCommand();
                fix.CommandText = "UPDATE Tracks SET EchoTail = 1 WHERE CueOut > 0 AND FadeOut = 0";
                fix.ExecuteNonQuery();
            }

            // Category sweeper fields
            AddColumnIfMissing(conn, "Categories", "IntroSweeperEnabled",    "INTEGER NOT NULL DEFAULT 0");
            // Nullable with no default, so existing categories get NULL here.
            AddColumnIfMissing(conn, "Categories", "IntroSweeperCategoryId", "INTEGER NULL");
            AddColumnIfMissing(conn, "Categories", "IntroSweeperEvery",      "INTEGER NOT NULL DEFAULT 3");

            // Advertisement new fields
            AddColumnIfMissing(conn, "Advertisements", "Category",      "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "Advertisements", "Priority",      "INTEGER NOT NULL DEFAULT 5");
            AddColumnIfMissing(conn, "Advertisements", "CostPerPlay",   "REAL NOT NULL DEFAULT 0");
            // SQLite rejects ADD COLUMN for a NOT NULL column without a non-NULL default, which is
            // why every NOT NULL text column here carries a DEFAULT such as '' or '[]'.
            AddColumnIfMissing(conn, "Advertisements", "ClientPhone",   "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(conn, "Advertisements", "ClientEmail",   "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(conn, "Advertisements", "ClientContact", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(conn, "Advertisements", "ClientNotes",   "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(conn, "Advertisements", "ScheduledSlots","TEXT NOT NULL DEFAULT '[]'");
            AddColumnIfMissing(conn, "Advertisements", "CueOut",        "REAL NOT NULL DEFAULT 0");

            // ScheduleBlock new fields
            AddColumnIfMissing(conn, "ScheduleBlocks", "RotationId", "INTEGER NULL");

            // New tables
            CreateTableIfMissing(conn, "Rotations", @"
            CREATE TABLE Rotations (
                Id                         INTEGER PRIMARY KEY AUTOINCREMENT,
                Name                       TEXT    NOT NULL DEFAULT '',
                Description                TEXT    NOT NULL DEFAULT '',
                MinHoursBetweenSameArtist  INTEGER NOT NULL DEFAULT 2,
                MinHoursBetweenSameSong    INTEGER NOT NULL DEFAULT 24,
                MinSongsBetweenSameArtist  INTEGER NOT NULL DEFAULT 6
            )");

            CreateTableIfMissing(conn, "RotationElements", @"
            CREATE TABLE RotationElements (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                RotationId  INTEGER NOT NULL,
                Position    INTEGER NOT NULL DEFAULT 0,
                ElementType INTEGER NOT NULL DEFAULT 0,
                CategoryId  INTEGER NULL,
                FilePath    TEXT    NOT NULL DEFAULT '',
                Label       TEXT    NOT NULL DEFAULT ''
            )");

            CreateTableIfMissing(conn, "ForcedDays", @"
            CREATE TABLE ForcedDays (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Name        TEXT    NOT NULL DEFAULT '',
                Date        TEXT    NOT NULL DEFAULT '',
                RotationId  INTEGER NULL,
                Notes       TEXT    NOT NULL DEFAULT ''
            )");

            CreateTableIfMissing(conn, "Playlists", @"
            CREATE TABLE Playlists (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                Name            TEXT    NOT NULL DEFAULT '',
                Notes           TEXT    NOT NULL DEFAULT '',
                ScheduleMode    INTEGER NOT NULL DEFAULT 0,
                ScheduledAt     TEXT    NULL,
                Days            INTEGER NOT NULL DEFAULT 127,
                StartTime       TEXT    NOT NULL DEFAULT '08:00:00',
                MaxWaitMinutes  INTEGER NOT NULL DEFAULT 3,
                IsActive        INTEGER NOT NULL DEFAULT 1,
                LastFiredAt     TEXT    NULL
            )");

            // The ON DELETE CASCADE clauses take effect only while foreign key enforcement is on
            // for the connection that deletes the parent row.
            CreateTableIfMissing(conn, "PlaylistItems", @"
            CREATE TABLE PlaylistItems (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                PlaylistId  INTEGER NOT NULL REFERENCES Playlists(Id) ON DELETE CASCADE,
                Position    INTEGER NOT NULL DEFAULT 0,
                TrackId     INTEGER NOT NULL REFERENCES Tracks(Id) ON DELETE CASCADE
            )");

            CreateTableIfMissing(conn, "CommercialBlocks", @"
            CREATE TABLE CommercialBlocks (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                Name            TEXT    NOT NULL DEFAULT '',
                Days            INTEGER NOT NULL DEFAULT 127,
                StartTime       TEXT    NOT NULL DEFAULT '08:00:00',
                IntroBumperPath TEXT    NOT NULL DEFAULT '',
                OutroBumperPath TEXT    NOT NULL DEFAULT '',
                IsActive        INTEGER NOT NULL DEFAULT 1
            )");

            CreateTableIfMissing(conn, "BlockItems", @"
            CREATE TABLE BlockItems (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                BlockId         INTEGER NOT NULL,
                AdvertisementId INTEGER NOT NULL,
                Position        INTEGER NOT NULL DEFAULT 0
            )");

            CreateTableIfMissing(conn, "PlaybackLogs", @"
            CREATE TABLE PlaybackLogs (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                AdvertisementId INTEGER NOT NULL,
                BlockId         INTEGER,
                PlayedAt        TEXT    NOT NULL
            )");

            CreateTableIfMissing(conn, "TrackPlayLogs", @"
            CREATE TABLE TrackPlayLogs (
                Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                Title        TEXT    NOT NULL DEFAULT '',
                Artist       TEXT    NOT NULL DEFAULT '',
                DurationSec  INTEGER NOT NULL DEFAULT 0,
                ItemType     TEXT    NOT NULL DEFAULT 'Music',
                CategoryName TEXT    NOT NULL DEFAULT '',
                PlayedAt     TEXT    NOT NULL
            )");

            // CommercialBlock new fields
            AddColumnIfMissing(conn, "CommercialBlocks", "ScheduledTimes",  "TEXT NOT NULL DEFAULT '[]'");
            // These calls come after the CREATE TABLE above, so a table created just now and one
            // from an older database both end up with the same columns.
            AddColumnIfMissing(conn, "CommercialBlocks", "ShuffleAds",      "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "CommercialBlocks", "DelayEnabled",    "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(conn, "CommercialBlocks", "DelayMinFrom",    "INTEGER NOT NULL DEFAULT 3");
            AddColumnIfMissing(conn, "CommercialBlocks", "DelayMinTo",      "INTEGER NOT NULL DEFAULT 5");
            AddColumnIfMissing(conn, "CommercialBlocks", "IntroBumperTrackId", "INTEGER NULL");
            AddColumnIfMissing(conn, "CommercialBlocks", "OutroBumperTrackId", "INTEGER NULL");

            // Rotation new fields
            AddColumnIfMissing(conn, "Rotations", "MinHoursBetweenSameArtist", "INTEGER NOT NULL DEFAULT 2");
            // A Rotations table created above already has these three columns, so these calls
            // change only a database whose Rotations table was created without them.
            AddColumnIfMissing(conn, "Rotations", "MinHoursBetweenSameSong",   "INTEGER NOT NULL DEFAULT 24");
            AddColumnIfMissing(conn, "Rotations", "MinSongsBetweenSameArtist", "INTEGER NOT NULL DEFAULT 6");

            // Runs last because it reads TrackPlayLogs and writes Tracks, both of which must exist
            // by now.
            ApplyDataFixes(conn);
        }

        /// <summary>
        /// Once per database: rebuilds the tracks' PlayCount and LastPlayed
        /// from the play history (advertisements left out).
        /// </summary>
        private static void ApplyDataFixes(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA user_version";
            var version = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (version >= 1) return;

            try
            {
                // The same command object runs every step below, so this limit applies to each
                // statement in turn.
                cmd.CommandTimeout = 3;

                // Example: log rows with Artist ' Foo ' and 'foo' and Title 'Bar' and 'bar' fall
                // into one group, A='foo' and T='bar', with N=2 and LastAt the larger PlayedAt. A
                // track 'Foo'/'Bar' with PlayCount 0 then gets PlayCount 2. A track with no
                // matching group gets PlayCount 0 and LastPlayed NULL. Tracks that already have a
                // nonzero PlayCount, or a blank title, are not touched.
                string[] steps =
                {
                    // The history is aggregated once, by normalised artist
                    // and title, then the tracks are joined on those keys.
                    @"CREATE TEMP TABLE PlayStats AS
                        SELECT lower(trim(Artist)) AS A, lower(trim(Title)) AS T,
                               COUNT(*) AS N, MAX(PlayedAt) AS LastAt
                        FROM TrackPlayLogs WHERE ItemType <> 'Advertisement' GROUP BY 1, 2",
                    "CREATE INDEX temp.IX_PlayStats ON PlayStats(A, T)",
                    @"UPDATE Tracks SET
                        PlayCount  = COALESCE((SELECT N FROM PlayStats s
                                               WHERE s.A = lower(trim(Tracks.Artist)) AND s.T = lower(trim(Tracks.Title))), 0),
                        LastPlayed = (SELECT LastAt FROM PlayStats s
                                      WHERE s.A = lower(trim(Tracks.Artist)) AND s.T = lower(trim(Tracks.Title)))
                      WHERE PlayCount = 0 AND trim(Title) <> ''",
                    "DROP TABLE temp.PlayStats",
                    // Set inside the transaction: the database is marked
                    // done only once everything is committed.
                    "PRAGMA user_version = 1",
                };
                // If any step throws, the using declaration disposes tx without Commit, which
                // rolls back every step, including the temp table and the user_version change.
                using var tx = conn.BeginTransaction(deferred: true);
                cmd.Transaction = tx;
                foreach (var sql in steps)
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch (SqliteException)
            {
                // Retried at the next start: the version is not marked
                // until the transaction is committed.
            }
            finally
            {
                // By this point the transaction has already been disposed at the end of the try
                // block; this only detaches the command from it.
                cmd.Transaction = null;
            }
        }

        private static void CreateTableIfMissing(SqliteConnection conn, string tableName, string createSql)
        {
            using var cmd = conn.CreateCommand();
            // The check is by table name only, so an existing table with different columns is kept
            // as it is; the AddColumnIfMissing calls bring such tables up to date.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
            cmd.Parameters.AddWithValue("$name", tableName);
            if ((long)(cmd.ExecuteScalar() ?? 0L) == 0)
            {
                // The command object is reused for the CREATE statement, so the $name parameter
                // bound for the lookup is removed first.
                cmd.Parameters.Clear();
                cmd.CommandText = createSql;
                cmd.ExecuteNonQuery();
            }
        }

        private static bool AddColumnIfMissing(SqliteConnection conn, string table, string column, string colDef)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name=$column";
            cmd.Parameters.AddWithValue("$table", table);
            cmd.Parameters.AddWithValue("$column", column);
            if ((long)(cmd.ExecuteScalar() ?? 0L) == 0)
            {
                cmd.Parameters.Clear();
                // SQLite cannot bind table or column names as parameters, so they are formatted
                // into the text; every value passed in ApplyMigrations is a constant string.
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {colDef}";
                cmd.ExecuteNonQuery();
                return true;
            }
            return false;
        }
    }
}
