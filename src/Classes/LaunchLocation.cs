using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Drasavex.Classes
{
    // Where was the launcher started from?
    //
    // A copy started from a temp folder or from an archive tool's extraction folder is deleted by
    // Windows later, so the game would be downloaded again on every launch.
    public static class LaunchLocation
    {
        /// <summary>
        /// Tested against one folder name at a time and anchored at both ends, so a name counts
        /// only when the whole segment fits, e.g. a folder named "game.zip" but not "zipped".
        /// </summary>
        private static readonly Regex ArchiveSegment = new Regex(
            @"^(Temp\d+_.*|7z[OE][0-9A-F]*|Rar\$.*|.*\.(zip|rar|7z))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Null when the app is running from a normal folder; otherwise a human reason
        /// ("inside the temp folder ..." or "inside the archive folder ...").
        /// </summary>
        public static string ArchiveReason(string exePath, IEnumerable<string> tempRoots)
        {
            if (string.IsNullOrEmpty(exePath)) return null;

            var dir = Normalize(Path.GetDirectoryName(exePath));
            if (dir == null) return null;

            // Short ones are skipped so an odd value can never make everything count as "inside"
            // one of them.
            foreach (var root in tempRoots)
            {
                var r = Normalize(root);
                if (string.IsNullOrEmpty(r) || r.Length < 4) continue;
                // Equal, or followed by a separator, so "C:\Temp2\game" is not counted as inside
                // "C:\Temp".
                if (dir.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                    dir.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
                    return "inside the temp folder " + r;
            }

            // Splitting on both separators and dropping empty entries keeps doubled slashes from
            // producing blank segments.
            var segs = dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in segs)
                if (ArchiveSegment.IsMatch(seg))
                    return "inside the archive folder " + seg;

            return null;
        }

        /// <summary>All temp-style directories Windows/archive tools may unpack into.</summary>
        public static List<string> TempRoots()
        {
            var roots = new List<string>();
            // A missing variable gives null and is skipped. Duplicate roots are harmless because
            // the first match returns.
            void add(string p) { try { if (!string.IsNullOrWhiteSpace(p)) roots.Add(p); } catch { } }

            try { add(Path.GetTempPath()); } catch { }
            add(Environment.GetEnvironmentVariable("TEMP"));
            add(Environment.GetEnvironmentVariable("TMP"));
            try { add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")); } catch { }

            return roots;
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var p = path.Trim().Trim('"');

            // If the full path cannot be resolved, the trimmed input is compared as it is.
            try { p = Path.GetFullPath(p); } catch { }

            // Windows may report temp paths as 8.3 short names (RUNNER~1, SEVEN_~1). Expanding them
            // keeps the prefix comparison honest; skip it silently if the API is unavailable.
            try
            {
                var sb = new StringBuilder(1024);
                var n = GetLongPathName(p, sb, (uint)sb.Capacity);
                // GetLongPathName returns 0 on failure, or the needed size when the buffer is too
                // small, so only a result below capacity is a complete long path.
                if (n > 0 && n < sb.Capacity) p = sb.ToString();
            }
            catch { }

            // Without the trailing separator, "C:\Temp\" and "C:\Temp" compare equal, and the
            // appended "\\" is never doubled. A drive root becomes "C:", which the length check
            // then skips.
            return p.TrimEnd('\\', '/');
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferSize);
    }
}
