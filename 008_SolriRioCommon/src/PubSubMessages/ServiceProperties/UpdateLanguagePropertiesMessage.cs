/*
 * Request carrying a language tag to apply to the service properties. The tag stays settable.
 */
namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public class UpdateLanguagePropertiesMessage
    {
        public string LanguageTag { get; set; }

        public UpdateLanguagePropertiesMessage(string languageTag)
        {
            LanguageTag = languageTag;
        }
    }
}
