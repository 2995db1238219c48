namespace SolriRio.Interop
{
    /// <summary>
    /// The single rule for choosing the token under which toast calls run:
    /// an unelevated process with uiAccess is lowered to the uiAccess integrity level; every other
    /// process keeps its own token.
    /// </summary>
    internal static class IntegrityLevelPolicy
    {
        // The uiAccess integrity level used for toast calls.
        public const uint UI_ACCESS_INTEGRITY_LEVEL = 0x00002010;

        /// <summary>
        /// Returns the integrity level to lower the toast thread to, or null to run with the process token.
        /// Only an unelevated process that already holds uiAccess qualifies.
        /// </summary>
        public static uint? LoweredLevelFor(ProcessTokenState state)
        {
            // An elevated process keeps its own token even with uiAccess, and a process without
            // uiAccess has no uiAccess level to drop to.
            if (!state.HasUiAccess || state.IsElevated)
                return null;

            // Already at or below the uiAccess level: nothing to lower.
            if (state.IntegrityLevel <= UI_ACCESS_INTEGRITY_LEVEL)
                return null;

            // Any level strictly above the uiAccess level, such as high, is lowered to exactly the
            // uiAccess level.
            return UI_ACCESS_INTEGRITY_LEVEL;
        }
    }
}
