/*
 * Builds PostgreSQL SQL for creating a view, either from the operation's explicit query or as a
 * SELECT of the listed columns from the base entity's table, emitted as CREATE OR REPLACE VIEW.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;
public class NpgsqlViewMigrationsSqlGenerator : ViewMigrationsSqlGenerator
{
    public NpgsqlViewMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies)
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
            // Reached only without an explicit query; a null model or a base entity type missing
            // from the model throws.
            var baseEntityType = model?.FindEntityType(operation.BaseEntityType)
                              ?? throw new InvalidOperationException("无法在模型中找到基础实体。");

            var sourceTable = baseEntityType.GetTableName();
            // SourceDatabaseName is not used here; only the operation's schema, falling back to
            // the entity's, qualifies the table.
            var sourceSchema = operation.SourceSchema ?? baseEntityType.GetSchema();

            // With schema "sales" and table "Orders" this yields "sales"."Orders"; a null schema
            // gives just the delimited table name.
            var sourceTableFullName = Dependencies.SqlGenerationHelper.DelimitIdentifier(sourceTable, sourceSchema);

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

        EndStatement(builder, suppressTransaction: false);
    }
}
