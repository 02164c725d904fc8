/*
 * Builds MySQL SQL for creating a view: the body is the operation's explicit query, or else a
 * SELECT of the listed columns from the base entity's table, wrapped in CREATE OR REPLACE VIEW.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;
public class MySqlViewMigrationsSqlGenerator : ViewMigrationsSqlGenerator
{
    public MySqlViewMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies)
            : base(dependencies)
    {
    }
    protected override void Generate(CreateViewOperation operation, IModel model, MigrationCommandListBuilder builder)
    {
        string asSql;

        // An explicit query wins and is emitted verbatim, so the model is not consulted.
        if (!string.IsNullOrEmpty(operation.ExplicitQuery))
        {
            asSql = operation.ExplicitQuery;
        }
        else
        {
            // A null model or a base entity type missing from the model throws.
            var baseEntityType = model?.FindEntityType(operation.BaseEntityType)
                              ?? throw new InvalidOperationException("无法在模型中找到基础实体。");

            var sourceTable = baseEntityType.GetTableName();
            // Database name, then operation schema, then entity schema qualifies the table; source
            // "sales" and table "Orders" give sales.Orders, each part delimited.
            var source = operation.SourceDatabaseName ?? operation.SourceSchema ?? baseEntityType.GetSchema();

            var sourceTableFullName = string.IsNullOrEmpty(source)
                ? Dependencies.SqlGenerationHelper.DelimitIdentifier(sourceTable)
                : Dependencies.SqlGenerationHelper.DelimitIdentifier(source)
                  + "." + Dependencies.SqlGenerationHelper.DelimitIdentifier(sourceTable);

            var columns = string.Join(", ", operation.ViewColumnNames.Select(c => Dependencies.SqlGenerationHelper.DelimitIdentifier(c)));
            asSql = @$"SELECT {columns} FROM {sourceTableFullName}";
        }

        builder
            .Append("CREATE OR REPLACE VIEW ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .Append(" AS")
            .AppendLine()
            .Append(asSql)
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);

        // Runs inside the migration transaction; OR REPLACE lets a rerun overwrite an existing
        // view of the same name.
        EndStatement(builder, suppressTransaction: false);
    }

}
