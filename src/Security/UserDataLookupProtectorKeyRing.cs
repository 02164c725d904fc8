using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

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
        public string CurrentKeyId => _settings.Keys.First();

        public IEnumerable<string> GetAllKeyIds() => _settings.Keys;

        /// <summary>
        /// Returns the id itself when it is configured, and null for an unknown id.
        /// </summary>
        public string? this[string keyId] => _settings.Keys.FirstOrDefault(k => k == keyId);
    }
}
