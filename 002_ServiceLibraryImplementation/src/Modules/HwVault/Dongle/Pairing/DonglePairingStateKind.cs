namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    // What a connected dongle is bonded to, as far as the manager knows
    internal enum DonglePairingStateKind
    {
        /// <summary>
        /// Unknown is the zero value, so an unset state reads as Unknown rather than NoVault.
        /// </summary>
        Unknown,          // no Hello yet, or unreadable
        NoVault,          // no bond
        KnownPairedVault, // the bond's vault is in the paired list
        OtherVault,       // a bond the dongle holds but the manager does not know
    }
}
