/*
 * Unit tests for the static WorkstationHelper parsing and matching rules, with no host.
 * ParseSpecVersion takes the first part of a TPM spec-version string. ClassifyAccount works from a
 * SID, its groups, its domain and the machine name. IsSameUser matches a target against domain,
 * name and principal name.
 */
using ServiceLibrary.Implementation.Utils;
using SolriRio.Common.Utils.WorkstationHelper;

namespace Security.Tests.Service;

public class WorkstationHelperTests
{
    [Theory]
    [InlineData("2.0, 0, 1.38", 2, 0)]
    [InlineData("1.2, 2, 3", 1, 2)]
    [InlineData("", 0, 0)]
    [InlineData(null, 0, 0)]
    public void The_TPM_specification_version_is_the_first_part_of_Win32_Tpm_SpecVersion(string? specVersion, int major, int minor)
    {
        Assert.Equal(new Version(major, minor), WorkstationHelper.ParseSpecVersion(specVersion));
    }

    [Theory]
    [InlineData("S-1-12-1-111-222-333-444", "AzureAD", UnlockAccountType.AzureAD)]
    [InlineData("S-1-5-18", "NT AUTHORITY", UnlockAccountType.None)]
    [InlineData("S-1-5-21-1-2-3-1001", "PC1", UnlockAccountType.Local)]
    [InlineData("S-1-5-21-1-2-3-1001", "pc1", UnlockAccountType.Local)]
    [InlineData("S-1-5-21-4-5-6-1105", "CORP", UnlockAccountType.Domain)]
    public void The_account_type_follows_the_user_SID_and_its_domain(string userSid, string userDomain, UnlockAccountType expected)
    {
        // Every case uses the same two groups and the machine name "PC1".
        Assert.Equal(expected, WorkstationHelper.ClassifyAccount(userSid, ["S-1-1-0", "S-1-5-32-545"], userDomain, "PC1"));
    }

    [Fact]
    public void A_local_account_signed_in_with_a_Microsoft_account_is_a_Microsoft_account()
    {
        Assert.Equal(UnlockAccountType.Microsoft,
            WorkstationHelper.ClassifyAccount("S-1-5-21-1-2-3-1001", ["S-1-1-0", "S-1-11-96-3623454863-58364-18864-2661722203-1597581903-1"], "PC1", "PC1"));
    }

    [Theory]
    [InlineData("alice", true)]
    [InlineData(" ALICE ", true)]
    [InlineData(@"corp\alice", true)]
    [InlineData(@"OTHER\alice", false)]
    [InlineData("alice@corp.example", true)]
    [InlineData("alice@other.example", false)]
    [InlineData("bob", false)]
    [InlineData("", false)]
    public void A_target_names_the_current_user_by_name_domain_and_name_or_principal_name(string target, bool expected)
    {
        Assert.Equal(expected, WorkstationHelper.IsSameUser(target, "CORP", "alice", "alice@corp.example"));
    }

    [Fact]
    public void A_dot_domain_means_this_machine()
    {
        // A ".\" prefix matches when the user's domain is this machine's name.
        Assert.True(WorkstationHelper.IsSameUser(@".\alice", Environment.MachineName, "alice", ""));
        // With an empty principal name for the user, a principal-name target does not match,
        // although name and domain do.
        Assert.False(WorkstationHelper.IsSameUser("alice@corp.example", "CORP", "alice", ""));
    }
}
