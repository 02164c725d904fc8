using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace DRALAVAN.Lib.Data.DbUtility.Security
{
    public class UserDataLookupProtectorKeyRing : ILookupProtectorKeyRing
    {
        private readonly ProtectedUserDataSettings _settings;

        public UserDataLookupProtectorKeyRing(IOptions<ProtectedUserDataSettings> settings)
        {
            _settings = settings.Value;
            // Fails at construction so a missing or empty key list surfaces at startup, not on the
            // first protect or unprotect call.
            if (_settings.Keys == null || !_settings.Keys.Any())
            {
                throw new InvalidOperationException("ProtectedUserData keys are not configured in appsettings.json.");
            }
        }

        /// <summary>
        /// The first configured key is the one used for new data; reordering the list changes which
        /// key encrypts.
        /// </summary>
        public string CurrentKeyId => KeyIdOf(_settings.Keys.First());

        public IEnumerable<string> GetAllKeyIds() => _settings.Keys.Select(KeyIdOf);

        /// <summary>
        /// Returns the configured key for its id, or for the key itself, which older data carries as
        /// its id; null for an unknown id.
        /// </summary>
        public string? this[string keyId] => _settings.Keys.FirstOrDefault(k => k == keyId || KeyIdOf(k) == keyId);

        // The id stored beside the data: the first 8 bytes of the key's SHA-256 digest, in hex, so
        // the key itself is never stored.
        private static string KeyIdOf(string key) => Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(key)), 0, 8);
    }
}
