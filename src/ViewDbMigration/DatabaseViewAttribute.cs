namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;

/// <summary>
/// 将实体类标记为数据库视图（与 ToView 一起使用）；Fluent API 的 IsDatabaseView() 配置优先于此特性。
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DatabaseViewAttribute : Attribute
{
    /// <summary>
    /// 视图的显式 SQL 定义，设置后优先于 BaseEntity
    /// </summary>
    public string? DefinitionSql { get; set; }

    /// <summary>
    /// 视图所基于的实体类型，视图列取自其表中同名属性的列
    /// </summary>
    public Type? BaseEntity { get; set; }

    /// <summary>
    /// 源数据库名 (用于视图创建)
    /// </summary>
    public string? SourceDatabaseName { get; set; }

    /// <summary>
    /// 源架构名 (用于视图创建)
    /// </summary>
    public string? SourceSchema { get; set; }
}
