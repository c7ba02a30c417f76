/*
 * Checks rule functions at fixed inputs. These are LaunchLocation.ArchiveReason's refusal messages
 * and PlayerText.Lang's language choice. They also include SelfUpdateState's decisions, failure
 * counting and text round trip. The self-update tests measure every time from one fixed UTC
 * instant, so their outcomes do not depend on the clock.
 */
using System;
using System.Globalization;
using Drasavex.Classes;
using Xunit;

namespace Drasavex.Tests
{
    // The rules behind the start and the self-update.
    public class LauncherRulesTests
    {
        /// <summary>
        /// Every time in these tests is an offset from this instant.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void StartIsRefusedFromArchiveAndTempFolders()
        {
            var roots = new[] { "/var/tmp/drasavex-temp" };

            // The reason names the archive folder's own path segment, or the temp root from roots
            // that contains the file.
            Assert.Equal("inside the archive folder Temp1_Drasavex.zip",
                LaunchLocation.ArchiveReason("/home/player/Downloads/Temp1_Drasavex.zip/Drasavex.exe", roots));
            Assert.Equal("inside the temp folder /var/tmp/drasavex-temp",
                LaunchLocation.ArchiveReason("/var/tmp/drasavex-temp/Drasavex.exe", roots));
            // A folder whose name only contains "zip" is an ordinary one.
            Assert.Null(LaunchLocation.ArchiveReason("/home/player/zipped/Drasavex/Drasavex.exe", roots));
        }

        [Fact]
        public void LangKeepsKnownLanguagesAndFallsBackToEnglish()
        {
            // French is kept, pt-BR is cut to its language pt, and German falls back to en.
            Assert.Equal("fr", PlayerText.Lang(new CultureInfo("fr")));
            Assert.Equal("pt", PlayerText.Lang(new CultureInfo("pt-BR")));
            Assert.Equal("en", PlayerText.Lang(new CultureInfo("de-DE")));
        }

        [Fact]
        public void DecideReachesEachDecision()
        {
            var state = new SelfUpdateState();
            // The leading "v" is ignored, and "v1.2" counts as the running 1.2.0.0.
            Assert.Equal(SelfUpdateDecision.UpToDate, state.Decide("1.2.0.0", "v1.2", Now));
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.2.0.0", "1.3.0.0", Now));
            // A version file saved with a byte-order mark before the "v".
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.2.0.0", "\uFEFFv1.3", Now));

            // After one failure the same target is still tried.
            state.RecordFailure("1.3.0.0", Now);
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.2.0.0", "1.3.0.0", Now));
            state.RecordFailure("1.3.0.0", Now);
            // After a second failure the target is skipped an hour later, but tried again at 25
            // hours.
            Assert.Equal(SelfUpdateDecision.SkipAfterFailures, state.Decide("1.2.0.0", "1.3.0.0", Now.AddHours(1)));
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.2.0.0", "1.3.0.0", Now.AddHours(25)));
            // Another published version is a new update.
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.2.0.0", "1.4.0.0", Now.AddHours(1)));

            // Once an update to 1.3 is recorded as applied while 1.2 still runs, that target is
            // blocked rather than retried.
            state.RecordApplied("1.3.0.0", Now);
            Assert.Equal(SelfUpdateDecision.BlockedAppliedButStillOld, state.Decide("1.2.0.0", "1.3.0.0", Now.AddHours(1)));
        }

        [Fact]
        public void FailuresStartOverAfterRetryAfter()
        {
            var state = new SelfUpdateState();
            Assert.Equal(1, state.RecordFailure("1.3.0.0", Now));
            Assert.Equal(2, state.RecordFailure("1.3.0.0", Now.AddHours(1)));
            // The third failure comes a full RetryAfter after the previous one, measured from Now
            // plus one hour, so the count starts over at 1.
            Assert.Equal(1, state.RecordFailure("1.3.0.0", Now.AddHours(1) + SelfUpdateState.RetryAfter));
        }

        [Fact]
        public void ParseReadsWhatFormatWritesAndDropsBadRecords()
        {
            var state = new SelfUpdateState();
            state.RecordFailure("1.3.0.0", Now);
            state.RecordApplied("1.3.0.0", Now.AddMinutes(5));

            var read = SelfUpdateState.Parse(state.Format());
            // All five fields survive Format and then Parse.
            Assert.Equal(("1.3.0.0", 1, Now, 1, Now.AddMinutes(5)),
                (read.Target, read.Failures, read.LastFailureUtc, read.Applied, read.LastAppliedUtc));

            // The non-numeric count "two" makes the whole record fall back to an empty target with
            // no failures.
            var bad = SelfUpdateState.Parse("1.3.0.0|two|0");
            Assert.Equal(("", 0), (bad.Target, bad.Failures));
        }
    }
}
