/*
 * Turns a list of migration operations into SQL commands, handling view creation separately. Every
 * operation except `CreateViewOperation` is passed to the wrapped generator in one call. Each view
 * operation then becomes its own `CREATE OR REPLACE VIEW` statement, added after all the regular
 * commands. The view body is either the operation's explicit query or a generated `SELECT` of the
 * listed columns from the base entity's table, qualified differently for MySQL than for other
 * providers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

// 视图创建支持库
namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;

/// <summary>
/// 增强型迁移SQL生成器 - 支持高级视图特性
/// </summary>
public sealed class ViewAwareMigrationsSqlGenerator : MigrationsSqlGenerator
{
    // 原始（内置）SQL生成器
    private readonly MigrationsSqlGenerator _originalGenerator;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dependencies">SQL生成器依赖项</param>
    /// <param name="originalGenerator">原始SQL生成器</param>
    public ViewAwareMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        MigrationsSqlGenerator originalGenerator)
        : base(dependencies)
    {
        _originalGenerator = originalGenerator;
    }

    /// <summary>
    /// 生成SQL命令实现
    /// </summary>
    /// <param name="operations">要转换的迁移操作集合</param>
    /// <param name="model">当前数据模型</param>
    /// <param name="options">生成选项</param>
    /// <returns>数据库命令集合</returns>
    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        // 分离视图创建操作
        var viewCreateOperations = operations.OfType<CreateViewOperation>().ToList();
        // `Except` keeps the non-view operations in their original relative order for the wrapped
        // generator.
        var standardOperations = operations.Except(viewCreateOperations).ToList();

        // 生成常规数据库命令
        var commands = _originalGenerator
            .Generate(standardOperations, model, options)
            .ToList();

        // 生成视图创建命令
        foreach (var operation in viewCreateOperations)
        {
            // Each view gets a fresh builder, so its commands are collected apart from the other
            // views' commands.
            var builder = new MigrationCommandListBuilder(Dependencies);
            // The argument's static type is `CreateViewOperation`, so this call binds to the
            // private overload below rather than back to the public list overload.
            Generate(operation, model, builder);
            commands.AddRange(builder.GetCommandList());
        }

        // View commands always follow the regular ones; for example, `[CreateTable A, CreateView
        // V, AddColumn B]` yields the commands for A, then B, then V.
        return commands;
    }

    /// <summary>
    /// 生成视图创建SQL语句
    /// </summary>
    /// <param name="operation">视图创建操作</param>
    /// <param name="model">当前数据模型</param>
    /// <param name="builder">命令构建器</param>
    private void Generate(
        CreateViewOperation operation,
        IModel? model,
        MigrationCommandListBuilder builder)
    {
        string selectQuery;

        // 优先使用显式查询
        if (!string.IsNullOrEmpty(operation.ExplicitQuery))
        {
            // The explicit query is used word for word; the base entity, source names and columns
            // are then ignored.
            selectQuery = operation.ExplicitQuery;
        }
        else
        {
            // 获取基转换模型中的实体类型
            var entityType = model?.FindEntityType(operation.BaseEntityType);
            // Without an explicit query a model is required, so a null model or an unknown entity
            // type throws here.
            if (entityType == null)
                throw new InvalidOperationException("无法在模型中找到基础实体。");

            var baseTable = entityType.GetTableName();

            // 获取SQL帮助器
            var helper = Dependencies.SqlGenerationHelper;
            string baseIdentifier;

            // 构建基础对象标识符

            // MySQL特殊处理
            if (helper.GetType().Name.Contains("MySql"))
            {
                // For MySQL a single qualifier is chosen in this order: database name, then source
                // schema, then the entity's own schema.
                var baseSchema = operation.SourceDatabaseName
                    ?? operation.SourceSchema
                    ?? entityType.GetSchema();

                baseIdentifier = string.IsNullOrEmpty(baseSchema)
                    ? helper.DelimitIdentifier(baseTable!)
                    : $"{helper.DelimitIdentifier(baseSchema)}" +
                      $".{helper.DelimitIdentifier(baseTable!)}";
            }
            else
            {
                // For other providers, a database name is put in front of the schema-qualified
                // table, giving a three-part name such as `db.schema.table`.
                var schema = operation.SourceSchema ?? entityType.GetSchema();

                baseIdentifier = string.IsNullOrEmpty(operation.SourceDatabaseName)
                    ? helper.DelimitIdentifier(baseTable!, schema)  // 不需要交叉数据库查询
                    : $"{helper.DelimitIdentifier(operation.SourceDatabaseName)}" +
                          $".{helper.DelimitIdentifier(baseTable!, schema)}";  // 交叉数据库
            }

            // 构建投影查询
            var columnsSql = string.Join(", ",
                operation.ViewColumnNames.Select(c => helper.DelimitIdentifier(c)));

            // 基础查询
            selectQuery = $"SELECT {columnsSql} FROM {baseIdentifier}";
        }

        // 创建视图
        builder
            .Append("CREATE OR REPLACE VIEW ")
            .Append(Dependencies.SqlGenerationHelper.DelimitIdentifier(operation.Name))
            .Append(" AS")
            .AppendLine()
            .Append(selectQuery)
            .AppendLine(Dependencies.SqlGenerationHelper.StatementTerminator);

        // This closes the statement so that `GetCommandList` returns it as a finished command.
        EndStatement(builder);
    }
}
