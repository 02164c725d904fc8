/*
 * Encrypts personal data with AES-GCM under a nonce derived from the key and the plaintext, so one
 * value under one key always gives the same ciphertext and can be matched in lookups. The
 * IPersonalDataProtector methods use the key ring's current key and prefix the output with its key
 * id. The ILookupProtector methods take the key id from the caller. Both routes share CoreProtect
 * and CoreUnprotect, the cached salt bytes and the configured sizes.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Data.DbUtility.Security
{
    public class UserDataDeterministicProtector : ILookupProtector, IPersonalDataProtector
    {
        private readonly ILookupProtectorKeyRing _keyRing;
        private readonly ProtectedUserDataSettings _cryptoOpts;
        private readonly ILogger<UserDataDeterministicProtector> _logger;
        private readonly byte[] _nonceSalt; // 用于确定性Nonce派生的盐字节

        public UserDataDeterministicProtector(
            ILookupProtectorKeyRing keyRing,
            IOptions<ProtectedUserDataSettings> cryptoOpts,
            ILogger<UserDataDeterministicProtector> logger)
        {
            _keyRing = keyRing;
            _cryptoOpts = cryptoOpts?.Value ?? throw new ArgumentException("配置错误");

            // Unprotect reads the tag at offsets computed from this setting, so any other size
            // would misparse values already stored.
            if (_cryptoOpts.GcmTagSizeInBytes != 16)
            {
                throw new ArgumentException("为兼容性考虑，GcmTagSizeInBytes 必须为16");
            }

            // 验证并加载Nonce的盐
            if (string.IsNullOrEmpty(_cryptoOpts.DeterministicNonceSalt))
            {
                throw new InvalidOperationException("安全错误：确定性Nonce的盐 (DeterministicNonceSalt) 未在配置中设置。这是一个关键的安全参数，必须被设置为一个唯一的、保密的字符串。");
            }
            _logger = logger;
            _nonceSalt = Encoding.UTF8.GetBytes(_cryptoOpts.DeterministicNonceSalt);
        }

        // 从原始密钥、预定义的盐和明文派生出确定性Nonce：相同明文得到相同Nonce（查找仍可用），不同明文的Nonce不同。
        // 明文为空时得到旧格式数据所用的、只由密钥派生的Nonce。
        private byte[] GetNonceForKey(byte[] key, byte[] data)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(
                password: key,
                salt: [.. _nonceSalt, .. data],
                iterations: 1, // 只需一次迭代，因为这不是身份验证场景
                hashAlgorithm: HashAlgorithmName.SHA256);

            // 派生Nonce字节，长度由配置决定
            return pbkdf2.GetBytes(_cryptoOpts.GcmNonceSizeInBytes);
        }

        // CoreProtect 从密钥和明文派生Nonce
        private string CoreProtect(string keyId, string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            // The key ring value is a Base64 AES key; 16, 24 or 32 decoded bytes select AES-128,
            // 192 or 256, and other lengths make AesGcm throw.
            var keyBytes = Convert.FromBase64String(_keyRing[keyId]);
            var dataBytes = Encoding.UTF8.GetBytes(data);

            // AesGcm in .NET accepts only 12-byte nonces, so GcmNonceSizeInBytes must remain 12
            // for Encrypt and Decrypt to succeed.
            var nonce = GetNonceForKey(keyBytes, dataBytes);

            using var aesGcm = new AesGcm(keyBytes, _cryptoOpts.GcmTagSizeInBytes);
            var ciphertext = new byte[dataBytes.Length];
            var tag = new byte[_cryptoOpts.GcmTagSizeInBytes];
            aesGcm.Encrypt(nonce, dataBytes, ciphertext, tag);

            // 结果拼接：Nonce + 标签 + 密文（Nonce 由明文派生，解密时无法重新得到）
            var result = new byte[nonce.Length + _cryptoOpts.GcmTagSizeInBytes + ciphertext.Length];
            // Example: 5 UTF-8 bytes give 12 nonce + 16 tag + 5 ciphertext = 33 bytes, which
            // Base64 turns into 44 characters.
            Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, result, nonce.Length, _cryptoOpts.GcmTagSizeInBytes);
            Buffer.BlockCopy(ciphertext, 0, result, nonce.Length + _cryptoOpts.GcmTagSizeInBytes, ciphertext.Length);

            return Convert.ToBase64String(result);
        }

        // CoreUnprotect 使用数据前部存放的Nonce；旧格式数据以密钥本身为 keyId，不含Nonce，其Nonce只由密钥派生
        private string CoreUnprotect(string keyId, string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            var key = _keyRing[keyId];
            var keyBytes = Convert.FromBase64String(key);
            var combined = Convert.FromBase64String(data);
            // A key ring entry equal to its own id marks the nonce-less layout: tag, then
            // ciphertext, with the nonce rederived from the key alone.
            var nonceSize = key == keyId ? 0 : _cryptoOpts.GcmNonceSizeInBytes;

            // With default sizes the minimum is 28 bytes when a nonce is stored and 16 without
            // one; shorter input is rejected.
            if (combined.Length < nonceSize + _cryptoOpts.GcmTagSizeInBytes)
            {
                throw new CryptographicException("Protected data is invalid or corrupted.");
            }

            var tagSpan = combined.AsSpan(nonceSize, _cryptoOpts.GcmTagSizeInBytes);
            var ciphertextSpan = combined.AsSpan(nonceSize + _cryptoOpts.GcmTagSizeInBytes);
            // 读取或派生Nonce
            var nonce = nonceSize == 0 ? GetNonceForKey(keyBytes, []) : combined[..nonceSize];

            using var aesGcm = new AesGcm(keyBytes, _cryptoOpts.GcmTagSizeInBytes);
            var resultBytes = new byte[ciphertextSpan.Length];
            try
            {
                // A tag mismatch from a wrong key, altered bytes or a wrong layout guess is logged
                // and rethrown as CryptographicException; earlier failures such as invalid Base64
                // propagate unchanged.
                aesGcm.Decrypt(nonce, ciphertextSpan, tagSpan, resultBytes);
            }
            catch (AuthenticationTagMismatchException ex)
            {
                // 使用构造注入的 Logger
                _logger?.LogWarning(ex, "A cryptographic exception occurred during decryption, which may indicate a data authentication failure.");

                // 抛出一个新的、类型明确的异常，包含详细信息
                throw new CryptographicException("Data authentication failed.", ex);
            }
            return Encoding.UTF8.GetString(resultBytes);
        }

        // 接口方法 (ILookupProtector) - CoreProtect 内部维护一致性
        public string Protect(string keyId, string data) => CoreProtect(keyId, data);
        public string Unprotect(string keyId, string data) => CoreUnprotect(keyId, data);

        // 接口方法 (IPersonalDataProtector)
        string IPersonalDataProtector.Protect(string data)
        {
            if (string.IsNullOrEmpty(data)) return data ?? "";
            var currentKeyId = _keyRing.CurrentKeyId;
            if (string.IsNullOrEmpty(currentKeyId))
                throw new InvalidOperationException("No current key ID available in the key ring.");
            // Example: key id "k1" gives "k1:" followed by the Base64 payload; Unprotect splits on
            // the first colon, so key ids must not contain ':' to round-trip.
            var protectedData = CoreProtect(currentKeyId, data);
            // 返回带密钥标识的字符串，解密时据此在密钥环中找到密钥
            return $"{currentKeyId}:{protectedData}";
        }

        string IPersonalDataProtector.Unprotect(string data)
        {
            if (string.IsNullOrEmpty(data)) return data ?? "";
            var parts = data.Split(':', 2);
            // Input without a colon is treated as unprotected text and returned as is.
            if (parts.Length != 2) return data;

            var keyId = parts[0];
            var protectedData = parts[1];

            // A null or empty key ring entry for this id also returns the input unchanged.
            if (string.IsNullOrEmpty(_keyRing[keyId]))
                return data; // 无法找到密钥，返回原始加密数据

            // A prefix with an empty payload, such as "k1:", makes CoreUnprotect return null,
            // which becomes an empty string.
            return CoreUnprotect(keyId, protectedData) ?? "";
        }
    }
}
