/*
 * Adds a fluent IsDatabaseView entry point on entity builders that records view settings as model
 * annotations. Creating the builder sets the view flag. Later calls add the base entity type, an
 * optional source database and schema, and an explicit SQL definition.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.FluentAPI
{
    public class DatabaseViewBuilder
    {
        private readonly EntityTypeBuilder _builder;
        public DatabaseViewBuilder(EntityTypeBuilder builder)
        {
            _builder = builder;
            _builder.HasAnnotation("Lib:Data:View:IsView", true);
        }

        public DatabaseViewBuilder BasedOn(Type baseEntityType, string? sourceDatabaseName = null, string? sourceSchema = null)
        {
            // A type for which the runtime gives no assembly-qualified name is rejected before any
            // annotation is written.
            if (baseEntityType.AssemblyQualifiedName == null)
            {
                throw new ArgumentException("无法获取基础实体类型的程序集限定名。", nameof(baseEntityType));
            }

            _builder.HasAnnotation("Lib:Data:View:BaseEntityType", baseEntityType.AssemblyQualifiedName);

            // A null argument adds no annotation, so on repeated calls an earlier value stays in
            // place.
            if (sourceDatabaseName is not null)
            {
                _builder.HasAnnotation("Lib:Data:View:SourceDatabaseName", sourceDatabaseName);
            }
            if (sourceSchema is not null)
            {
                _builder.HasAnnotation("Lib:Data:View:SourceSchema", sourceSchema);
            }

            return this;
        }

        public DatabaseViewBuilder HasDefinition(string sql)
        {
            _builder.HasAnnotation("Lib:Data:View:DefinitionSql", sql);
            return this;
        }
       
    }

    public static class EntityTypeBuilderExtensions
    {
        // 匹配调用 .IsDatabaseView()
        public static DatabaseViewBuilder IsDatabaseView(this EntityTypeBuilder builder)
        {
            return new DatabaseViewBuilder(builder);
        }
    }
}
