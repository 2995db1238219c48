/*
 * Holds the offline data storage path, which defaults to an empty string rather than null.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class VscAuthModuleConfiguration
    {
        public string OfflineDataStoragePath { get; set; } = string.Empty;
    }
}
