using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SolriRio.Interop;

/// <summary>
/// Win32-backed implementation of <see cref="IProcessTokenIntegrity"/>. Reads the integrity
/// level, UIAccess flag and elevation flag of the calling process (and any other process
/// via <see cref="TryReadState(int)"/>) through a short-lived <c>OpenProcessToken</c> +
/// <c>GetTokenInformation</c> round trip, and makes copies of the process token at a lower
/// integrity level for impersonation.
/// </summary>
internal sealed class ProcessTokenIntegrity : IProcessTokenIntegrity
{
    /// <summary>
    /// The limited query right is enough for OpenProcessToken with TOKEN_QUERY.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_IMPERSONATE = 0x0004;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;

    // SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation and TOKEN_TYPE.TokenImpersonation.
    private const int SECURITY_IMPERSONATION = 2;
    private const int TOKEN_TYPE_IMPERSONATION = 2;

    /// <summary>
    /// Marks the SID in a TOKEN_MANDATORY_LABEL as the integrity label.
    /// </summary>
    private const uint SE_GROUP_INTEGRITY = 0x00000020;

    // TOKEN_INFORMATION_CLASS values used below.
    private const int TOKEN_ELEVATION = 20;
    private const int TOKEN_INTEGRITY_LEVEL = 25;
    private const int TOKEN_UI_ACCESS = 26;

    /// <summary>
    /// Sequential layout mirrors the native label so PtrToStructure reads Sid at offset 0 and
    /// Attributes after a pointer-sized field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_MANDATORY_LABEL
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        int tokenInformationClass,
        IntPtr tokenInformation,
        uint tokenInformationLength,
        out uint returnLength);

    /// <summary>
    /// Overload for flag classes: the native call writes one 32-bit value straight into the out
    /// parameter, with no buffer to allocate.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        int tokenInformationClass,
        out uint tokenInformation,
        uint tokenInformationLength,
        out uint returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        IntPtr existingToken,
        uint desiredAccess,
        IntPtr tokenAttributes,
        int impersonationLevel,
        int tokenType,
        out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(
        IntPtr tokenHandle,
        int tokenInformationClass,
        IntPtr tokenInformation,
        uint tokenInformationLength);

    [DllImport("advapi32.dll")]
    private static extern bool IsValidSid(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint subAuthority);

    /// <summary>
    /// Lazy runs the read once per instance; a null result is cached as well and never retried.
    /// </summary>
    private readonly System.Lazy<ProcessTokenState?> _ownState =
        new(() => ReadState(GetCurrentProcess()));

    public ProcessTokenState? TryReadState()
    {
        // Cached because the current process's integrity / UIAccess / elevation values are
        // immutable for the lifetime of the process — reading them once at the first call is
        // both correct and avoids a redundant Win32 round trip per call site.
        return _ownState.Value;
    }

    /// <summary>
    /// Returns null when the process cannot be opened, for example when it has exited or access is
    /// denied.
    /// </summary>
    public ProcessTokenState? TryReadState(int processId)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (h == IntPtr.Zero)
            return null;

        try
        {
            return ReadState(h);
        }
        finally
        {
            // Closed in finally so a throw while marshalling never leaks the process handle.
            CloseHandle(h);
        }
    }

    /// <summary>
    /// Duplicates the process token as an impersonation token and sets its integrity label to
    /// <paramref name="integrityLevel"/> (S-1-16-level). Lowering needs no privilege; a failure at
    /// any step yields null.
    /// </summary>
    public SafeAccessTokenHandle? TryCreateLoweredCopy(uint integrityLevel)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE | TOKEN_QUERY, out var processToken))
            return null;
        try
        {
            if (!DuplicateTokenEx(processToken, TOKEN_QUERY | TOKEN_IMPERSONATE | TOKEN_ADJUST_DEFAULT, IntPtr.Zero,
                    SECURITY_IMPERSONATION, TOKEN_TYPE_IMPERSONATION, out var copy))
                return null;

            var handle = new SafeAccessTokenHandle(copy);
            if (!SetIntegrityLevel(copy, integrityLevel))
            {
                handle.Dispose();
                return null;
            }
            return handle;
        }
        finally
        {
            CloseHandle(processToken);
        }
    }

    public T RunImpersonated<T>(SafeAccessTokenHandle token, Func<T> call) =>
        WindowsIdentity.RunImpersonated(token, call);

    /// <summary>
    /// The label and its SID go in one buffer: the SID right after the structure, with Sid
    /// pointing at it.
    /// </summary>
    private static bool SetIntegrityLevel(IntPtr token, uint integrityLevel)
    {
        var sid = new SecurityIdentifier($"S-1-16-{integrityLevel}");
        var labelSize = Marshal.SizeOf<TOKEN_MANDATORY_LABEL>();
        var size = labelSize + sid.BinaryLength;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            Marshal.Copy(sidBytes, 0, buffer + labelSize, sidBytes.Length);
            Marshal.StructureToPtr(new TOKEN_MANDATORY_LABEL { Sid = buffer + labelSize, Attributes = SE_GROUP_INTEGRITY }, buffer, false);
            return SetTokenInformation(token, TOKEN_INTEGRITY_LEVEL, buffer, (uint)size);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the integrity level, UIAccess flag and elevation flag of <paramref name="process"/>.
    /// The handle must already grant <c>PROCESS_QUERY_LIMITED_INFORMATION</c> (the caller is
    /// responsible for that); this method opens the process token for <c>TOKEN_QUERY</c> only
    /// and closes it before returning.
    /// </summary>
    private static ProcessTokenState? ReadState(IntPtr process)
    {
        // The pseudo handle from GetCurrentProcess needs no closing; only the token handle opened
        // here is closed.
        if (!OpenProcessToken(process, TOKEN_QUERY, out var tokenHandle))
            return null;
        try
        {
            var integrityLevel = ReadIntegrityLevel(tokenHandle);
            var hasUiAccess = ReadFlag(tokenHandle, TOKEN_UI_ACCESS);
            var isElevated = ReadFlag(tokenHandle, TOKEN_ELEVATION);
            // All three values are needed; a partial read is dropped rather than returned with
            // defaults.
            if (!integrityLevel.HasValue || !hasUiAccess.HasValue || !isElevated.HasValue)
                return null;
            return new ProcessTokenState(integrityLevel.Value, hasUiAccess.Value, isElevated.Value);
        }
        finally
        {
            CloseHandle(tokenHandle);
        }
    }

    /// <summary>
    /// Reads the integrity-level RID (the last sub-authority of the mandatory SID on the
    /// token). Returns null when the token information is unavailable or the SID is invalid
    /// or empty.
    /// </summary>
    private static uint? ReadIntegrityLevel(IntPtr token)
    {
        // Sizing call: it is expected to fail and report only the required buffer size in
        // tokenInformationSize.
        GetTokenInformation(token, TOKEN_INTEGRITY_LEVEL, IntPtr.Zero, 0, out var tokenInformationSize);
        if (tokenInformationSize == 0)
            return null;

        // Sid points inside this same buffer, so every SID read must finish before the buffer is
        // freed.
        var tokenInformation = Marshal.AllocHGlobal((int)tokenInformationSize);
        try
        {
            if (!GetTokenInformation(token, TOKEN_INTEGRITY_LEVEL, tokenInformation, tokenInformationSize, out _))
                return null;

            var label = Marshal.PtrToStructure<TOKEN_MANDATORY_LABEL>(tokenInformation);
            var sid = label.Sid;
            if (!IsValidSid(sid))
                return null;

            // The count is a single byte at the returned address.
            var subAuthorityCount = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
            if (subAuthorityCount == 0)
                return null;

            // The last sub-authority is the level RID; the index is count minus one, so a count of
            // 1 reads index 0.
            return (uint)Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(subAuthorityCount - 1)));
        }
        finally
        {
            Marshal.FreeHGlobal(tokenInformation);
        }
    }

    /// <summary>
    /// Reads a single 0/1 token flag as a bool. Returns null on Win32 failure so the caller
    /// can drop the result entirely instead of treating the flag as definitely false.
    /// </summary>
    private static bool? ReadFlag(IntPtr token, int informationClass)
    {
        const int tokenInformationSize = sizeof(uint);
        if (!GetTokenInformation(token, informationClass, out var value, tokenInformationSize, out _))
            return null;
        return value != 0;
    }
}
