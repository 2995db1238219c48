using System;
using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Common.PasswordManager
{
    /// <summary>
    /// Parses otpauth:// URIs for client clipboard and scanner flows.
    /// </summary>
    public static class OtpAuthQrParser
    {
        private const string OtpSecretParam = "secret=";
        private const string AlgorithmParam = "algorithm=";
        private const string DigitsParam = "digits=";

        /// <summary>
        /// Extracts the Base-32 secret from an otpauth:// URI.
        /// </summary>
        public static string ExtractSecret(string scannedData)
        {
            if (string.IsNullOrEmpty(scannedData)) return string.Empty;

            // Input without a secret parameter is returned unchanged, so a bare Base-32 string
            // passes through as the secret.
            if (!scannedData.Contains(OtpSecretParam, StringComparison.OrdinalIgnoreCase))
                return scannedData;

            int startIndex = scannedData.IndexOf(OtpSecretParam, StringComparison.OrdinalIgnoreCase) + OtpSecretParam.Length;
            int endIndex = scannedData.IndexOf('&', startIndex);
            // When "secret=" ends the string there is no value, so the whole input is returned
            // instead.
            if (startIndex == scannedData.Length)
                return scannedData;

            // IndexOf gives -1 when no '&' follows, and the value then runs to the end. For
            // example, "...?secret=ABC&digits=8" yields "ABC", and "...?secret=ABC" yields "ABC"
            // too.
            if (endIndex <= startIndex)
                endIndex = scannedData.Length;

            string secret = scannedData.Substring(startIndex, endIndex - startIndex);
            return secret == "&" ? scannedData : secret;
        }

        /// <summary>
        /// Extracts OTP algorithm and digit-count flags from an otpauth:// URI.
        /// </summary>
        public static OtpFlags ExtractOtpFlags(string scannedData)
        {
            HashAlgoritmCode algorithm = HashAlgoritmCode.Sha1;
            int digits = 6;

            if (!string.IsNullOrEmpty(scannedData))
            {
                algorithm = ParseAlgorithm(scannedData);
                digits = ParseDigits(scannedData);
            }

            // Only a digit count of exactly 8 sets the flag; 6, 7 or an unreadable value all leave
            // it false.
            return new OtpFlags(digits == 8, algorithm);
        }

        private static HashAlgoritmCode ParseAlgorithm(string scannedData)
        {
            if (!scannedData.Contains(AlgorithmParam, StringComparison.OrdinalIgnoreCase))
                return HashAlgoritmCode.Sha1;

            int startIndex = scannedData.IndexOf(AlgorithmParam, StringComparison.OrdinalIgnoreCase) + AlgorithmParam.Length;
            int endIndex = scannedData.IndexOf('&', startIndex);
            if (endIndex <= startIndex)
                endIndex = scannedData.Length;

            string algorithmString = scannedData.Substring(startIndex, endIndex - startIndex);
            // Compares the value with each enum member name, ignoring case. An empty or unknown
            // value falls through to Sha1.
            foreach (HashAlgoritmCode algorithm in Enum.GetValues<HashAlgoritmCode>())
            {
                if (string.Equals(algorithm.ToString(), algorithmString, StringComparison.OrdinalIgnoreCase))
                    return algorithm;
            }

            return HashAlgoritmCode.Sha1;
        }

        private static int ParseDigits(string scannedData)
        {
            if (!scannedData.Contains(DigitsParam, StringComparison.OrdinalIgnoreCase))
                return 6;

            int startIndex = scannedData.IndexOf(DigitsParam, StringComparison.OrdinalIgnoreCase) + DigitsParam.Length;
            int endIndex = scannedData.IndexOf('&', startIndex);
            if (endIndex <= startIndex)
                endIndex = scannedData.Length;

            // A non-numeric or empty value, such as "digits=x", fails TryParse and yields 6.
            return int.TryParse(scannedData.Substring(startIndex, endIndex - startIndex), out int digits)
                ? digits
                : 6;
        }
    }
}
