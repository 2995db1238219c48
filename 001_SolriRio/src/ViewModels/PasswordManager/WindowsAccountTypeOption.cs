using SolriRio.Common.PasswordManager;

namespace SolriRio.ViewModels.PasswordManager;

/// <summary>An entry of the dialog's Windows account type list.</summary>
public sealed record WindowsAccountTypeOption(LoginType Type, string Name);
