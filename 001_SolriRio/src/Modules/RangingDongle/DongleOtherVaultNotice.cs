/*
 * Chooses the resource keys and arguments for the notice about a vault other than the user's own,
 * depending on whether that vault has a record. Names are trimmed, and blank ones count as
 * missing, which selects the "NoName" message and the unnamed button labels.
 */
using SolriRio.Contracts.RangingDongle;

namespace SolriRio.Modules.RangingDongle;

internal sealed record DongleOtherVaultNotice(
    string ResourcePrefix,
    DongleNoticeText Message,
    DongleNoticeText PrimaryLabel,
    DongleNoticeText SecondaryLabel,
    bool PrimaryReturnsToOwnKey)
{
    public static DongleOtherVaultNotice For(bool hasRecord, string? otherName, string? ownName)
    {
        otherName = Clean(otherName);
        ownName = Clean(ownName);

        DongleNoticeText? primary = otherName is null
            ? null
            : new DongleNoticeText("RangingDongle_UseNamedVault", otherName);

        // Unrecorded vault: the primary button uses the other vault, labelled with its name when
        // known, and the secondary button adds another vault.
        if (!hasRecord)
        {
            return new(
                ResourcePrefix: "RangingDongle_UnrecordedVault",
                Message: otherName is null
                    ? new DongleNoticeText("RangingDongle_UnrecordedVault_MessageNoName")
                    : new DongleNoticeText("RangingDongle_UnrecordedVault_Message", otherName),
                PrimaryLabel: primary ?? new DongleNoticeText("RangingDongle_UseThisVault"),
                SecondaryLabel: new DongleNoticeText("RangingDongle_AddAnotherVault"),
                PrimaryReturnsToOwnKey: false);
        }

        // Recorded vault: the primary button returns to the user's own key and the other vault's
        // label moves to the secondary button; e.g. other " Lab " and own null give the Message
        // with "Lab", BackToMyVault and UseNamedVault "Lab".
        return new(
            ResourcePrefix: "RangingDongle_OtherVault",
            Message: otherName is null
                ? new DongleNoticeText("RangingDongle_OtherVault_MessageNoName")
                : new DongleNoticeText("RangingDongle_OtherVault_Message", otherName),
            PrimaryLabel: ownName is null
                ? new DongleNoticeText("RangingDongle_BackToMyVault")
                : new DongleNoticeText("RangingDongle_BackToNamedVault", ownName),
            SecondaryLabel: primary ?? new DongleNoticeText("RangingDongle_UseOtherVault"),
            PrimaryReturnsToOwnKey: true);
    }

    private static string? Clean(string? name)
    {
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }
}
