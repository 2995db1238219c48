namespace SolriRio.Common.PasswordManager;

// Account authentication mode. Numeric values must not be renumbered.
public enum LoginType : byte
{
    // Login via web application (no password)
    WebApp = 0,
    // Login to local service (no password)
    Local = 1,
    // Active Directory login using a password
    ActiveDirectory = 2,
    // Azure AD login using a password
    EntraId = 3,
    // Microsoft Account login using a password
    Microsoft = 4,
}
