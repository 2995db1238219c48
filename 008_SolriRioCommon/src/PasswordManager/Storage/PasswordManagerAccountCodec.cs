/*
 * Converts a vault user account to and from camel-cased UTF-8 JSON. Encode fills a private payload
 * with schema version 1 and the login type as a number. TryDecode reads the same payload back into
 * an AccountRecord and reports failure instead of throwing for malformed JSON or a missing name.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriRio.Common.PasswordManager.Storage
{
    /// <summary>
    /// Minimal HWVAULT user-account codec matching the Windows Password Manager storage contract.
    /// </summary>
    public static class PasswordManagerAccountCodec
    {
        private sealed class HwVaultAccountPayload
        {
            public int SchemaVersion { get; init; }

            public string Name { get; init; }

            public string Login { get; init; }

            public string Apps { get; init; }

            public string Urls { get; init; }

            public int? LoginType { get; init; }

            public uint TimestampUnixSeconds { get; init; }

            public string AllowedWorkstations { get; init; }
        }

        public static byte[] Encode(
            string name,
            string login,
            string apps,
            string urls,
            LoginType loginType,
            uint timestampUnixSeconds,
            string allowedWorkstations)
        {
            // LoginType is cast through byte to int, so it is stored as its numeric byte value.
            var payload = new HwVaultAccountPayload
            {
                SchemaVersion = 1,
                Name = name,
                Login = login,
                Apps = apps,
                Urls = urls,
                LoginType = (int)(byte)loginType,
                TimestampUnixSeconds = timestampUnixSeconds,
                AllowedWorkstations = allowedWorkstations
            };

            return JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        }

        /// <summary>
        /// Web defaults make property-name matching case-insensitive when reading, and the
        /// camel-case policy writes names such as schemaVersion and timestampUnixSeconds.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static bool TryDecode(byte[] data, ushort recordId, byte[] storageId, out AccountRecord account)
        {
            account = null;

            try
            {
                var payload = JsonSerializer.Deserialize<HwVaultAccountPayload>(data, JsonOptions);
                // A null payload, as from the JSON literal null, or an empty or whitespace name
                // counts as not an account.
                if (string.IsNullOrWhiteSpace(payload?.Name))
                    return false;

                account = new AccountRecord
                {
                    RecordId = recordId,
                    StorageId = storageId,
                    Name = payload.Name,
                    Login = payload.Login,
                    Apps = payload.Apps,
                    Urls = payload.Urls,
                    LoginType = ToLoginType(payload.LoginType),
                    TimestampUnixSeconds = payload.TimestampUnixSeconds,
                    AllowedWorkstations = payload.AllowedWorkstations
                };
                return true;
            }
            catch (FormatException)
            {
                // Only FormatException and JsonException become false; other exception types reach
                // the caller.
                return false;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unknown or out-of-range numbers fall back to WebApp; for example null, -1 or 300 all
        /// give WebApp, while a value defined in LoginType is kept.
        /// </summary>
        private static LoginType ToLoginType(int? value) =>
            value is >= 0 and <= byte.MaxValue && Enum.IsDefined((LoginType)(byte)value.Value)
                ? (LoginType)(byte)value.Value
                : LoginType.WebApp;
    }
}
