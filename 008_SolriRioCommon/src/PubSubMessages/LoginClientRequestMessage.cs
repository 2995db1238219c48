/*
 * Request carrying only a language tag, fixed at construction because the property has no setter.
 */
namespace SolriRio.Common.PubSubMessages
{
    public class LoginClientRequestMessage
    {
        public string LanguageTag { get; }


        public LoginClientRequestMessage(string languageTag)
        {
            LanguageTag = languageTag;
        }
    }
}
