/*
 * Annotation keys for view metadata, each formed by adding a suffix to Prefix; for example, IsView
 * is "Lib:Data:View:IsView".
 */
namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration
{
    /// <summary>
    /// 视图注解名，Key定义使用，SqlServer 和 MySql 不支持扩展属性，暂不使用
    /// </summary>
    public static class ViewAnnotationNames
    {
        public const string Prefix = "Lib:Data:View:";

        public const string IsView = Prefix + "IsView";

        public const string DefinitionSql = Prefix + "DefinitionSql";

        public const string BaseEntityType = Prefix + "BaseEntityType";

        public const string SourceDatabaseName = Prefix + "SourceDatabaseName";

        public const string SourceSchema = Prefix + "SourceSchema";


    }
}
