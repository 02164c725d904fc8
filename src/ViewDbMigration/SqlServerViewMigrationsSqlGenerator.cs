/*
 * Builds SQL Server SQL for creating a view from an explicit query or a SELECT of the listed
 * columns on the base entity's table. Unlike the other generators it emits plain CREATE VIEW, so
 * the command fails if a view of that name already exists.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;
public class SqlServerViewMigrationsSqlGenerator : ViewMigrationsSqlGenerator
{
    public SqlServerViewMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies)
            : base(dependencies)
    {
    }

    protected override void Generate(CreateViewOperation operation, IModel model, MigrationCommandListBuilder builder)
    {
        string asSql;

        if (!string.IsNullOrEmpty(operation.ExplicitQuery))
        {
            asSql = operation.ExplicitQuery;
        }
        else
        {
            // Only reached without an explicit query; a null model or a base entity type missing
            // from the model throws.
            var baseEntityType = model?.FindEntityType(operation.BaseEntityType)
                                     ?? throw new InvalidOperationException("无法在模型中找到基础实体。");

            var sourceTable = baseEntityType.GetTableName();
            var sourceSchema = operation.SourceSchema ?? baseEntityType.GetSchema();

            // A database name adds a third part: database "Archive", schema "dbo", table "Orders"
            // give [Archive].[dbo].[Orders].
            var sourceTableFullName = string.IsNullOrEmpty(operation.SourceDatabaseName)
                ? Dependencies.SqlGenerationHelper.DelimitIdentifier(sourceTable, sourceSchema)
                : Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.SourceDatabaseName)
                  + "." + Dependencies.SqlGenerationHelper.DelimitIdentifier(sourceTable, sourceSchema);

            var columns = string.Join(", ", operation.ViewColumnNames.Select(c => Dependencies.SqlGenerationHelper.DelimitIdentifier(c)));
            asSql = @$"SELECT {columns} FROM {sourceTableFullName}";
        }

        builder
            .Append("CREATE VIEW ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .Append(" AS")
            .AppendLine()
            .Append(asSql);

        // No terminator is appended and the command runs outside a transaction, sent on its own so
        // CREATE VIEW opens its batch as SQL Server requires.
        EndStatement(builder, suppressTransaction: true);
    }
}
