namespace Drasavex.Classes
{
    // Build identity and build-only release toggles.
    public static class BuildTarget
    {
        /// <summary>
        /// These are constants, so code branching on them is fixed per build.
        /// </summary>
        public const bool IsDev = false;

        public const bool SelfUpdates = true;

        public const string Label = "";
    }
}
