using System;
using System.Globalization;

namespace Drasavex.Classes
{
    // Launcher self-update bookkeeping.
    //
    // Stored as "<target-version>|<failures>|<last-failure-ticks>|<applied>|<last-applied-ticks>";
    // shorter records still parse. Counters are kept per remote version, so an update that keeps
    // failing or keeps being applied without the version moving is not retried forever.
    public class SelfUpdateState
    {
        public string Target = "";
        public int Failures;
        /// <summary>
        /// MinValue marks no failure; now minus it far exceeds RetryAfter, so no waiting window is
        /// open.
        /// </summary>
        public DateTime LastFailureUtc = DateTime.MinValue;
        public int Applied;
        public DateTime LastAppliedUtc = DateTime.MinValue;

        public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(24);
        public const int MaxFailures = 2;

        public const int MaxApplied = 3;

        /// <summary>
        /// One bad field discards the whole record, e.g. "1.2|x|0" yields a default state rather
        /// than Target "1.2"; ticks outside the DateTime range throw into the same catch.
        /// </summary>
        public static SelfUpdateState Parse(string text)
        {
            var s = new SelfUpdateState();
            if (string.IsNullOrWhiteSpace(text)) return s;

            var p = text.Trim().Split('|');
            try
            {
                s.Target = p[0].Trim();
                if (p.Length > 1) s.Failures = int.Parse(p[1], CultureInfo.InvariantCulture);
                if (p.Length > 2) s.LastFailureUtc = new DateTime(long.Parse(p[2], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                if (p.Length > 3) s.Applied = int.Parse(p[3], CultureInfo.InvariantCulture);
                if (p.Length > 4) s.LastAppliedUtc = new DateTime(long.Parse(p[4], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch { return new SelfUpdateState(); }
            return s;
        }

        /// <summary>
        /// Always writes all five fields, so Parse reads it back whole; the kind is not stored and
        /// Parse restores it as Utc.
        /// </summary>
        public string Format() => string.Join("|", new[]
        {
            Target,
            Failures.ToString(CultureInfo.InvariantCulture),
            LastFailureUtc.Ticks.ToString(CultureInfo.InvariantCulture),
            Applied.ToString(CultureInfo.InvariantCulture),
            LastAppliedUtc.Ticks.ToString(CultureInfo.InvariantCulture),
        });

        // Versions are compared as 4-part versions; a leading "v" and a BOM are tolerated.
        public static Version ParseVersion(string v)
        {
            if (v == null) return null;
            v = v.Trim().Trim('\uFEFF').TrimStart('v', 'V');
            if (!Version.TryParse(v, out var p)) return null;
            return Normalize4(p);
        }

        /// <summary>
        /// TryParse("1.2") leaves Build and Revision at -1, which sorts below 0, so without this
        /// 1.2 would be older than 1.2.0.0.
        /// </summary>
        static Version Normalize4(Version v)
        {
            return new Version(v.Major, v.Minor,
                Math.Max(v.Build, 0),
                Math.Max(v.Revision, 0));
        }

        public static bool SameVersion(string a, string b)
        {
            var pa = ParseVersion(a);
            var pb = ParseVersion(b);
            // An unparseable side gives false, so an empty Target never matches any release.
            return pa != null && pb != null && pa == pb;
        }

        private bool IsFor(string latest) => SameVersion(Target, latest);

        public SelfUpdateDecision Decide(string current, string latest, DateTime nowUtc)
        {
            var cur = ParseVersion(current);
            var remote = ParseVersion(latest);

            // Unreadable version text on either side counts as up to date and never starts a
            // download.
            if (cur == null || remote == null || cur >= remote) return SelfUpdateDecision.UpToDate;

            if (IsFor(latest))
            {
                // Checked before failures: Applied 1 two hours ago blocks, 25 hours ago it allows
                // Update, and Applied 3 blocks at any time.
                if (Applied >= MaxApplied ||
                    (Applied > 0 && nowUtc - LastAppliedUtc < RetryAfter))
                    return SelfUpdateDecision.BlockedAppliedButStillOld;

                if (Failures >= MaxFailures && nowUtc - LastFailureUtc < RetryAfter)
                    return SelfUpdateDecision.SkipAfterFailures;
            }

            return SelfUpdateDecision.Update;
        }

        // A different remote version is a genuinely new update, so counters start over instead of
        // inheriting the old release's waits.
        private void StartFor(string target)
        {
            if (IsFor(target)) return;
            Target = target;
            Failures = 0;
            LastFailureUtc = DateTime.MinValue;
            Applied = 0;
            LastAppliedUtc = DateTime.MinValue;
        }

        public int RecordFailure(string target, DateTime nowUtc)
        {
            StartFor(target);

            // Failures older than RetryAfter no longer count; this failure still happened.
            if (nowUtc - LastFailureUtc >= RetryAfter) Failures = 0;

            // E.g. one failure from 30 hours ago resets to 0 above, and this call makes it 1.
            Failures++;
            LastFailureUtc = nowUtc;
            return Failures;
        }

        public void RecordApplied(string target, DateTime nowUtc)
        {
            StartFor(target);

            // Unlike Failures, this count never expires; only a new target resets it.
            Applied++;
            LastAppliedUtc = nowUtc;
        }

        public bool ReachedBy(string current)
        {
            var cur = ParseVersion(current);
            var t = ParseVersion(Target);
            return t != null && cur != null && cur >= t;
        }
    }
}
