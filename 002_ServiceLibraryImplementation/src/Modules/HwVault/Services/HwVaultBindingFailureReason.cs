namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Why a vault ended its own connection, so the corpse can say so. Held in the service rather than
    /// left for the client to guess at from its own state, because only the side that decided knows
    /// which one it was: a declined reset and a transfer the vault stopped applying midway look the
    /// same from the outside
    /// </summary>
    internal enum HwVaultBindingFailureReason
    {
        /// <summary>
        /// The bind could not finish. Usually a pointer transfer the vault rejected or abandoned
        /// </summary>
        BindNotCompleted,

        /// <summary>
        /// The battery pull the binding needed was declined, or had to time out
        /// </summary>
        ResetDeclined,
    }
}
