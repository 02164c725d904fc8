/*
 * Decides which properties are snowflake IDs for API documentation and supplies a string schema
 * with an example taken from XML documentation files. The constructor loads each existing XML file
 * once into a navigator. Evaluate checks the property and then calls GetRawXmlExample, which
 * searches those navigators in the order given and returns the first match.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.XPath;
using DRALAVAN.Lib.ApiDocs.Core;
using DRALAVAN.Lib.Data.DbUtility.DataFeature;

namespace DRALAVAN.Lib.Data.DbUtility.Serialization
{
    /// <summary>
    /// 雪花 ID API 文档策略引擎：作为系统内唯一的雪花 ID Swagger 规范定义与 XML 读取源
    /// </summary>
    public class SnowflakeDocStrategy : ISnowflakeSchemaDescriptor
    {
        private readonly List<XPathNavigator> _xmlNavigators = new();

        public SnowflakeDocStrategy(IEnumerable<string> xmlPaths)
        {
            foreach (var path in xmlPaths)
            {
                // Missing paths and files that fail to parse are skipped, so a bad file only loses
                // its own examples.
                if (File.Exists(path))
                {
                    try
                    {
                        _xmlNavigators.Add(new XPathDocument(path).CreateNavigator());
                    }
                    catch { /* 静默容错：某个 XML 读取失败不应阻断整个文档生成流程 */ }
                }
            }
        }

        /// <summary>
        /// 实现 ISnowflakeSchemaDescriptor 接口方法
        /// </summary>
        public SnowflakeDocMetadata? Evaluate(Type declaringType, PropertyInfo propInfo)
        {
            // 核心特征校验：属性标注了自定义属性，或者继承了标记接口且名为 Id
            bool isSnowflakeEntity = typeof(ISnowflakeEntity).IsAssignableFrom(declaringType);
            bool hasAttribute = propInfo.GetCustomAttribute<SnowflakeAttribute>() != null;
            bool isImplicitIdProperty = isSnowflakeEntity && propInfo.Name == "Id";

            // A property qualifies through SnowflakeAttribute, or by being named exactly "Id" on a
            // type assignable to ISnowflakeEntity; anything else returns null.
            if (!hasAttribute && !isImplicitIdProperty)
            {
                return null;
            }

            // 从 XML 注释获取示例值，如果获取不到则使用默认兜底值
            var dynamicExample = GetRawXmlExample(declaringType, propInfo) ?? "8M0kX";

            return new SnowflakeDocMetadata("string", dynamicExample);
        }

        /// <summary>
        /// XPath 搜索工具：搜索目标属性或构造函数内的注释标签
        /// </summary>
        public string? GetRawXmlExample(Type declaringType, PropertyInfo propInfo)
        {
            // Nested types use '+' in FullName but '.' in XML documentation ids, so Outer+Inner
            // becomes Outer.Inner and matches member names such as P:Ns.Outer.Inner.Id.
            var typeName = declaringType.FullName?.Replace('+', '.') ?? "";
            var propXPath = $"P:{typeName}.{propInfo.Name}";
            var ctorXPath = $"M:{typeName}.#ctor";

            foreach (var nav in _xmlNavigators)
            {
                // 1. 检索关联属性的 example 标签
                var node = nav.SelectSingleNode($"/doc/members/member[@name='{propXPath}']/example");

                // 2. 容错查询所属类型构造函数参数中的 example 说明标签
                if (node == null)
                {
                    // The starts-with match covers every constructor overload, because
                    // documentation ids append the parameter list after #ctor.
                    node = nav.SelectSingleNode($"/doc/members/member[starts-with(@name, '{ctorXPath}')]/param[@name='{propInfo.Name}']/example");
                }

                if (node != null)
                {
                    return node.Value.Trim();
                }
            }
            return null;
        }
    }
}
