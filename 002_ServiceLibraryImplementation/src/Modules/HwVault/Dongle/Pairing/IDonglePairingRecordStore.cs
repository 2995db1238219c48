using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    /// <summary>
    /// The paired-vault records, raising a change whenever one is saved or deleted. The workstation
    /// watches this, so a pairing made from the per-vault action refreshes the list without any link
    /// event to carry the news
    /// </summary>
    internal interface IDonglePairingRecordStore
    {
        /// <summary>
        /// The event carries no payload, so a watcher re-reads by serial rather than learning which
        /// record changed.
        /// </summary>
        event EventHandler Changed;

        DonglePairingRecord? Get(string? dongleSerial);
        void Save(DonglePairingRecord record);
        void Delete(string? dongleSerial);
    }
}
