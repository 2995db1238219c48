namespace ServiceLibrary.Implementation.Modules.VersionCompatibility
{
    /// <summary>
    /// Members have implicit values 0 to 3 in declaration order, so reordering or inserting changes
    /// stored or serialized numbers; default is Ok.
    /// </summary>
    public enum VersionCompatibilityStatus
    {
        /// <summary>
        /// The version is fully compatible.
        /// </summary>
        Ok,

        /// <summary>
        /// The version is compatible but recommend to update.
        /// </summary>
        Recommended,

        /// <summary>
        /// The version is incompatible.
        /// </summary>
        Required,

        /// <summary>
        /// The version is in an unknown state.
        /// </summary>
        Unknown
    }
}
