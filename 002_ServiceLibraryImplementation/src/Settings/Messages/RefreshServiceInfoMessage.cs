/*
 * Declares an empty message class with no members; it carries no data.
 */
namespace ServiceLibrary.Implementation.Settings.Messages
{
    public class RefreshServiceInfoMessage
    {
    }
}
