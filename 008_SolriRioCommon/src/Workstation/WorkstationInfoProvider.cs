/*
 * Gathers workstation details into a WorkstationInfo. The id is loaded once, in the constructor,
 * through IWorkstationIdProvider and cached. Machine name, domain, app version and OS name are
 * read again on each access. OsName and GetWorkstationInfo catch and log their own failures and
 * fall back to empty strings.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Reflection;

namespace SolriRio.Common.Workstation
{
    public class WorkstationInfoProvider : IWorkstationInfoProvider
    {
        private string _workstationId = string.Empty;
        private readonly ILogger<WorkstationInfoProvider> _log;
        private readonly IWorkstationIdProvider _workstationIdProvider;

        public WorkstationInfoProvider(IWorkstationIdProvider workstationIdProvider, ILogger<WorkstationInfoProvider> log)
        {
            _log = log;
            _workstationIdProvider = workstationIdProvider;
            // Runs at construction, so the id provider must be usable by then; later id changes
            // are not picked up.
            GetId();
        }

        public string WorkstationId
        { 
            get { return _workstationId; }
        }

        public string MachineName
        {
            get { return Environment.MachineName; }
        }

        public string Domain
        {
            get { return Environment.UserDomainName; }
        }

        public string AppVersion
        {
            // Version of the assembly holding this code; empty if it has none.
            get { return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty; }
        }

        public string OsName
        {
            get
            {
                try
                {
                    // Found this location gives correct info about Windows 11, this is where Settings -> About get the info
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", false);
                    if (key != null)
                    {
                        var res = key.GetValue("ProductName") as string;

                        if (res == null)
                            res = string.Empty;

                        // Builds from 22000 on report Windows 11, so the "10" is swapped: "Windows
                        // 10 Pro" becomes "Windows 11 Pro".
                        if (Environment.OSVersion.Version.Build >= 22000)
                            res = res.Replace("10", "11");

                        return res;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, $"Exception occurred while querying workstation operating system");
                }

                // Reached when the key cannot be opened or reading it throws.
                return string.Empty;
            }
        }

        public WorkstationInfo GetWorkstationInfo()
        {
            var workstationInfo = new WorkstationInfo();
            // Fields are filled in this order; if one throws, it and every later field keep their
            // empty defaults.
            try
            {
                workstationInfo.AppVersion = AppVersion;
                workstationInfo.Id = WorkstationId;
                workstationInfo.MachineName = MachineName;
                workstationInfo.Domain = Domain;
                workstationInfo.OsName = OsName;
            }
            catch (Exception ex) 
            {
                _log.LogError(ex, $"Failed to get workstation info");
            }

            return workstationInfo;
        }

        private void GetId()
        {
            _workstationId = _workstationIdProvider.LoadWorkstationId();
        }
    }
}
