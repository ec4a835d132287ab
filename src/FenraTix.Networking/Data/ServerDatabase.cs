namespace FenraTix.Networking.Data;

using System;
using System.IO;
using LiteDB;

/// <summary>
/// The server's one data file, <c>server.db</c>: the player profiles, the ban list and its
/// metadata. An in-memory server has none of this.
/// </summary>
/// <remarks>
/// <b>The file never stays open</b>: every access is wrapped in <see cref="Use{T}"/>, which
/// opens it for one unit of work and releases it again right after.
/// </remarks>
public sealed class ServerDatabase
{
   public const string FileName = "server.db";
   public const int SchemaVersion = 1;

   public const string PlayersCollection = "players";
   public const string BansCollection = "bans";
   public const string MetaCollection = "meta";

   public ServerDatabase(string path)
   {
      Path = path;
   }

   public string Path { get; }

   /// <summary>Opens the database for one unit of work and releases it immediately after.</summary>
   public T Use<T>(Func<LiteDatabase, T> work)
   {
      using var database = Open();
      return work(database);
   }

   public void Use(Action<LiteDatabase> work)
   {
      using var database = Open();
      work(database);
   }

   /// <summary>
   /// Each open comes with a fresh mapper and shared connection mode, so other processes can reach
   /// the file between units of work.
   /// </summary>
   LiteDatabase Open()
   {
      // No global mapper: each open gets its own.
      var database = new LiteDatabase(new ConnectionString { Filename = Path, Connection = ConnectionType.Shared }, new BsonMapper());
      database.UtcDate = true;

      var version = database.UserVersion;
      // A new file (version 0) is stamped with the current schema the first time it is opened.
      if (version == 0) database.UserVersion = SchemaVersion;
      else if (version > SchemaVersion)
      {
         // Dispose before throwing, so a rejected file is not left open.
         database.Dispose();
         throw new InvalidDataException(
            $"{System.IO.Path.GetFileName(Path)} was written by a newer version (schema {version}).");
      }

      return database;
   }

}
