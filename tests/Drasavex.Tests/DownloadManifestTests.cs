/*
 * Runs DownloadManifest against the database that GetDatabase opens. Each test uses a fresh random
 * path, so entries left by earlier runs cannot match. One test checks that IsUpToDate agrees with
 * what UpdateEntry wrote. The other checks that GetEntry sees SetLocalHash from a second
 * connection, and sees DeleteEntry.
 */
using System;
using Drasavex.Classes;
using Xunit;

namespace Drasavex.Tests
{
    // The manifest that the check and the downloads keep.
    public class DownloadManifestTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each call yields a path that no
        /// stored entry has.
        /// </summary>
        private static string NewPath() => "C:\\Drasavex\\\\system/" + Guid.NewGuid().ToString("N") + ".dat";

        [Fact]
        public void WhatUpdateEntryWritesIsUpToDateForTheSameFileOnly()
        {
            string path = NewPath();
            using var db = DownloadManifest.GetDatabase();
            DownloadManifest.UpdateEntry(db, path, 10, 1700000000, "abc", "abc");

            // The upper-cased path still matches, so path lookups ignore case. A different hash,
            // size or path does not match.
            Assert.True(DownloadManifest.IsUpToDate(db, path.ToUpperInvariant(), 10, 1700000000, "abc"));
            Assert.False(DownloadManifest.IsUpToDate(db, path, 10, 1700000000, "abd"));
            Assert.False(DownloadManifest.IsUpToDate(db, path, 11, 1700000000, "abc"));
            Assert.False(DownloadManifest.IsUpToDate(db, NewPath(), 10, 1700000000, "abc"));
        }

        [Fact]
        public void SetLocalHashAndDeleteEntryShowInGetEntry()
        {
            string path = NewPath() + ".zip";
            using var db = DownloadManifest.GetDatabase();
            DownloadManifest.UpdateEntry(db, path, 10, 1700000000, "ziphash", null);

            // The unzip step records the unpacked file's hash, from a second connection.
            using (var second = DownloadManifest.GetDatabase())
                DownloadManifest.SetLocalHash(second, path, "unpacked");
            var entry = DownloadManifest.GetEntry(db, path);
            Assert.Equal(("ziphash", "unpacked"), (entry.Hash, entry.LocalHash));

            DownloadManifest.DeleteEntry(db, path);
            Assert.Null(DownloadManifest.GetEntry(db, path));
        }
    }
}
