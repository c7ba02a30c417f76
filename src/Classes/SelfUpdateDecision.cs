namespace Drasavex.Classes
{
    // Outcome of SelfUpdateState.Decide().
    public enum SelfUpdateDecision
    {
        // Installed version is already >= the published version.
        UpToDate,

        // Proceed with the self-update download.
        Update,

        // The same version failed MaxFailures times within RetryAfter; do not re-apply the update.
        SkipAfterFailures,

        // An update to this version was already applied, yet the installed version is still older
        // than the published one.
        BlockedAppliedButStillOld,
    }
}
