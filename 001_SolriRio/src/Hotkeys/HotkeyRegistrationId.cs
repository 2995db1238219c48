namespace SolriRio.Hotkeys
{
    /// <summary>
    /// Stable hotkey registration ids.
    /// </summary>
    public enum HotkeyRegistrationId
    {
        /// <summary>
        /// Numbering starts at 1, so a default zero is never a valid id.
        /// </summary>
        Login = 1,
        Password = 2,
        Otp = 3,
        AddAccount = 4
    }
}
