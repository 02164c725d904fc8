using System;
using System.Reflection;
using DRALAVAN.Lib.Data.DbUtility.DataFeature;

namespace DRALAVAN.Lib.ApiDocs.Core
{
    /// <summary>
    /// 雪花 ID 文档描述器：API 文档模块通过依赖注入发现它，为属性取得雪花 ID 的文档类型与示例
    /// </summary>
    public interface ISnowflakeSchemaDescriptor
    {
        /// <summary>
        /// 属性是雪花 ID 时返回其文档元数据，否则返回 null
        /// </summary>
        SnowflakeDocMetadata? Evaluate(Type declaringType, PropertyInfo propInfo);
    }
}
