namespace SolriRio.Core.PasswordManager
{
    /// <summary>
    /// It has no access modifier, so this interface is internal to its assembly.
    /// </summary>
    interface IPublicSuffix
    {
        /* Get the TLD of a domain hostname */
        string GetTLD(string hostname);
    }
}
