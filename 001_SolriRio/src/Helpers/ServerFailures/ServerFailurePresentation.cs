/*
 * Turns a server failure into localized text: an optional title, a description and a severity.
 * Keys picks the resource keys and severity for each failure, and For localizes those keys into a
 * ServerFailureText.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Helpers.ServerFailures;

public static class ServerFailurePresentation
{
    private const string CantReachServer = "ServerAddress_Error_CantReachServer";

    /// <summary>
    /// NotApproved is the only failure with no title and a Warning severity. Any failure not
    /// listed, including values outside the enum, falls to the unexpected-error keys.
    /// </summary>
    public static (string? title, string description, ServerFailureSeverity severity) Keys(SolriRio.Common.Enums.ServerFailure failure) => failure switch
    {
        ServerFailure.AddressIsEmpty => (CantReachServer, "ServerAddress_Error_Clarification_AddressIsEmpty", ServerFailureSeverity.Error),
        ServerFailure.NetworkUnavailable => (CantReachServer, "ServerAddress_Error_Clarification_NetworkUnavailable", ServerFailureSeverity.Error),
        ServerFailure.ServerUnavailable => (CantReachServer, "ServerAddress_Error_Clarification_ServerUnavailable", ServerFailureSeverity.Error),
        ServerFailure.NotApproved => (null, "ServerAddress_Error_Clarification_NotApproved", ServerFailureSeverity.Warning),
        ServerFailure.NotAuthorized => (CantReachServer, "ServerAddress_Error_Clarification_UnauthorizedServer", ServerFailureSeverity.Error),
        _ => ("ServerAddress_Error_UnexpectedError", "ServerAddress_Error_Clarification_UnexpectedError", ServerFailureSeverity.Error),
    };

    public static ServerFailureText For(SolriRio.Common.Enums.ServerFailure failure)
    {
        var (titleKey, descriptionKey, severity) = Keys(failure);
        // The null-conditional call leaves the title null for NotApproved instead of localizing a
        // missing key.
        return new(titleKey?.Localize(), descriptionKey.Localize(), severity);
    }
}
