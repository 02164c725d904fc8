/*
 * Holds the options that UserDataDeterministicProtector checks: the tag size must stay 16 and the
 * nonce salt must be non-empty, or construction fails.
 */
using System.Collections.Generic;

namespace DRALAVAN.Lib.Data.DbUtility.Security
{
    /// <summary>
    /// PII 配置参数
    /// </summary>
    public class ProtectedUserDataSettings
    {
        public bool Enabled { get; set; }

        public List<string> Keys { get; set; } = [];
        public string DeterministicNonceSalt { get; set; } = "";
        public int GcmNonceSizeInBytes { get; set; } = 12;
        public int GcmTagSizeInBytes { get; set; } = 16;
    }
}
