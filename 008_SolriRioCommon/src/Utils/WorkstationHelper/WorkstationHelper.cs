using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SolriRio.Common.Utils.WorkstationHelper
{
    /// <summary>
    /// Windows sessions, the current user and the TPM, as Windows reports them.
    /// "Current" means this process: its own session and the user it runs as (SYSTEM for the
    /// service). "Console" is the session at the physical console, "active" the session in the
    /// WTSActive state. A session counts as unlocked only when Windows says it is active and
    /// unlocked, so a disconnected session, or no session at all, counts as locked.
    /// </summary>
    public sealed class WorkstationHelper : IWorkstationHelper
    {
        /// <summary>
        /// Account SIDs: S-1-5-21 machine or domain accounts, S-1-12-1 Entra ID accounts,
        /// S-1-11-96 the Microsoft account a local account is signed in with (a group of its token).
        /// </summary>
        const string AccountSidPrefix = "S-1-5-21-";
        const string AzureAdSidPrefix = "S-1-12-1-";
        const string MicrosoftAccountSidPrefix = "S-1-11-96-";
        const string NoUserName = "SYSTEM";

        public uint GetSessionId()
        {
            using var process = Process.GetCurrentProcess();
            return (uint)process.SessionId;
        }

        public uint? GetConsoleSessionId()
        {
            uint id = NativeMethods.WTSGetActiveConsoleSessionId();
            return id == NativeMethods.NoSession ? null : id;
        }

        public IReadOnlyList<uint> GetSessionIds()
        {
            return EnumerateSessions().Select(s => s.Id).ToList();
        }

        /// <summary>
        /// The user name of the session without its domain, or "SYSTEM" when the session has no
        /// user (session 0, the logon screen, a session that has ended).
        /// </summary>
        public string GetSessionName(uint sessionId)
        {
            if (!NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, sessionId, NativeMethods.WTSUserName, out IntPtr buffer, out _))
                return NoUserName;

            try
            {
                string? name = Marshal.PtrToStringUni(buffer);
                return string.IsNullOrEmpty(name) ? NoUserName : name;
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }
        }

        public string GetCurrentSessionName()
        {
            return GetSessionName(GetSessionId());
        }

        public bool IsCurrentSessionLocked()
        {
            return IsSessionLocked(GetSessionId());
        }

        public bool IsConsoleSessionLocked()
        {
            return GetConsoleSessionId() is not uint id || IsSessionLocked(id);
        }

        public bool IsActiveSessionLocked()
        {
            foreach (var session in EnumerateSessions())
            {
                if (session.State == NativeMethods.WTSActive)
                    return IsSessionLocked(session.Id);
            }

            return true;
        }

        /// <summary>
        /// Returns at once; the session leaves the console and counts as locked from then on.
        /// </summary>
        public bool DisconnectSession(uint sessionId)
        {
            return NativeMethods.WTSDisconnectSession(IntPtr.Zero, sessionId, false);
        }

        public string GetCurrentUserName()
        {
            return Environment.UserName;
        }

        public UnlockAccountType GetCurrentUserAccountType()
        {
            using var identity = WindowsIdentity.GetCurrent();
            string userSid = identity.User?.Value ?? string.Empty;
            var groupSids = identity.Groups?.Select(g => g.Value) ?? Enumerable.Empty<string>();

            return ClassifyAccount(userSid, groupSids, Environment.UserDomainName, Environment.MachineName);
        }

        /// <summary>
        /// The DNS name of the domain the machine is joined to; empty when it is not joined.
        /// </summary>
        public string GetFullDomainName()
        {
            uint size = 256;
            var buffer = new char[size];
            if (!NativeMethods.GetComputerNameEx(NativeMethods.ComputerNameDnsDomain, buffer, ref size))
                throw new System.ComponentModel.Win32Exception();

            return new string(buffer, 0, (int)size);
        }

        /// <summary>
        /// Empty when the user has none (a local account) or Windows cannot say; the failure is logged
        /// when a logger is given (008's QR factory may pass none).
        /// </summary>
        public string GetUserPrincipalName(ILogger logger)
        {
            uint size = 1024;
            var buffer = new char[size];
            if (!NativeMethods.GetUserNameEx(NativeMethods.NameUserPrincipal, buffer, ref size))
            {
                logger?.LogWarning("Windows gave no user principal name for {UserName} (error {Error}).",
                    Environment.UserName, Marshal.GetLastWin32Error());
                return string.Empty;
            }

            return new string(buffer, 0, (int)size);
        }

        /// <summary>
        /// The Entra ID tenant the device is joined to (or, on a registered device, the user's
        /// work account); empty when there is none.
        /// </summary>
        public string GetTenantId()
        {
            int hr = NativeMethods.NetGetAadJoinInformation(null, out IntPtr info);
            Marshal.ThrowExceptionForHR(hr);
            if (info == IntPtr.Zero)
                return string.Empty;

            try
            {
                var joinInfo = Marshal.PtrToStructure<NativeMethods.DSREG_JOIN_INFO>(info);
                return Marshal.PtrToStringUni(joinInfo.pszTenantId) ?? string.Empty;
            }
            finally
            {
                NativeMethods.NetFreeAadJoinInformation(info);
            }
        }

        public bool IsIntendedForCurrentUser(string targetUserName)
        {
            return IsSameUser(targetUserName, Environment.UserDomainName, Environment.UserName,
                GetUserPrincipalName(NullLogger.Instance));
        }

        /// <summary>
        /// Win32_Tpm has no instance when the machine has no TPM. Reading it needs administrator
        /// rights (the service has them).
        /// </summary>
        public TpmState GetTpmState()
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm");
            using var results = searcher.Get();
            foreach (ManagementBaseObject tpm in results)
            {
                using (tpm)
                {
                    return new TpmState(
                        true,
                        ParseSpecVersion(tpm["SpecVersion"] as string),
                        tpm["IsActivated_InitialValue"] as bool? ?? false,
                        tpm["IsEnabled_InitialValue"] as bool? ?? false,
                        tpm["IsOwned_InitialValue"] as bool? ?? false);
                }
            }

            return new TpmState();
        }

        /// <summary>
        /// Win32_Tpm.SpecVersion reads "major.minor, level, revision", e.g. "2.0, 0, 1.38";
        /// only the first part is the specification's version.
        /// </summary>
        internal static Version ParseSpecVersion(string? specVersion)
        {
            string first = (specVersion ?? string.Empty).Split(',')[0].Trim();
            return Version.TryParse(first, out Version? version) ? version : new Version();
        }

        internal static UnlockAccountType ClassifyAccount(string userSid, IEnumerable<string> groupSids, string userDomain, string machineName)
        {
            if (userSid.StartsWith(AzureAdSidPrefix, StringComparison.OrdinalIgnoreCase))
                return UnlockAccountType.AzureAD;
            // SYSTEM, service and other built-in identities are no user account.
            if (!userSid.StartsWith(AccountSidPrefix, StringComparison.OrdinalIgnoreCase))
                return UnlockAccountType.None;
            if (groupSids.Any(g => g.StartsWith(MicrosoftAccountSidPrefix, StringComparison.OrdinalIgnoreCase)))
                return UnlockAccountType.Microsoft;

            return string.Equals(userDomain, machineName, StringComparison.OrdinalIgnoreCase)
                ? UnlockAccountType.Local
                : UnlockAccountType.Domain;
        }

        /// <summary>
        /// A target names the user as "user", "DOMAIN\user" (".\user" for this machine) or by its
        /// user principal name; case is ignored.
        /// </summary>
        internal static bool IsSameUser(string targetUserName, string userDomain, string userName, string userPrincipalName)
        {
            if (string.IsNullOrWhiteSpace(targetUserName))
                return false;

            string target = targetUserName.Trim();
            if (target.Contains('\\'))
                return WindowsUsernameHelper.Normalize(target) == WindowsUsernameHelper.Normalize(userDomain + "\\" + userName);
            if (target.Contains('@'))
                return string.Equals(target, userPrincipalName, StringComparison.OrdinalIgnoreCase);

            return string.Equals(target, userName, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsSessionLocked(uint sessionId)
        {
            if (!NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, sessionId, NativeMethods.WTSSessionInfoEx, out IntPtr buffer, out _))
                return true;

            try
            {
                var info = Marshal.PtrToStructure<NativeMethods.WTSINFOEX>(buffer);
                return info.SessionState != NativeMethods.WTSActive || info.SessionFlags != NativeMethods.WTS_SESSIONSTATE_UNLOCK;
            }
            finally
            {
                NativeMethods.WTSFreeMemory(buffer);
            }
        }

        static List<(uint Id, int State)> EnumerateSessions()
        {
            if (!NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count))
                throw new System.ComponentModel.Win32Exception();

            try
            {
                var result = new List<(uint Id, int State)>(count);
                int size = Marshal.SizeOf<NativeMethods.WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var session = Marshal.PtrToStructure<NativeMethods.WTS_SESSION_INFO>(sessions + i * size);
                    result.Add((session.SessionId, session.State));
                }
                return result;
            }
            finally
            {
                NativeMethods.WTSFreeMemory(sessions);
            }
        }

        static class NativeMethods
        {
            public const uint NoSession = 0xFFFFFFFF;
            /// <summary>WTS_INFO_CLASS values.</summary>
            public const int WTSUserName = 5;
            public const int WTSSessionInfoEx = 25;
            /// <summary>WTS_CONNECTSTATE_CLASS.WTSActive.</summary>
            public const int WTSActive = 0;
            public const int WTS_SESSIONSTATE_UNLOCK = 1;
            /// <summary>COMPUTER_NAME_FORMAT.ComputerNameDnsDomain.</summary>
            public const int ComputerNameDnsDomain = 2;
            /// <summary>EXTENDED_NAME_FORMAT.NameUserPrincipal.</summary>
            public const int NameUserPrincipal = 8;

            [StructLayout(LayoutKind.Sequential)]
            public struct WTS_SESSION_INFO
            {
                public uint SessionId;
                public IntPtr pWinStationName;
                public int State;
            }

            /// <summary>
            /// WTSINFOEXW at level 1, up to the fields read here. The union after Level starts at 8
            /// because WTSINFOEX_LEVEL1_W holds LARGE_INTEGERs.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct WTSINFOEX
            {
                [FieldOffset(0)] public int Level;
                [FieldOffset(8)] public uint SessionId;
                [FieldOffset(12)] public int SessionState;
                [FieldOffset(16)] public int SessionFlags;
            }

            /// <summary>DSREG_JOIN_INFO up to pszTenantId.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct DSREG_JOIN_INFO
            {
                public int joinType;
                public IntPtr pJoinCertificate;
                public IntPtr pszDeviceId;
                public IntPtr pszIdpDomain;
                public IntPtr pszTenantId;
            }

            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
            public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

            [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
            public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

            [DllImport("wtsapi32.dll")]
            public static extern void WTSFreeMemory(IntPtr pMemory);

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSDisconnectSession(IntPtr hServer, uint sessionId, bool bWait);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetComputerNameExW")]
            public static extern bool GetComputerNameEx(int nameType, char[] lpBuffer, ref uint nSize);

            [DllImport("secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserNameExW")]
            public static extern bool GetUserNameEx(int nameFormat, char[] lpNameBuffer, ref uint nSize);

            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int NetGetAadJoinInformation(string? pcszTenantId, out IntPtr ppJoinInfo);

            [DllImport("netapi32.dll")]
            public static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);
        }
    }
}
