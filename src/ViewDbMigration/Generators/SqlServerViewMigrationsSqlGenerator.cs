/*
 * Extends SQL Server migration SQL generation with view operations: CreateViewOperation becomes
 * CREATE OR ALTER VIEW and DropViewOperation becomes DROP VIEW IF EXISTS. Every other operation
 * goes to the base generator. A view's body is either the operation's explicit query or a SELECT
 * built from the model. That SELECT lists the base entity's column for each view property that has
 * a same-named base property. Progress of this mapping is written to the console.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Generators
{
    public class SqlServerViewMigrationsSqlGenerator : SqlServerMigrationsSqlGenerator
    {
        public SqlServerViewMigrationsSqlGenerator(
            MigrationsSqlGeneratorDependencies dependencies,
            ICommandBatchPreparer commandBatchPreparer)
            : base(dependencies, commandBatchPreparer)
        {
        }

        protected override void Generate(MigrationOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            if (operation is CreateViewOperation createViewOperation)
            {
                GenerateCreateView(createViewOperation, model, builder);
                return;
            }

            if (operation is DropViewOperation dropViewOperation)
            {
                GenerateDropView(dropViewOperation, builder);
                return;
            }

            base.Generate(operation, model, builder);
        }

        private void GenerateCreateView(CreateViewOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            string viewDefinition;
            // When an explicit query is given, the model, base entity type and view entity are not
            // needed at all.
            if (!string.IsNullOrEmpty(operation.ExplicitQuery))
            {
                viewDefinition = operation.ExplicitQuery;
            }
            else
            {
                if (model == null) throw new InvalidOperationException("Cannot generate view SQL without a model.");
                if (operation.BaseEntityType == null) throw new InvalidOperationException($"CreateViewOperation for '{operation.Name}' is missing BaseEntityType.");

                var baseEntityType = model.FindEntityType(operation.BaseEntityType) ?? throw new InvalidOperationException($"Base entity type '{operation.BaseEntityType.Name}' not found.");
                // The view entity is found by matching its view name to the operation name; the
                // first match is used.
                var viewType = model.GetEntityTypes().FirstOrDefault(e => e.GetViewName() == operation.Name) ?? throw new InvalidOperationException($"View entity for '{operation.Name}' not found.");
                var tableName = baseEntityType.GetTableName();
                var helper = this.Dependencies.SqlGenerationHelper;

                Console.WriteLine($"--- Debugging View: {operation.Name} ---");
                Console.WriteLine($"View Entity: {viewType.Name}");
                Console.WriteLine($"Base Entity: {baseEntityType.Name}");

                var sourceDbName = operation.SourceDatabaseName;
                // The schema falls back to the base entity's own schema; for a cross-database
                // source with no schema, dbo is used so the name keeps its three-part form.
                var sourceSchema = operation.SourceSchema ?? baseEntityType.GetSchema();
                if (!string.IsNullOrEmpty(sourceDbName) && string.IsNullOrEmpty(sourceSchema))
                {
                    sourceSchema = "dbo";
                }
                var qualifiedTableName = helper.DelimitIdentifier(tableName, sourceSchema);
                // Example: table Orders, no schema and source database Archive give
                // [Archive].[dbo].[Orders]; with no database and no schema it is just [Orders].
                if (!string.IsNullOrEmpty(sourceDbName))
                {
                    qualifiedTableName = $"{helper.DelimitIdentifier(sourceDbName)}.{qualifiedTableName}";
                }
                Console.WriteLine($"Qualified Source Table: {qualifiedTableName}");
                Console.WriteLine("--- Analyzing Property Mappings ---");

                // Columns are read from the base table as the model maps it, so explicitly configured
                // column names are kept.
                var storeIdentifier = StoreObjectIdentifier.Table(tableName, baseEntityType.GetSchema());
                // A view property without a same-named base property, or a base property not
                // mapped to that table, is dropped; the console trace is the only sign of it.
                var columnNames = viewType.GetProperties()
                    .Select(vp => {
                        Console.WriteLine($"  - Processing View Property: '{vp.Name}'");
                        var bp = baseEntityType.FindProperty(vp.Name);
                        if (bp == null)
                        {
                            Console.WriteLine($"    -> FAILED: No property named '{vp.Name}' found on base entity '{baseEntityType.Name}'.");
                        }
                        else
                        {
                            Console.WriteLine($"    -> OK: Found corresponding base property '{bp.Name}'.");
                        }
                        return bp;
                    })
                    .Where(bp => bp != null)
                    .Select(bp => {
                        var columnName = bp.GetColumnName(storeIdentifier);
                        if (columnName == null)
                        {
                            Console.WriteLine($"    -> FAILED: Property '{bp.Name}' does not have a mapped column name for table '{tableName}'.");
                        }
                        else
                        {
                            Console.WriteLine($"    -> OK: Mapped column name is '{columnName}'.");
                        }
                        return columnName;
                    })
                    .Where(cn => cn != null)
                    .Select(cn => helper.DelimitIdentifier(cn))
                    .ToList();

                Console.WriteLine($"--- Analysis Complete. Found {columnNames.Count} columns. ---");

                // An empty column list would give invalid SQL, so generation stops here instead.
                if (!columnNames.Any()) throw new InvalidOperationException($"Could not determine columns for view '{operation.Name}'.");

                // Example: view properties Id and Name mapped to columns Id and CustomerName give
                // SELECT [Id], [CustomerName] FROM [Orders].
                viewDefinition = $"SELECT {string.Join(", ", columnNames)} FROM {qualifiedTableName}";
            }

            // CREATE OR ALTER replaces an existing view in place, so running a create again does
            // not fail when the view already exists.
            builder
                .Append("CREATE OR ALTER VIEW ")
                .Append(this.Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
                .Append(" AS")
                .AppendLine()
                .Append(viewDefinition)
                .Append(";")
                .AppendLine()
                .AppendLine();

            // EndStatement closes the command so the view statement runs in its own batch, as SQL
            // Server requires CREATE VIEW to come first in a batch.
            EndStatement(builder);
        }

        private void GenerateDropView(DropViewOperation operation, MigrationCommandListBuilder builder)
        {
            builder
                .Append("DROP VIEW IF EXISTS ")
                .Append(this.Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name));
            // Because of IF EXISTS, dropping a view that is not there does nothing.
            EndStatement(builder);
        }
    }
}
