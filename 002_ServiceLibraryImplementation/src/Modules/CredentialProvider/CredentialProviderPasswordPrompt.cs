namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    internal static class CredentialProviderPasswordPrompt
    {
        //The answer is the target device identifier, a line feed, then the password.
        //An answer holding a second separator is rejected
        private const char ParameterSeparator = '\n';


        /// <summary>
        /// Needs exactly one line feed; "dev\npass" gives "dev" and "pass". Either part may be
        /// empty, and a carriage return stays in the values
        /// </summary>
        public static bool TryParseAnswer(
            string payload,
            out string deviceId,
            out string password)
        {
            deviceId = string.Empty;
            password = string.Empty;

            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }

            int separator = payload.IndexOf(ParameterSeparator);
            if (separator < 0)
            {
                return false;
            }

            if (payload.IndexOf(ParameterSeparator, separator + 1) >= 0)
            {
                return false;
            }

            deviceId = payload.Substring(0, separator);
            password = payload.Substring(separator + 1);
            return true;
        }
    }
}
