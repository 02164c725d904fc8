/*
 * Connects snowflake ids to JSON and to the API docs. A type-info modifier swaps in the shared
 * Base62 converter for long Id properties. A registration helper puts one SnowflakeDocStrategy
 * into the service container, resolvable both as itself and as ISnowflakeSchemaDescriptor.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json.Serialization.Metadata;
using DRALAVAN.Lib.ApiDocs.Core;
using DRALAVAN.Lib.Data.DbUtility.DataFeature;

namespace DRALAVAN.Lib.Data.DbUtility.Serialization
{
    /// <summary>
    /// JsonTypeInfo 雪花 ID 序列化修改器扩展（智能属性命中 + 自动依赖注入绑定）
    /// </summary>
    public static class SnowflakeJsonModifierExtensions
    {
        // 独立的 Base62 转换器实例，生命周期长，随时可被多线程高并发共享
        private static readonly Base62JsonConverter _base62Converter = new();
    
        /// <summary>
        /// 工业级序列化修改器注册点
        /// </summary>
        /// <param name="typeInfo">当前正在解析的类型元数据</param>
        public static void ConfigureSnowflakeIdModifier(JsonTypeInfo typeInfo)
        {
            // 1. 鉴权拦截：如果当前类型没实现 ISnowflakeEntity 接口，直接略过，不增加任何反射开销
            if (!typeof(ISnowflakeEntity).IsAssignableFrom(typeInfo.Type))
            {
                return;
            }

            // 2. 智能查找：定位合约层中名叫 "Id" 的属性
            var idProperty = typeInfo.Properties.FirstOrDefault(p =>
                p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));

            // The match is against the JSON property name and ignores case, so a camelCase "id"
            // still matches.
            if (idProperty != null)
            {
                // 3. 类型防御：确保我们确实命中了 long 类型的雪花 ID
                if (idProperty.PropertyType == typeof(long))
                {
                    // Only exactly long is converted; a long? Id keeps the default number
                    // serialization.
                    idProperty.CustomConverter = _base62Converter;
                }
            }
        }

        /// <summary>
        /// 简便地自动完成：文档增强注册 + IoC 内存单例注册
        /// </summary>
        public static IServiceCollection AddSnowflakeApiDocPolicy(
            this IServiceCollection services,
            string[]? xmls = null)
        {
            // Without explicit paths, every .xml file in the application base directory is passed
            // on, and SnowflakeDocStrategy skips the ones it cannot parse.
            xmls ??= Directory.GetFiles(AppContext.BaseDirectory, "*.xml");

            // 1. 注册我们的文档埋点引擎单例
            services.AddSingleton(new SnowflakeDocStrategy(xmls.ToList()));

            // 2. 将此实例作为 ISnowflakeSchemaDescriptor 接口释出，讓 DRALAVAN.Lib.ApiDocs 模块可以自动发现并加载！
            services.AddSingleton<ISnowflakeSchemaDescriptor>(sp => sp.GetRequiredService<SnowflakeDocStrategy>());

            return services;
        }
    }
}
