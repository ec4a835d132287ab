using System;
using System.IO;
using LiteDB;

namespace FenraTix.Networking.Data
{
    /// <summary>
    /// The LiteDB file the server's stores share. The file is opened per operation through two scopes,
    /// <see cref="Use{T}(Func{LiteDatabase, T})"/> and <see cref="Use(Action{LiteDatabase})"/>, which
    /// dispose the instance whatever the work throws.
    /// </summary>
    public sealed class ServerDatabase
    {
        /// <summary>The database file's name, under the server folder (玩家資料庫).</summary>
        public const string FileName = "server.db";

        /// <summary>The schema number this build reads and writes in the file's user-version slot.</summary>
        public const int SchemaVersion = 1;

        /// <summary>The player progress collection's name (玩家進度集合).</summary>
        public const string PlayersCollection = "players";

        /// <summary>The bans collection's name.</summary>
        public const string BansCollection = "bans";

        /// <summary>The name reserved for the database's own metadata collection (中繼集合).</summary>
        public const string MetaCollection = "meta";

        /// <param name="path">The database file to open on demand; the file is created on the first
        /// operation, not here.</param>
        public ServerDatabase(string path) => Path = path;

        /// <summary>The database file's path, for logs and notes.</summary>
        public string Path { get; }

        /// <summary>
        /// Runs <paramref name="work"/> against an open <see cref="LiteDatabase"/> on <see cref="Path"/>,
        /// returns its result and disposes the instance whether the work returns or throws.
        /// The file is created on first use.
        /// </summary>
        public T Use<T>(Func<LiteDatabase, T> work)
        {
            // The using disposes the instance even when the work throws, so a failed operation
            // never leaves the file open.
            using (var database = Open())
            {
                return work(database);
            }
        }

        /// <summary>
        /// The <see cref="Use{T}(Func{LiteDatabase, T})"/> with no return value. The file is closed and
        /// disposed before this returns (and on an exception out of the work, which stays the caller's
        /// to handle).
        /// </summary>
        public void Use(Action<LiteDatabase> work)
        {
            using (var database = Open())
            {
                work(database);
            }
        }

        /// <summary>
        /// Each call opens a new instance, and the caller owns it and disposes it through Use.
        /// </summary>
        private LiteDatabase Open()
        {
            // Shared connection: the file is opened and closed around each operation.
            var database = new LiteDatabase(new ConnectionString
            {
                Filename = Path,
                Connection = ConnectionType.Shared
            }, new BsonMapper());
            // UTC, so every DateTime a row writes reads back as UTC.
            database.UtcDate = true;
            // A file without a schema number is stamped with this build's; a higher number is a
            // newer build's file and is refused.
            if (database.UserVersion == 0)
            {
                // The stamp is written on the first open of an empty or older file, so a file
                // opened once is never seen as version 0 again.
                database.UserVersion = SchemaVersion;
            }
            else if (database.UserVersion > SchemaVersion)
            {
                // The instance is disposed before the throw, because the caller never receives it
                // to dispose; the version is read first.
                int version = database.UserVersion;
                database.Dispose();
                throw new InvalidDataException(
                    $"{System.IO.Path.GetFileName(Path)} was written by a newer version (schema {version}).");
            }

            return database;
        }
    }
}
