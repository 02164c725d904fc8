/*
 * Turns the custom view create and drop operations into MySQL SQL and passes every other migration
 * operation to the Pomelo MySQL base generator. Generate sends each operation to the matching
 * branch by its runtime type. A create writes CREATE OR REPLACE VIEW using either an explicit
 * query or a SELECT of the columns the view shares with a base entity. A drop writes DROP VIEW IF
 * EXISTS. Each statement is then closed with EndStatement.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Generic;
using System.Linq;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure.Internal;
using Pomelo.EntityFrameworkCore.MySql.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Generators;

/// <summary>
///     MySql 迁移 SQL 生成器 (包含自定义视图生成逻辑)。
/// </summary>
public class MySqlViewMigrationsSqlGenerator(
    MigrationsSqlGeneratorDependencies dependencies,
    ICommandBatchPreparer commandBatchPreparer,
    IMySqlOptions options)
        : MySqlMigrationsSqlGenerator(dependencies, commandBatchPreparer, options)
{

    /// <summary>
    ///     重写核心生成方法，以处理自定义的迁移操作。
    /// </summary>
    /// <param name="operation">当前要处理的迁移操作。</param>
    /// <param name="model">EF Core 模型。</param>
    /// <param name="builder">SQL 命令构建器。</param>
    protected override void Generate(
        MigrationOperation operation,
        IModel? model,
        MigrationCommandListBuilder builder)
    {
        // The two custom operation types are matched first. Only the create branch needs the
        // model, to resolve entity metadata; the drop branch needs only the view name.
        switch (operation)
        {
            case CreateViewOperation createViewOperation:
                GenerateCreateView(createViewOperation, model, builder);
                break;
            case DropViewOperation dropViewOperation:
                GenerateDropView(dropViewOperation, builder);
                break;
            default:
                // 对于所有其他标准操作，调用基类的实现
                base.Generate(operation, model, builder);
                break;
        }
    }

    private void GenerateCreateView(
        CreateViewOperation operation,
        IModel? model,
        MigrationCommandListBuilder builder)
    {
        Console.WriteLine("<<<<< MySqlCustomMigrationsSqlGenerator is generating CREATE VIEW >>>>>");

        // A non-empty explicit query is used as is. Otherwise the query is built from the model,
        // and only then are the model and BaseEntityType required.
        string viewDefinition;

        // 根据操作中提供的信息生成视图的 SELECT 查询语句
        if (!string.IsNullOrEmpty(operation.ExplicitQuery))
        {
            viewDefinition = operation.ExplicitQuery;
        }
        else
        {
            if (model is null)
            {
                throw new InvalidOperationException("Cannot generate view SQL without a model.");
            }

            if (operation.BaseEntityType is null)
            {
                throw new InvalidOperationException($"CreateViewOperation for '{operation.Name}' is missing the BaseEntityType.");
            }

            var baseEntityType = model.FindEntityType(operation.BaseEntityType) ?? throw new InvalidOperationException($"Base entity type '{operation.BaseEntityType.Name}' not found in the model.");
            // The view entity is found by comparing each entity's view name with operation.Name;
            // the first match is used.
            var viewEntityType = model.GetEntityTypes().FirstOrDefault(e => e.GetViewName() == operation.Name) ?? throw new InvalidOperationException($"View entity for view '{operation.Name}' not found in the model.");
            var baseTableName = baseEntityType.GetTableName();
            // SourceSchema replaces the model schema, and SourceDatabaseName replaces both as the
            // qualifier.
            var baseSchema = operation.SourceSchema ?? baseEntityType.GetSchema();

            // 使用 ISqlGenerationHelper 来安全、统一地处理标识符
            var sqlHelper = Dependencies.SqlGenerationHelper;
            // 将数据库名转义
            var fromDbName = operation.SourceDatabaseName ?? baseSchema;
            // For example, SourceDatabaseName "archive" and table "Orders" give
            // `archive`.`Orders`. With no database, no schema and no model schema, only `Orders`
            // is used.
            var fullTableName = string.IsNullOrEmpty(fromDbName)
                            ? sqlHelper.DelimitIdentifier(baseTableName)
                            : $"{sqlHelper.DelimitIdentifier(fromDbName)}.{sqlHelper.DelimitIdentifier(baseTableName)}";

            var columnNames = new List<string>();
            // Columns follow the view entity's property order. A view property with no base
            // property of the same name, or with no column, is skipped without an error.
            foreach (var viewProperty in viewEntityType.GetProperties())
            {
                var baseProperty = baseEntityType.FindProperty(viewProperty.Name);
                if (baseProperty is not null)
                {
                    // The column is looked up in the base table as the model maps it, not under the source
                    // qualifier, which may name another database or schema.
                    var baseColumnName = baseProperty.GetColumnName(StoreObjectIdentifier.Table(baseTableName!, baseEntityType.GetSchema()));
                    if (baseColumnName is not null)
                    {
                        // 将源列名转义
                        var delimitedBaseColumn = sqlHelper.DelimitIdentifier(baseColumnName);
                        columnNames.Add(delimitedBaseColumn);
                    }
                }
            }

            // An empty list would yield a SELECT with no columns, so the view is rejected here
            // instead.
            if (!columnNames.Any())
            {
                throw new InvalidOperationException($"Could not determine any columns for view '{operation.Name}' based on entity '{viewEntityType.Name}'. Ensure properties are correctly mapped and named consistently with base entity '{baseEntityType.Name}'.");
            }

            var selectClause = string.Join(", ", columnNames);
            // For example, view properties Id and Name mapped to columns id and name give SELECT
            // `id`, `name` FROM `archive`.`Orders`.
            viewDefinition = $"SELECT {selectClause} FROM {fullTableName}";
        }

        // 生成最终的 SQL 语句
        builder
            .Append("CREATE OR REPLACE VIEW ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .Append(" AS")
            .AppendLine()
            .Append(viewDefinition)
            .Append(";")
            .AppendLine();

        // Closes the builder's current command so the view statement forms its own migration
        // command; false leaves it unmarked for running outside a transaction.
        EndStatement(builder, false);
    }

    private void GenerateDropView(
       DropViewOperation operation,
       MigrationCommandListBuilder builder)
    {
        Console.WriteLine("<<<<< MySqlCustomMigrationsSqlGenerator is generating DROP VIEW >>>>>");

        // IF EXISTS makes dropping a view that is already absent a no-op instead of an error.
        builder
            .Append("DROP VIEW IF EXISTS ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);

        EndStatement(builder, false);
    }
}
