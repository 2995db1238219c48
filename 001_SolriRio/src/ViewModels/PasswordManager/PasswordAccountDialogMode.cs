/*
 * Whether the password account dialog creates a new account or edits an existing one.
 */
namespace SolriRio.ViewModels.PasswordManager;

public enum PasswordAccountDialogMode
{
    Create,
    Edit
}
