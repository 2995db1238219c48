/*
 * Wire strings for the server's version verdict, named like VersionCompatibilityStatus members,
 * except Unknown, which has none.
 */
namespace ServiceLibrary.Implementation.ServerCommunication.Models.Response
{
    public static class VersionCompatibilityType
    {
        public const string Ok = "ok";
        public const string Recommended = "recommended_update";
        public const string Required = "required_update";
    }
}
