/*
 * Routes migration operations for SQL generation: view creation goes to each provider's override,
 * view dropping to a shared DROP VIEW builder, and every other operation to Entity Framework's
 * standard generator.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;
public abstract class ViewMigrationsSqlGenerator : MigrationsSqlGenerator
{
    protected abstract void Generate(
            CreateViewOperation operation, IModel model, MigrationCommandListBuilder builder);

    protected override void Generate(
            MigrationOperation operation, IModel model, MigrationCommandListBuilder builder)
    {
        if (operation is CreateViewOperation createViewOperation)
        {
            Generate(createViewOperation, model, builder);
        }
        else if (operation is DropViewOperation dropViewOperation)
        {
            Generate(dropViewOperation, builder);
        }
        else
        {
            // Falling through keeps ordinary table and column operations working in migrations
            // that also contain views.
            base.Generate(operation, model, builder);
        }
    }
    protected ViewMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies)
       : base(dependencies)
    {
    }
    /// <summary>
    /// Virtual so a provider can change the drop syntax; the view is dropped by its bare delimited
    /// name, with no schema and no existence check.
    /// </summary>
    protected virtual void Generate(DropViewOperation operation, MigrationCommandListBuilder builder)
    {
        builder
            .Append("DROP VIEW ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);

        EndStatement(builder, suppressTransaction: false);
    }

}
