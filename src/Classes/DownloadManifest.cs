using System;
using System.IO;
using LiteDB;

namespace Drasavex.Classes
{
    // What the launcher knows of each game file that it checked or downloaded, kept in a LiteDB
    // file in the launcher's folder, so that the quick check need not hash unchanged files.
    public static class DownloadManifest
    {
        private const string FileName = "download_manifest.db";

        public class Entry
        {
            /// <summary>
            /// The local path in lower case, so that paths are compared ignoring case.
            /// </summary>
            public string Id { get; set; }
            public long FileSize { get; set; }
            public long ModifiedTime { get; set; }

            /// <summary>
            /// The server's md5 of the file as it is served.
            /// </summary>
            public string Hash { get; set; }

            /// <summary>
            /// The md5 of the file on disk; for a .zip, of the file unpacked from it.
            /// </summary>
            public string LocalHash { get; set; }
        }

        /// <summary>
        /// Shared mode: the callers use one database from several threads at once and may open a
        /// second one while the first is open.
        /// </summary>
        public static LiteDatabase GetDatabase()
        {
            return new LiteDatabase(new ConnectionString
            {
                Filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName),
                Connection = ConnectionType.Shared
            });
        }

        private static ILiteCollection<Entry> Files(LiteDatabase db) => db.GetCollection<Entry>("files");

        private static string Key(string path) => path.ToLowerInvariant();

        public static Entry GetEntry(LiteDatabase db, string path) => Files(db).FindById(Key(path));

        public static void UpdateEntry(LiteDatabase db, string path, long fileSize, long modifiedTime, string hash, string localHash)
        {
            Files(db).Upsert(new Entry
            {
                Id = Key(path), FileSize = fileSize, ModifiedTime = modifiedTime, Hash = hash, LocalHash = localHash
            });
        }

        public static void DeleteEntry(LiteDatabase db, string path) => Files(db).Delete(Key(path));

        public static void SetLocalHash(LiteDatabase db, string path, string localHash)
        {
            var entry = GetEntry(db, path);
            if (entry == null) return;
            entry.LocalHash = localHash;
            Files(db).Update(entry);
        }

        /// <summary>
        /// True when the record holds the same size, modified time and server hash.
        /// </summary>
        public static bool IsUpToDate(LiteDatabase db, string path, long fileSize, long modifiedTime, string hash)
        {
            var entry = GetEntry(db, path);
            return entry != null && entry.FileSize == fileSize && entry.ModifiedTime == modifiedTime && entry.Hash == hash;
        }
    }
}
