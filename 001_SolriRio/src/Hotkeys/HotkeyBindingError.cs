namespace SolriRio.Hotkeys
{
    /// <summary>Outcome for a single registration id after <see cref="IGlobalHotkeyRegistration.ReloadAsync"/>.</summary>
    public enum HotkeyBindingError
    {
        /// <summary>
        /// None, value zero, is the default and means the binding registered.
        /// </summary>
        None = 0,

        /// <summary>Registration failed.</summary>
        Unavailable = 1,

        /// <summary>The binding is not supported.</summary>
        Unsupported = 2,

        /// <summary>Another program holds the chord (ERROR_HOTKEY_ALREADY_REGISTERED).</summary>
        AlreadyRegistered = 3,
    }
}
