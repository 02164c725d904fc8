/*
 * Turns CreateViewOperation and DropViewOperation into C# statements inside a scaffolded migration
 * and leaves every other operation to EF Core's own generator. A create becomes an object
 * initializer that always sets Name. It adds ExplicitQuery, BaseEntityType, ViewColumnNames,
 * SourceDatabaseName and SourceSchema only when they are not null, so an entity-based view
 * scaffolds without a query and a SQL view without a base type.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;

/// <summary>
/// 把视图迁移操作写入脚手架生成的迁移代码：生成的文件没有这些类型的 using，所以一律使用完整类型名。
/// </summary>
public class CreateViewCSharpMigrationOperationGenerator(CSharpMigrationOperationGeneratorDependencies dependencies)
    : CSharpMigrationOperationGenerator(dependencies)
{
    /// <summary>
    /// This shortcut is the helper that turns types and values into C# source text.
    /// </summary>
    private ICSharpHelper Code => Dependencies.CSharpHelper;

    /// <summary>
    /// 基类在前面写入 builder 名、在后面写入 ";"，其余操作交给基类处理。
    /// </summary>
    protected override void Generate(MigrationOperation operation, IndentedStringBuilder builder)
    {
        switch (operation)
        {
            case CreateViewOperation createView:
                // Passing true to Reference asks for the namespace-qualified name, so the output
                // reads
                // DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations.CreateViewOperation.
                builder.Append(".Operations.Add(new ").Append(Code.Reference(typeof(CreateViewOperation), true)).AppendLine();
                builder.AppendLine("{");
                using (builder.Indent())
                {
                    // Name is written first with no separator. Each optional property starts with
                    // "," and a line break, so the last one written ends without a trailing comma.
                    builder.Append("Name = ").Append(Code.Literal(createView.Name));
                    if (createView.ExplicitQuery != null)
                    {
                        builder.AppendLine(",").Append("ExplicitQuery = ").Append(Code.Literal(createView.ExplicitQuery));
                    }
                    if (createView.BaseEntityType != null)
                    {
                        // The base type is written as typeof(...) with its full name; a nested
                        // type comes out with dots, for example ...ViewMigrationTests.Customer.
                        builder.AppendLine(",").Append("BaseEntityType = typeof(").Append(Code.Reference(createView.BaseEntityType, true)).Append(")");
                    }
                    if (createView.ViewColumnNames != null)
                    {
                        // ToArray makes Literal emit an array expression, for example new[] {
                        // "Id", "Name" }.
                        builder.AppendLine(",").Append("ViewColumnNames = ").Append(Code.Literal(createView.ViewColumnNames.ToArray()));
                    }
                    if (createView.SourceDatabaseName != null)
                    {
                        builder.AppendLine(",").Append("SourceDatabaseName = ").Append(Code.Literal(createView.SourceDatabaseName));
                    }
                    if (createView.SourceSchema != null)
                    {
                        builder.AppendLine(",").Append("SourceSchema = ").Append(Code.Literal(createView.SourceSchema));
                    }
                    // Ends the last property's line so the closing brace starts on a line of its
                    // own.
                    builder.AppendLine();
                }
                // Closes both the initializer and the parenthesis of the Add call.
                builder.Append("})");
                break;
            case DropViewOperation dropView:
                builder.Append(".Operations.Add(new ").Append(Code.Reference(typeof(DropViewOperation), true))
                    .Append(" { Name = ").Append(Code.Literal(dropView.Name)).Append(" })");
                break;
            default:
                // Tables, columns, keys and every other standard operation keep EF Core's own
                // output.
                base.Generate(operation, builder);
                break;
        }
    }
}
