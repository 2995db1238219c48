/*
 * Plain container for workstation details; each field starts as an empty string, so none is null
 * unless one is assigned.
 */
namespace SolriRio.Common.Workstation
{
    public class WorkstationInfo
    {
        public string Id { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string OsName { get; set; } = string.Empty;
    }
}
