/*
 * Checks the game's local files against a file list from the update server, then downloads,
 * records and unpacks whatever differs, driving the launcher window's progress controls
 * throughout. IsNewUpdateAvailableAsync fetches and caches the list, unpacks leftover archives,
 * and fills FilesToUpdate using either a quick manifest-based comparison or, once after
 * FullCheckRequested is set, a full hash verification. CreateDownloadList turns FilesToUpdate into
 * the parallel DownloadData lists. DownloadUpdatesAsync then runs up to MAX_THREADS downloads at
 * once, recording each finished file in a LiteDB manifest and unpacking archives after the last
 * one. The calls must run in that order, because each step reads the static state the previous one
 * left.
 */
using Drasavex.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Drasavex.Classes
{
    /// <summary>
    /// One instance is tied to one launcher window for UI work, while the file lists, DownloadData
    /// and the two gate semaphores are static and shared by every instance.
    /// </summary>
    class Downloader
    {
        /// <summary>
        /// Priority values for SetThreadPriority that move the calling thread into and out of
        /// background processing mode; GetFileHash uses them so long hash reads get lower
        /// scheduling and I/O priority.
        /// </summary>
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
        private const int THREAD_MODE_BACKGROUND_END = 0x00020000;
        /// <summary>
        /// Read and reset together by the next update check, so one request produces exactly one
        /// full verification pass.
        /// </summary>
        public static bool FullCheckRequested = false;
        /// <summary>
        /// Read once when DownloadUpdatesAsync starts, to size its semaphore; changing it
        /// mid-download has no effect on that run.
        /// </summary>
        public static int MAX_THREADS { get; set; } = 8;
        /// <summary>
        /// Evaluated once when the type is first used; every remote URL is this base plus "/" plus
        /// the server path with leading slashes and any legacy prefix removed.
        /// </summary>
        public static string GameFilesFolderUrl = Settings.Default.LauncherAPIUrl + "/gamefilesS3";
        /// <summary>
        /// Indexed by the base-1024 magnitude that SizeSuffix computes, so index 2 is MB, and so
        /// on.
        /// </summary>
        private static readonly string[] SizeSuffixes =
                   { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        /// <summary>
        /// Combined with GAME_EXE_NAME by GetGameExeRelativePath; it is public and settable, so the
        /// executable path follows whatever folder is stored here.
        /// </summary>
        public static string CurrentSystemFolder = SYSTEM_FOLDER_MAIN;
        public const string SYSTEM_FOLDER_MAIN = @"system";
        public const string GAME_EXE_NAME = "L2.exe";
        /// <summary>
        /// Replaced on every update check; the unzip step also reads it to learn which archives on
        /// disk belong to known server files.
        /// </summary>
        public static List<JSONLib.FilesList> CachedServerFiles { get; set; } = new List<JSONLib.FilesList>();
        /// <summary>
        /// Cleared and refilled by each update check, whose parallel tasks add to it only while
        /// holding a lock on the list itself.
        /// </summary>
        public static List<JSONLib.FilesList> FilesToUpdate { get; set; } = new List<JSONLib.FilesList>();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        /// <summary>
        /// Formats a byte count with a 1024-based unit, e.g. 1,572,864 gives a magnitude of 2 and
        /// 1,572,864 / 1,048,576 = 1.5, so "1.5 MB".
        /// </summary>
        private static string SizeSuffix(Int64 value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }
            // Zero is handled separately because the logarithm of zero is negative infinity and
            // would break the magnitude cast.
            if (value == 0) { return string.Format("{0:n" + decimalPlaces + "} bytes", 0); }
            // The cast truncates, so the magnitude is the largest power of 1024 not above the
            // value.
            int mag = (int)Math.Log(value, 1024);
            // Shifting 1 left by 10 × mag equals 1024 to the power mag.
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));
            // Moves up one unit when rounding would print four digits, e.g. 1,048,000 bytes is
            // 1023.4 KB, so it becomes 0.999 MB and prints "1.0 MB".
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                mag += 1;
                adjustedSize /= 1024;
            }
            return string.Format("{0:n" + decimalPlaces + "} {1}",
                adjustedSize,
                SizeSuffixes[mag]);
        }
        /// <summary>
        /// Static download queue shared across instances; index i of each list describes the same
        /// file, with DownloadList mapping remote URL to local path and the other two keyed by
        /// local path.
        /// </summary>
        public class DownloadData
        {
            public static List<KeyValuePair<string, string>> DownloadList = new List<KeyValuePair<string, string>>();
            public static List<KeyValuePair<string, long>> ModifiedTimeList = new List<KeyValuePair<string, long>>();
            public static List<KeyValuePair<string, string>> HashList = new List<KeyValuePair<string, string>>();
            public static int DownloadListCount, CurrentFileIndex = 0;
            /// <summary>
            /// TotalSize is the sum of the server-reported sizes and is the denominator of the
            /// overall percentage in ReportProgress.
            /// </summary>
            public static long TotalSize = 0L, SizeDownloaded = 0L, CurrentFileSize;
            public static string CurrentFileName, CurrentFilePath;
        }
        private LauncherWindow launcherWindow;
        public static bool IsCancelRequested = false;
        /// <summary>
        /// Allows only one update check at a time, across all instances.
        /// </summary>
        private static readonly SemaphoreSlim _updateCheckSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Allows only one unpacking pass at a time, since both the update check and the end of a
        /// download session unpack archives.
        /// </summary>
        private static readonly SemaphoreSlim _unzipSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Every live WebClient, so CancelUpdating can cancel them all; every access is made under
        /// a lock on this list.
        /// </summary>
        private readonly List<Tuple<WebClient, Stopwatch>> downloadContexts = new List<Tuple<WebClient, Stopwatch>>();
        /// <summary>
        /// Volatile because the UI thread sets it while pool threads running the download loop read
        /// it.
        /// </summary>
        private volatile bool cancelled;
        private Stopwatch SWSpeed = new Stopwatch();
        /// <summary>
        /// Bytes received so far for each file still downloading, keyed by local path; an entry is
        /// removed on completion, after which the file counts through
        /// totalDownloadedBytesAcrossFiles instead.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> activeDownloads = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Ensures each file's start message is written to the console only once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> loggedDownloads = new ConcurrentDictionary<string, bool>();
        private DateTime WstartTime;
        /// <summary>
        /// Sum of the on-disk sizes of finished files, updated with Interlocked.Add from completion
        /// handlers.
        /// </summary>
        private long totalDownloadedBytesAcrossFiles = 0;
        /// <summary>
        /// Holds the overall byte total at the last speed sample, not a delta; ReportProgress
        /// subtracts it from the current total.
        /// </summary>
        private long bytesReceivedSinceLastSpeedCheck = 0;
        private DateTime lastSpeedCheckTime = DateTime.MinValue;
        private double lastCalculatedSpeed = 0;
        /// <summary>
        /// UTC ticks of the last UI refresh, read and swapped atomically so concurrent progress
        /// events refresh at most once per window.
        /// </summary>
        private long lastUiUpdateTicks;
        public Downloader(LauncherWindow _launcherWindow)
        {
            launcherWindow = _launcherWindow;
        }

        /// <summary>
        /// Computes the file hash with the thread in background mode, and ends that mode in finally
        /// only if it was actually entered, so a pool thread goes back to the pool at normal
        /// priority; failures of the native calls themselves are swallowed.
        /// </summary>
        private static string GetFileHash(string filePath)
        {
            bool backgroundMode = false;
            try
            {
                backgroundMode = SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN);
            }
            catch { }
            try
            {
                return ComputeFileHash(filePath);
            }
            finally
            {
                if (backgroundMode)
                {
                    try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the MD5 digest as 32 lowercase hex characters without dashes, reading with a 1
        /// MiB buffer and letting others keep reading the file. Any failure yields "", so an
        /// unreadable file can never match a non-empty server hash.
        /// </summary>
        private static string ComputeFileHash(string filePath)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Files in this set are judged only by whether they exist, never by content, so an
        /// existing copy is never marked for replacement; the caller must pass the path already
        /// lowercased.
        /// </summary>
        private static bool IsKeepIfPresent(string lowerPath)
        {
            return lowerPath.EndsWith("clmods.dll") || lowerPath.EndsWith("option.ini") || lowerPath.EndsWith("chatfilter.ini")
                || lowerPath.EndsWith("hashes.json") || lowerPath.EndsWith(".hashcache.json") || lowerPath.EndsWith("windowsinfo.ini");
        }

        /// <summary>
        /// Full verification used when a full check was requested. A path ending in ".zip" is
        /// checked through the unpacked file beside it, while the manifest stays keyed by the .zip
        /// path. The file is always hashed here, unlike IsFileDifferent. It passes if its hash
        /// equals the server hash, or if the manifest recorded this server hash together with the
        /// same local hash; that second route lets files delivered as archives pass, because their
        /// local hash is stored after unpacking.
        /// </summary>
        private static bool IsFileCorrupt(LiteDB.LiteDatabase db, string _localFilePath, string _rHash)
        {
            string lowerPath = _localFilePath.ToLower();
            if (IsKeepIfPresent(lowerPath)) return !File.Exists(_localFilePath);
            string actualFilePath = lowerPath.EndsWith(".zip") ? _localFilePath.Substring(0, _localFilePath.Length - 4) : _localFilePath;
            if (!File.Exists(actualFilePath)) return true;

            var entry = DownloadManifest.GetEntry(db, _localFilePath);
            string localHash = GetFileHash(actualFilePath);
            if (!string.IsNullOrEmpty(_rHash) && localHash == _rHash)
            {
                // Refreshes the record when it is missing or its local hash is stale; with no
                // record, size and time are stored as 0.
                if (entry == null || entry.LocalHash != localHash)
                    DownloadManifest.UpdateEntry(db, _localFilePath, entry?.FileSize ?? 0L, entry?.ModifiedTime ?? 0L, _rHash, localHash);
                return false;
            }
            if (entry != null && (string.IsNullOrEmpty(_rHash) || entry.Hash == _rHash)
                && !string.IsNullOrEmpty(entry.LocalHash) && entry.LocalHash == localHash)
                return false;
            // A file that fails both tests loses its record, so a later quick check cannot accept
            // it from the manifest.
            if (entry != null)
                DownloadManifest.DeleteEntry(db, _localFilePath);
            return true;
        }

        /// <summary>
        /// Returns true when at least one server file differs from the local copy, leaving the list
        /// in FilesToUpdate. It throws InvalidDataException when the server list cannot be parsed,
        /// and the gate is released in finally even then.
        /// </summary>
        public async Task<bool> IsNewUpdateAvailableAsync()
        {
            await _updateCheckSemaphore.WaitAsync();
            try
            {
            // The whole check runs on a pool thread, keeping the caller's thread free; UI text is
            // posted back through the dispatcher.
            return await Task.Run(async () =>
            {
                string json = await JSONLib.GetFilesListJson();
                var fileLists = JSONLib.FilesList.FromJson(json);
                if (fileLists == null)
                    throw new InvalidDataException("the update server returned no file list");

                // Flattens the nested lists and drops entries with no path or whose local path
                // resolves outside the base directory, such as "../x". It then keeps only the
                // first entry per path, compared case-insensitively and with "\\" treated as "/",
                // so "System\\A.dat" and "system/a.dat" become one entry.
                CachedServerFiles = fileLists.SelectMany(fileDataArray => fileDataArray).Where(f => !string.IsNullOrEmpty(f.FilePath)
                    && IsInsideFolder(GetCompleteLocalFilePath(f.FilePath), AppDomain.CurrentDomain.BaseDirectory))
    .GroupBy(f => f.FilePath.Replace("\\", "/").ToLowerInvariant())
    .Select(g => g.First()).ToList();
                FilesToUpdate.Clear();

                // Leftover archives are unpacked before comparing, so the unpacked files and their
                // recorded hashes are what the comparison sees.
                await UnzipAndDeleteZipsAsync(AppDomain.CurrentDomain.BaseDirectory);

                bool fullCheck = FullCheckRequested;
                FullCheckRequested = false;
                // A full check hashes every file, so it runs two at a time instead of four.
                int baseConcurrency = fullCheck ? 2 : 4;

                int checkedCount = 0;
                int total = CachedServerFiles.Count;
                // One manifest database is opened for the whole check and shared by all the
                // comparison tasks.
                using (var db = DownloadManifest.GetDatabase())
                using (var semaphore = new SemaphoreSlim(baseConcurrency, baseConcurrency))
                using (var cts = new CancellationTokenSource())
                {
                    // Starts one task per server file, with the semaphore keeping at most
                    // baseConcurrency inside the comparison at once.
                    await Task.WhenAll(CachedServerFiles.Select(async fileData =>
                        {
                            await semaphore.WaitAsync(cts.Token);
                            try
                            {
                                if (cts.Token.IsCancellationRequested)
                                    return false;
                                string _localFilePath = GetCompleteLocalFilePath(fileData.FilePath);
                                bool isContentDifferent = fullCheck
                                    ? IsFileCorrupt(db, _localFilePath, fileData.Hash)
                                    : await IsFileDifferent(db, fileData.FileSize,
                                        fileData.ModifiedTime, _localFilePath, fileData.Hash);
                                int done = Interlocked.Increment(ref checkedCount);
                                // Posts the count every 25 files in a full check or every 500
                                // otherwise, plus at the last file; with 1,234 files in quick mode
                                // the text changes at 500, 1,000 and 1,234. BeginInvoke does not
                                // block the worker.
                                if (done % (fullCheck ? 25 : 500) == 0 || done == total)
                                {
                                    string label = fullCheck ? "Verifying game files" : "Checking for new updates";
                                    launcherWindow.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        launcherWindow.DL_TextPlaceholder.Text = $"{label}... {done:N0} / {total:N0}";
                                    }));
                                }
                                if (isContentDifferent)
                                {
                                    Console.WriteLine("[DIFFERENT] " + fileData.FilePath + " | Server Hash: " + fileData.Hash);
                                    lock (FilesToUpdate)
                                    {
                                        FilesToUpdate.Add(fileData);
                                    }
                                    return true;
                                }
                                return false;
                            }
                            finally
                            {
                                // Released in finally so a comparison that throws does not hold a
                                // slot; the exception still surfaces through Task.WhenAll.
                                semaphore.Release();
                            }
                        }).ToArray());
                }

                return FilesToUpdate.Count > 0;
            });
            }
            finally
            {
                _updateCheckSemaphore.Release();
            }
        }

        /// <summary>
        /// Example: server path "/system/a.dat" becomes GameFilesFolderUrl + "/system/a.dat".
        /// </summary>
        private string GetCompleteRemoteFileURL(string _path)
        {
            return GameFilesFolderUrl + "/" + StripLegacyPrefix(_path);
        }

        /// <summary>
        /// Strips the legacy prefix, drops ".dist", and joins the rest onto the base directory, so
        /// "system/option.ini.dist" becomes BaseDirectory + "\\system/option.ini"; the Windows path
        /// APIs accept the mixed separators.
        /// </summary>
        private string GetCompleteLocalFilePath(string _path)
        {
            _path = ConvertDistToIni(StripLegacyPrefix(_path));
            return AppDomain.CurrentDomain.BaseDirectory + "\\" + _path;
        }

        /// <summary>
        /// Returns the text after the last '/', or the whole string when there is none, because
        /// LastIndexOf then returns -1 and the substring starts at 0.
        /// </summary>
        private string FilePathToFileName(string _path)
        {
            return _path.Substring(_path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Rebuilds the download queue from FilesToUpdate on a pool thread, resetting every
        /// DownloadData counter first, so it must run after the update check and before
        /// DownloadUpdatesAsync. UI changes go through Dispatcher.Invoke because this code is off
        /// the UI thread.
        /// </summary>
        public async Task CreateDownloadList()
        {
            await Task.Run(async () =>
            {
                DownloadData.DownloadList.Clear();
                DownloadData.ModifiedTimeList.Clear();
                DownloadData.HashList.Clear();
                DownloadData.TotalSize = 0L;
                DownloadData.SizeDownloaded = 0L;
                DownloadData.CurrentFileSize = 0L;
                DownloadData.CurrentFileIndex = 0;
                DownloadData.DownloadListCount = 0;
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.UpdateButton.IsEnabled = false;
                    launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                    launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                    launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                    launcherWindow.DL_FileNamePreFix.Text = "Downloading: ";
                    launcherWindow.DL_TextPlaceholder.Text = "Preparing download queue..";
                }));
                // Each file adds one entry to each of the three lists in the same order, which
                // keeps index i aligned across them for the download loop.
                foreach (var fileData in FilesToUpdate)
                {
                    string localPath = GetCompleteLocalFilePath(fileData.FilePath);
                    DownloadData.DownloadList.Add(new KeyValuePair<string, string>(GetCompleteRemoteFileURL(fileData.FilePath), localPath));
                    DownloadData.ModifiedTimeList.Add(new KeyValuePair<string, long>(localPath, fileData.ModifiedTime));
                    DownloadData.HashList.Add(new KeyValuePair<string, string>(localPath, fileData.Hash));
                    DownloadData.TotalSize += fileData.FileSize;
                }
                DownloadData.DownloadListCount = DownloadData.DownloadList.Count;
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.DL_FileNamePreFix.Text = "";
                    launcherWindow.DL_TextPlaceholder.Text = "Checking for updates..";
                }));
                // The half-second pause keeps the status text on screen for at least that long
                // before the caller continues.
                await Task.Delay(500);
            });
        }

        /// <summary>
        /// Downloads the queued files in parallel and, once the last one completes without
        /// cancellation, unpacks archives and restores the idle UI. The first lines set control
        /// properties directly, so this must be called on the UI thread.
        /// </summary>
        public async Task DownloadUpdatesAsync()
        {
            launcherWindow.Play_Main.IsEnabled = false;
            launcherWindow.Play_Test.IsEnabled = false;
            // With an empty queue it shows the up-to-date state and returns without opening the
            // manifest.
            if (DownloadData.DownloadList.Count == 0)
            {
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                    launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                    launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                    launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                    launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                    launcherWindow.Play_Main.IsEnabled = true;
                    launcherWindow.Play_Test.IsEnabled = true;
                    launcherWindow.DL_TextPlaceholder.Text = "Your game is up to date, you can now start the game.";
                    launcherWindow.StartButton.IsEnabled = true;
                    launcherWindow.StartButton.Visibility = Visibility.Visible;
                    launcherWindow.UpdateButton.IsEnabled = false;
                    launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                    launcherWindow.DownloadBar1.Value = 100d;
                    launcherWindow.DownloadBar2.Value = 100d;
                    launcherWindow.DL_Speed.Text = "";
                }));
                return;
            }
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                launcherWindow.StartButton.IsEnabled = false;
                launcherWindow.StartButton.Visibility = Visibility.Visible;
                launcherWindow.UpdateButton.IsEnabled = false;
                launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                launcherWindow.StartButton.IsEnabled = false;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Collapsed;
                launcherWindow.GridDLSize.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Visible;
                launcherWindow.DownloadBar1.Visibility = Visibility.Visible;
                launcherWindow.DownloadBar2.Visibility = Visibility.Visible;
            }));

            // Caps concurrent downloads at MAX_THREADS; each slot is released when a download
            // completes or fails to start.
            var semaphore = new SemaphoreSlim(MAX_THREADS);
            var tasks = new List<Task>();
            int totalFiles = DownloadData.DownloadList.Count;
            int completedFiles = 0;
            // One manifest database serves the whole session. closeSessionDb uses
            // Interlocked.Exchange so the database is disposed once, even though onAllDone and the
            // end of this method both call it.
            var sessionDb = DownloadManifest.GetDatabase();
            int sessionDbClosed = 0;
            Action closeSessionDb = () =>
            {
                if (Interlocked.Exchange(ref sessionDbClosed, 1) == 0)
                    sessionDb.Dispose();
            };
            // Runs when the completed count reaches the total: it closes the session database
            // first, then finalizes only if no cancellation happened; FinalizeDownloadAsync opens
            // its own database for the unpacking records.
            Func<Task> onAllDone = async () =>
            {
                closeSessionDb();
                if (!cancelled)
                    await FinalizeDownloadAsync();
            };

            await Task.Run(async () =>
            {
                for (int i = 0; i < DownloadData.DownloadList.Count; i++)
                {
                    var item = DownloadData.DownloadList[i];
                    var modifiedTime = DownloadData.ModifiedTimeList[i];
                    var hash = DownloadData.HashList[i];
                    // Waits for a free slot before starting each file; after cancellation the loop
                    // stops starting new downloads.
                    await semaphore.WaitAsync();
                    if (cancelled)
                        break;
                    // Completed by the completion handler or by the start-failure path below, so
                    // Task.WhenAll waits for every started file.
                    var tcs = new TaskCompletionSource<bool>();
                    var client = new WebClient();
                    var swSpeed = new Stopwatch();
                    lock (downloadContexts)
                        downloadContexts.Add(Tuple.Create(client, swSpeed));
                    string remoteUrl = item.Key;
                    string localPath = item.Value;

                    // Stores this file's received bytes for the overall total and logs its start
                    // once, while its percentage is still at most 1; the UI refresh itself is
                    // throttled inside ReportProgress.
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        activeDownloads[localPath] = e.BytesReceived;
                        if (e.ProgressPercentage <= 1 && loggedDownloads.TryAdd(localPath, true))
                            Console.WriteLine($"[DOWNLOADING] {Path.GetFileName(localPath)} ({SizeSuffix(e.TotalBytesToReceive, 1)})");
                        ReportProgress(e.ProgressPercentage);
                    };

                    client.DownloadFileCompleted += async (s, e) =>
                    {
                        try
                        {
                            try
                            {
                                activeDownloads.TryRemove(localPath, out _);
                                swSpeed.Stop();
                                // On error the partial file is deleted and nothing is recorded in
                                // the manifest, so the next check sees the file as missing or
                                // changed.
                                if (e.Error != null)
                                {
                                    Console.WriteLine("[WARNING] Skipping " + localPath + ": File not found on CDN or connection error (" + e.Error.Message + ").");
                                    if (File.Exists(localPath))
                                    {
                                        try { File.Delete(localPath); } catch { }
                                    }
                                    return;
                                }
                                // Cancelled downloads are not recorded. For a finished file it
                                // records the on-disk size, server time and server hash. The local
                                // hash is left null for archives, because it is filled in from the
                                // unpacked file by the unzip step.
                                if (!e.Cancelled)
                                {
                                    var info = new FileInfo(localPath);
                                    // The file's bytes move from activeDownloads, removed above,
                                    // into this running total, so they are never counted twice.
                                    Interlocked.Add(ref totalDownloadedBytesAcrossFiles, info.Length);
                                    string localHash = localPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? null : GetFileHash(localPath);
                                    DownloadManifest.UpdateEntry(sessionDb, localPath, info.Length, modifiedTime.Value, hash.Value, localHash);
                                }
                            }
                            catch (Exception ex)
                            {
                                launcherWindow.Dispatcher.Invoke(new Action(() =>
                                {
                                    MessageBox.Show("Failed to update manifest for " + localPath + ": " + ex.ToString());
                                }));
                            }
                        }
                        finally
                        {
                            // Runs on every outcome: it disposes the client, forgets it, counts
                            // the file, frees a slot and completes the task. The count is taken
                            // before the release, so only the handler that reaches totalFiles runs
                            // onAllDone.
                            client.Dispose();
                            lock (downloadContexts)
                            {
                                downloadContexts.RemoveAll(t => t.Item1 == client);
                            }
                            int completed = Interlocked.Increment(ref completedFiles);
                            semaphore.Release();
                            tcs.TrySetResult(true);
                            if (completed == totalFiles)
                                await onAllDone();
                        }
                    };

                    try
                    {
                        // Creates the target folder first, since WebClient does not create missing
                        // directories; DownloadFileAsync returns at once and reports through the
                        // handlers above.
                        string directory = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                            Directory.CreateDirectory(directory);
                        swSpeed.Start();
                        client.DownloadFileAsync(new Uri(remoteUrl), localPath);
                    }
                    catch (Exception ex)
                    {
                        launcherWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            Console.WriteLine("[ERROR] Failed to start download for " + remoteUrl + ": " + ex.Message);
                        }));
                        client.Dispose();
                        lock (downloadContexts)
                        {
                            downloadContexts.RemoveAll(t => t.Item1 == client);
                        }
                        int completed = Interlocked.Increment(ref completedFiles);
                        semaphore.Release();
                        tcs.TrySetResult(true);
                        if (completed == totalFiles)
                            await onAllDone();
                    }
                    tasks.Add(tcs.Task);
                }
                await Task.WhenAll(tasks);
            });
            // Also covers the cancelled path, where onAllDone never ran; after an earlier close,
            // the Interlocked guard makes this call do nothing.
            closeSessionDb();
        }

        /// <summary>
        /// Throttled UI refresh: 2,000,000 ticks is 0.2 s, and the compare-exchange lets only one
        /// concurrent caller per window go on. filePercent is the percentage of whichever file
        /// raised the event.
        /// </summary>
        private void ReportProgress(int filePercent)
        {
            long nowTicks = DateTime.UtcNow.Ticks;
            long lastTicks = Interlocked.Read(ref lastUiUpdateTicks);
            if (nowTicks - lastTicks < 2000000L) return;
            if (Interlocked.CompareExchange(ref lastUiUpdateTicks, nowTicks, lastTicks) != lastTicks) return;

            long activeBytes = 0L;
            foreach (long received in activeDownloads.Values)
                activeBytes += received;
            long currentTotalDownloaded = Interlocked.Read(ref totalDownloadedBytesAcrossFiles) + activeBytes;
            // Overall progress is finished bytes plus in-flight bytes over TotalSize, e.g. 300 MB
            // done and 50 MB in flight out of 700 MB gives 50%. It is capped at 100 because
            // finished files count their on-disk size, not the server figure.
            double globalPercent = DownloadData.TotalSize > 0L
                ? (double)currentTotalDownloaded / DownloadData.TotalSize * 100d
                : 0d;
            if (globalPercent > 100d) globalPercent = 100d;

            DateTime now = DateTime.Now;
            // The first call only sets a baseline. After that, speed is recomputed at most every
            // 0.8 s from the byte difference, e.g. 12,582,912 bytes over 1.0 s gives 12.00 MB/s;
            // between samples the last value is shown again.
            if (lastSpeedCheckTime == DateTime.MinValue)
            {
                lastSpeedCheckTime = now;
                bytesReceivedSinceLastSpeedCheck = currentTotalDownloaded;
            }
            else
            {
                double elapsedSeconds = (now - lastSpeedCheckTime).TotalSeconds;
                if (elapsedSeconds >= 0.8)
                {
                    long bytesSinceLastCheck = currentTotalDownloaded - bytesReceivedSinceLastSpeedCheck;
                    lastCalculatedSpeed = bytesSinceLastCheck / 1024d / 1024d / elapsedSeconds;
                    lastSpeedCheckTime = now;
                    bytesReceivedSinceLastSpeedCheck = currentTotalDownloaded;
                }
            }
            double speed = lastCalculatedSpeed;
            launcherWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                launcherWindow.DL_FileNamePreFix.Text = "Downloading: ";
                launcherWindow.DL_FileName.Text = "Files";
                launcherWindow.DL_FilePercent.Text = $"{filePercent}%";
                launcherWindow.DownloadBar1.Value = filePercent;
                launcherWindow.DL_SizeDownloaded.Text = SizeSuffix(currentTotalDownloaded, 2);
                launcherWindow.DL_TotalSize.Text = SizeSuffix(DownloadData.TotalSize, 2);
                launcherWindow.DL_TotalPercentage.Text = $"{(long)globalPercent}%";
                launcherWindow.DownloadBar2.Value = (int)globalPercent;
                launcherWindow.DL_Speed.Text = $"{speed:0.00} MB/s";
                // A cancel request is only noticed here, so it takes effect on the next progress
                // refresh while downloads are still reporting.
                if (IsCancelRequested)
                    CancelUpdating();
            }));
        }

        /// <summary>
        /// Shows the download as complete, unpacks the downloaded archives, and then restores the
        /// idle launcher state; it is reached only from onAllDone when nothing was cancelled.
        /// </summary>
        private async Task FinalizeDownloadAsync()
        {
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                launcherWindow.DL_FilePercent.Text = "100%";
                launcherWindow.DownloadBar1.Value = 100d;
                launcherWindow.DownloadBar2.Value = 100d;
                launcherWindow.DL_Speed.Text = "";
            }));
            await UnzipAndDeleteZipsAsync(AppDomain.CurrentDomain.BaseDirectory);
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                launcherWindow.Play_Main.IsEnabled = true;
                launcherWindow.Play_Test.IsEnabled = true;
                launcherWindow.DL_TextPlaceholder.Text = "All downloads completed, you can now start the game.";
                launcherWindow.StartButton.IsEnabled = true;
                launcherWindow.StartButton.Visibility = Visibility.Visible;
                launcherWindow.UpdateButton.IsEnabled = false;
                launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                launcherWindow.StartButton.IsEnabled = true;
                // Stores a Unix millisecond time 600,000 ms, ten minutes, ahead of now in
                // LauncherWindow.lastCheckedForUpdates.
                LauncherWindow.lastCheckedForUpdates = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600000L;
            }));
        }

        /// <summary>
        /// Runs on the dispatcher. Setting cancelled stops the loop from starting new files and
        /// makes onAllDone skip finalizing. CancelAsync makes each live client raise completion
        /// with Cancelled set, which skips the manifest, and resetting IsCancelRequested makes one
        /// request act once.
        /// </summary>
        private void CancelUpdating()
        {
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                cancelled = true;
                lock (downloadContexts)
                    downloadContexts.ForEach(t => t.Item1.CancelAsync());
                launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                launcherWindow.DL_TextPlaceholder.Text = "All downloads cancelled..";
                launcherWindow.DownloadBar1.Value = 0d;
                launcherWindow.DownloadBar2.Value = 0d;
                IsCancelRequested = false;
                launcherWindow.StartButton.IsEnabled = true;
                launcherWindow.Play_Main.IsEnabled = true;
                launcherWindow.Play_Test.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Unpacks every archive on disk that belongs to a known server file, then records the
        /// unpacked file hashes and drops the records of archives that failed. Only one pass runs
        /// at a time, and the progress UI is shown only when there is at least one archive.
        /// </summary>
        private async Task UnzipAndDeleteZipsAsync(string directory)
        {
            await _unzipSemaphore.WaitAsync();
            bool unpackedAny = false;
            try
            {
                var zipToManifestKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fileData in CachedServerFiles)
                {
                    string manifestKey = GetCompleteLocalFilePath(fileData.FilePath);
                    // A server path already ending in ".zip" is its own archive; for any other
                    // path, e.g. "system/a.dat", it looks for "system/a.dat.zip", with the server
                    // path as the manifest key.
                    string zipPath = manifestKey.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? manifestKey : manifestKey + ".zip";
                    try
                    {
                        // GetFullPath normalises the mixed separators so later lookups by the
                        // archive's path match, and the dictionary ignores case; a path that
                        // GetFullPath rejects is skipped.
                        zipToManifestKey[Path.GetFullPath(zipPath)] = manifestKey;
                    }
                    catch { }
                }
                string[] zipFiles = zipToManifestKey.Keys.Where(File.Exists).ToArray();
                if (zipFiles.Length == 0)
                    return;

                // Set only once the progress UI is about to be shown, so finally resets the UI
                // only in that case.
                unpackedAny = true;
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.DownloadBar1.Visibility = Visibility.Visible;
                    launcherWindow.GridDLName.Visibility = Visibility.Visible;
                    launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                    launcherWindow.GridDLSize.Visibility = Visibility.Hidden;
                    launcherWindow.DL_FileName.Text = "";
                    launcherWindow.DL_FileNamePreFix.Text = "";
                    launcherWindow.DL_FilePercent.Text = "";
                    launcherWindow.DownloadBar1.Maximum = zipFiles.Length;
                    launcherWindow.DownloadBar1.Value = 0d;
                    launcherWindow.DL_TextPlaceholder.Text = "Unzipping in process. Please wait.";
                    launcherWindow.StartUnzipDots();
                }));

                // unpackedHashes maps manifest keys to the hash of the unpacked file; failedKeys
                // lists keys whose records are deleted so the next check will not trust them.
                var unpackedHashes = new ConcurrentDictionary<string, string>();
                var failedKeys = new ConcurrentDictionary<string, bool>();
                Action<string> markFailed = zip =>
                {
                    if (zipToManifestKey.TryGetValue(Path.GetFullPath(zip), out string key))
                        failedKeys[key] = true;
                };
                int extractedEntries = 0;
                int totalEntries = zipFiles.Length;
                // Up to four archives are extracted at once, separate from the gate that allows
                // one pass at a time.
                var semaphore = new SemaphoreSlim(4);
                var tasks = new List<Task>();

                foreach (string zipFile in zipFiles)
                {
                    // Archives whose path contains one of these names are skipped: they are
                    // neither extracted nor deleted.
                    if (zipFile.IndexOf("updater.zip", StringComparison.OrdinalIgnoreCase) >= 0
                        || zipFile.IndexOf("updater.drasavex.phoenix.zip", StringComparison.OrdinalIgnoreCase) >= 0
                        || zipFile.IndexOf("updater.drasavex.ascension.zip", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;

                    await semaphore.WaitAsync();
                    tasks.Add(Task.Run(async () =>
                    {
                        string extractPath = Path.GetDirectoryName(zipFile);
                        try
                        {
                            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                            {
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    string destinationPath = Path.Combine(extractPath, entry.FullName);
                                    // Entries that would resolve outside the archive's folder,
                                    // such as "../x", are skipped.
                                    if (!IsInsideFolder(destinationPath, extractPath))
                                    {
                                        Console.WriteLine("[WARNING] Skipping zip entry outside the target folder: " + entry.FullName);
                                        continue;
                                    }
                                    string destinationDir = Path.GetDirectoryName(destinationPath);
                                    if (!Directory.Exists(destinationDir))
                                        Directory.CreateDirectory(destinationDir);
                                    // An existing file loses attributes such as read-only and is
                                    // deleted first; failures are ignored because ExtractToFile is
                                    // told to overwrite anyway.
                                    if (File.Exists(destinationPath))
                                    {
                                        try
                                        {
                                            File.SetAttributes(destinationPath, FileAttributes.Normal);
                                            File.Delete(destinationPath);
                                        }
                                        catch { }
                                    }
                                    // Entries with an empty Name are folder entries, for which
                                    // creating the directory above is all that is needed.
                                    if (!string.IsNullOrEmpty(entry.Name))
                                    {
                                        // Up to three attempts one second apart when the file is
                                        // in use; the last IOException is rethrown and handled
                                        // below as a failed archive.
                                        int retries = 3;
                                        bool extracted = false;
                                        while (retries-- > 0 && !extracted)
                                        {
                                            try
                                            {
                                                entry.ExtractToFile(destinationPath, true);
                                                extracted = true;
                                            }
                                            catch (IOException)
                                            {
                                                if (retries == 0)
                                                    throw;
                                                Console.WriteLine($"[RETRY] File {entry.FullName} is in use, retrying in 1s... ({retries} attempts left)");
                                                await Task.Delay(1000);
                                            }
                                        }
                                    }
                                }
                            }

                            // After a successful extraction, the file named like the archive
                            // without ".zip" is hashed, e.g. "a.dat.zip" gives "a.dat", but only
                            // when it exists.
                            if (zipToManifestKey.TryGetValue(Path.GetFullPath(zipFile), out string manifestKey))
                            {
                                string unpackedPath = zipFile.Substring(0, zipFile.Length - 4);
                                if (File.Exists(unpackedPath))
                                    unpackedHashes[manifestKey] = GetFileHash(unpackedPath);
                            }

                            // One retry after 500 ms; if both deletes fail, the archive stays and
                            // is processed again on the next pass.
                            try
                            {
                                File.Delete(zipFile);
                            }
                            catch
                            {
                                await Task.Delay(500);
                                try { File.Delete(zipFile); } catch { }
                            }
                        }
                        catch (InvalidDataException)
                        {
                            launcherWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                Console.WriteLine("[ERROR] ZIP Corrupt: " + Path.GetFileName(zipFile) + ". It will be re-downloaded next time.");
                            }));
                            markFailed(zipFile);
                            try { File.Delete(zipFile); } catch { }
                        }
                        catch (Exception ex)
                        {
                            launcherWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                Console.WriteLine("[ERROR] Failed to extract " + Path.GetFileName(zipFile) + ": " + ex.Message);
                            }));
                            markFailed(zipFile);
                            try { File.Delete(zipFile); } catch { }
                        }
                        finally
                        {
                            // Every processed archive advances the count, whether it succeeded or
                            // failed, and frees its slot.
                            int done = Interlocked.Increment(ref extractedEntries);
                            launcherWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                launcherWindow.DownloadBar1.Value = done;
                                launcherWindow.DL_FilePercent.Text = $"{done} / {totalEntries}";
                            }));
                            semaphore.Release();
                        }
                    }));
                }

                await Task.WhenAll(tasks);

                // The database is opened only when there is something to record; hashes are
                // written first, then failed records are deleted.
                if (unpackedHashes.Count > 0 || failedKeys.Count > 0)
                {
                    using (var db = DownloadManifest.GetDatabase())
                    {
                        foreach (var pair in unpackedHashes)
                            DownloadManifest.SetLocalHash(db, pair.Key, pair.Value);
                        foreach (string key in failedKeys.Keys)
                            DownloadManifest.DeleteEntry(db, key);
                    }
                }
            }
            finally
            {
                _unzipSemaphore.Release();
                if (unpackedAny)
                {
                    launcherWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        launcherWindow.StopUnzipDots();
                        launcherWindow.DownloadBar1.Value = launcherWindow.DownloadBar1.Maximum;
                        launcherWindow.DL_FilePercent.Text = "Unzipping complete";
                        launcherWindow.DL_FileName.Text = "";
                        launcherWindow.DL_FileNamePreFix.Text = "";
                        launcherWindow.DL_TextPlaceholder.Text = "Checking game files...";
                        launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                        launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                        launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                        launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                        launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                        launcherWindow.DownloadBar1.Value = 100d;
                        launcherWindow.DownloadBar2.Value = 100d;
                    }));
                }
            }
        }

        /// <summary>
        /// Extracts an archive into its own folder and deletes it; files that already exist make
        /// ExtractToDirectory throw, and on any failure a message is shown and the archive is kept.
        /// </summary>
        private void UnzipAndDeleteIfZip(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
            if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
   string extractPath = Path.GetDirectoryName(filePath);
                try
                {
                    ZipFile.ExtractToDirectory(filePath, extractPath);
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to extract " + Path.GetFileName(filePath) + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Converts seconds since the Unix epoch, taken as UTC, to local time; fractional seconds
        /// are kept by AddSeconds.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }

        /// <summary>
        /// Quick comparison used by ordinary update checks; like IsFileCorrupt, it checks ".zip"
        /// entries through the unpacked file while the manifest stays keyed by the .zip path. A
        /// manifest record matching the server's size, time and hash avoids hashing altogether.
        /// Otherwise the file is hashed against a non-empty server hash, and a match refreshes the
        /// record with the server values. Every other case counts as different.
        /// </summary>
        private static async Task<bool> IsFileDifferent(LiteDB.LiteDatabase db, long _rFileSize, long _rModifiedTime, string _localFilePath, string _rHash = "")
        {
            string lowerPath = _localFilePath.ToLower();
            if (IsKeepIfPresent(lowerPath)) return !File.Exists(_localFilePath);
            var actualFilePath = _localFilePath;

            if (lowerPath.EndsWith(".zip"))
            {
                 actualFilePath = _localFilePath.Substring(0, _localFilePath.Length - 4);
            }

            if (!File.Exists(actualFilePath)) return true;

            if (DownloadManifest.IsUpToDate(db, _localFilePath, _rFileSize, _rModifiedTime, _rHash))
                return false;

            if (!string.IsNullOrEmpty(_rHash))
            {
                string localHash = GetFileHash(actualFilePath);
                if (localHash == _rHash)
                {
                    DownloadManifest.UpdateEntry(db, _localFilePath, _rFileSize, _rModifiedTime, _rHash, localHash);
                    return false;
                }
            }

            if (string.IsNullOrEmpty(_rHash))
            {
                var info = new FileInfo(actualFilePath);
                if (info.Length != _rFileSize)
                    return true;
            }
            return true;
        }

        /// <summary>
        /// The suffix test is case-sensitive, and Replace then removes every ".dist" in the name,
        /// e.g. "option.ini.dist" gives "option.ini".
        /// </summary>
        private static string ConvertDistToIni(string _fileName)
        {
            if (!_fileName.EndsWith(".dist")) return _fileName;
            return _fileName.Replace(".dist", "");
        }

        /// <summary>
        /// With the default folder this is GAME_EXE_NAME inside "system", relative to the launcher
        /// folder.
        /// </summary>
        public static string GetGameExeRelativePath()
        {
            return Path.Combine(CurrentSystemFolder, GAME_EXE_NAME);
        }

        /// <summary>
        /// A prefix counts only when a separator follows it, so the shorter names do not match
        /// paths that begin with a longer one.
        /// </summary>
        private static readonly string[] LegacyServerPrefixes =
            { "Drasavex LocalHost Samurai", "Drasavex LocalHost", "Drasavex Phoenix" };

        /// <summary>
        /// Appending the separator keeps a sibling such as "C:\\game2" from passing as inside
        /// "C:\\game"; comparison ignores case, and any path GetFullPath rejects counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims leading slashes, then removes the first matching legacy prefix and its separator,
        /// ignoring case, so "/&lt;prefix&gt;/system/a.dat" gives "system/a.dat"; a path that is
        /// only the prefix is returned unchanged.
        /// </summary>
        private static string StripLegacyPrefix(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            path = path.TrimStart('/', '\\');
            foreach (string prefix in LegacyServerPrefixes)
            {
                if (path.Length > prefix.Length
                    && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && (path[prefix.Length] == '/' || path[prefix.Length] == '\\'))
                    return path.Substring(prefix.Length + 1);
            }
            return path;
        }
    }
}
