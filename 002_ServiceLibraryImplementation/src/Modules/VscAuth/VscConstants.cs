/*
 * Limits for Vsc provisioning: a count cap and a letter range for offline ids.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal static class VscConstants
    {
        public const int MAX_VSC_COUNT = 9;
        /// <summary>
        /// 'A' to 'Y' spans 25 letters, more than MAX_VSC_COUNT allows.
        /// </summary>
        public const char MIN_OFFLINE_ID = 'A';
        public const char MAX_OFFLINE_ID = 'Y';
        public const char DEFAULT_OFFLINE_ID = 'A';
    }
}
