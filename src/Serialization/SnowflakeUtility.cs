/*
 * Builds System.Text.Json options that route snowflake ids through the Base62 modifier and ignore
 * reference cycles.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Encodings.Web;

namespace DRALAVAN.Lib.Data.DbUtility.Serialization;

public static class SnowflakeUtility
{
    /// <summary>
    /// 【内部】禁止外部调用的通用共享配置项
    /// </summary>
    internal static void ConfigureSharedOptions(JsonSerializerOptions options)
    {
        // 1. 注入动态 ID 转换修改器
        options.TypeInfoResolver = (options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
            .WithAddedModifier(SnowflakeJsonModifierExtensions.ConfigureSnowflakeIdModifier);

        // 2. 解决对象循环引用
        options.ReferenceHandler = ReferenceHandler.IgnoreCycles;
    }

    /// <summary>
    /// 对外释出：客户端序列化选项（解除拉丁字符限制 + 大小写无关 + 驼峰命名）
    /// </summary>
    public static JsonSerializerOptions GetSnowflakeClientDJsonOptions()
    {
        // Relaxed escaping writes non-ASCII text, such as Chinese, without escaping it.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // Options become read-only after their first use, so the shared settings must be applied
        // before returning; each call yields a fresh instance.
        ConfigureSharedOptions(options);

        return options;
    }
}
