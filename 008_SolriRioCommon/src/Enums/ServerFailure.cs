namespace SolriRio.Common.Enums;

/// <summary>
/// There is no success member. AddressIsEmpty is zero, so a default value reads as that failure.
/// </summary>
public enum ServerFailure
{
    AddressIsEmpty,     // No server address was configured
    NetworkUnavailable, // Device cannot reach the server
    ServerUnavailable,  // Server reachable but returned an error response
    NotApproved,        // Workstation or device not approved
    NotAuthorized,      // Server rejected the credential
    Unexpected,         // Anything else
}
