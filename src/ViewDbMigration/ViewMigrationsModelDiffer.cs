#pragma warning disable EF1001
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using System.Reflection;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;


/// <summary>
/// Migrations model differ that appends view create and drop operations to the table differences
/// produced by the base differ.
/// </summary>
public class ViewMigrationsModelDiffer(IRelationalTypeMappingSource typeMappingSource,
IMigrationsAnnotationProvider migrationsAnnotations,
IRelationalAnnotationProvider relationalAnnotationProvider,
IRowIdentityMapFactory rowIdentityMapFactory,
CommandBatchPreparerDependencies commandBatchPreparerDependencies) : MigrationsModelDiffer(
        typeMappingSource,
        migrationsAnnotations,
        relationalAnnotationProvider,
        rowIdentityMapFactory,
        commandBatchPreparerDependencies)
{
    /// <summary>
    ///     Returns the database operations that need to be performed to ensure the database schema is compatible with the target model.
    /// </summary>
    /// <param name="source">The source relational model.</param>
    /// <param name="target">The target relational model.</param>
    /// <returns>A list of database operations to perform.</returns>
    public override IReadOnlyList<MigrationOperation> GetDifferences(
        IRelationalModel? source,
        IRelationalModel? target)
    {
        // 1. 调用基类方法获取所有关于表的常规差异
        var operations = base.GetDifferences(source, target).ToList();

        // 2. 调用自定义方法处理视图并将其添加到同一个列表中
        ProcessAndAddViewOperations(source?.Model, target?.Model, operations);

        // 3. 返回的列表现在包含了所有表和视图的修改指令
        return operations;
    }


    /// <summary>
    ///     Shared logic to compare view entities and add the appropriate operations.
    ///     This method can be called by multiple overrides of the GetDifferences method.
    /// </summary>
    /// <param name="source">The source relational model.</param>
    /// <param name="target">The target relational model.</param>
    /// <param name="operations">The list of migration operations to append to.</param>
    private void ProcessAndAddViewOperations(IModel? source, IModel? target, List<MigrationOperation> operations)
    {
        Console.WriteLine("<<<<< CustomMigrationsModelDiffer (shared logic) is running! >>>>>");

        // ToList forces the lazy ProcessViews iterator once, so the count that is logged and the
        // operations that are added come from the same run.
        var viewOperations = ProcessViews(source, target).ToList();
        if (viewOperations.Any())
        {
            Console.WriteLine($"<<<<< Found {viewOperations.Count} view operations. >>>>>");
        }

        // View drops go before every table operation and view creates after them, so a view is gone
        // before its base table is dropped, and a view over a newly created table is only created
        // once that table exists.
        operations.InsertRange(0, viewOperations.OfType<DropViewOperation>());
        operations.AddRange(viewOperations.OfType<CreateViewOperation>());

        // 后处理: 确保由于动态生成视图列而错误生成的 CreateTable/DropTable 操作
        // 不会被添加到最终的迁移指令中。
        RemoveErroneousViewTableOperations(operations);
    }

    /// <summary>
    ///     确定视图是否需要被创建或删除。
    /// </summary>
    private IEnumerable<MigrationOperation> ProcessViews(IModel? source, IModel? target)
    {
        // A null model, such as the source of the first migration, counts as having no views, so
        // every view in the target is created.
        var oldViews = source?.GetEntityTypes().Where(IsView) ?? [];
        var newViews = target?.GetEntityTypes().Where(IsView) ?? [];

        // Views are matched by view name alone, so a view whose name stays the same but whose
        // definition or columns change produces no operation at all.
        var oldViewNames = oldViews.Select(v => v.GetViewName()).ToHashSet();
        var newViewNames = newViews.Select(v => v.GetViewName()).ToHashSet();

        // 查找新增的视图 (创建)
        var addedViews = newViews.Where(v => !oldViewNames.Contains(v.GetViewName()));
        foreach (var view in addedViews)
        {
            Console.WriteLine("Detected new view: " + view.GetViewName());
            yield return CreateCreateViewOperation(view);
        }

        // 查找移除的视图 (删除)
        var removedViews = oldViews.Where(v => !newViewNames.Contains(v.GetViewName()));
        foreach (var view in removedViews)
        {
            Console.WriteLine("Detected removed view: " + view.GetViewName());
            // Only the name is needed to drop a view, so no definition is read from the old model.
            yield return new DropViewOperation { Name = view.GetViewName()! };
        }
    }

    /// <summary>
    ///     判断一个实体类型是否为视图。
    /// </summary>
    private static bool IsView(IEntityType entityType)
    {
        // 实体类型被视为视图，如果它:
        // 1. 被映射到了一个视图名 (通过 ToView())
        // 2. 被显式标记为视图 (通过注解或 [DatabaseView] 特性)
        var isView = entityType.GetViewName() != null &&
               (entityType.FindAnnotation("Lib:Data:View:IsView")?.Value as bool? == true ||
                entityType.ClrType.GetCustomAttribute<DatabaseViewAttribute>() != null);

        // The check is still computed for every entity type; only the console trace is limited to
        // names containing "Class".
        if (entityType.Name.Contains("Class"))
            Console.WriteLine($"IsView check for {entityType.Name}: {isView}");
        return isView;
    }

    /// <summary>
    ///     使用模型中的元数据创建一个新的 CreateViewOperation。
    /// </summary>
    private CreateViewOperation CreateCreateViewOperation(IEntityType viewEntityType)
    {
        // Annotations set through the fluent API win over the [DatabaseView] attribute, which is
        // read only when neither annotation gives a definition or a base type.
        var operation = new CreateViewOperation { Name = viewEntityType.GetViewName()! };

        // 从元数据或特性中获取定义
        var definitionSql = viewEntityType.FindAnnotation("Lib:Data:View:DefinitionSql")?.Value as string;
        var baseEntityTypeName = viewEntityType.FindAnnotation("Lib:Data:View:BaseEntityType")?.Value as string;
        Type? baseEntityType = null;
        if (!string.IsNullOrEmpty(baseEntityTypeName))
        {
            // The throwOnError argument is true, so a stored type name that cannot be resolved
            // stops the diff instead of silently falling back to the attribute.
            baseEntityType = Type.GetType(baseEntityTypeName, true);
        }

        if (string.IsNullOrEmpty(definitionSql) && baseEntityType == null)
        {
            var attribute = viewEntityType.ClrType.GetCustomAttribute<DatabaseViewAttribute>();
            if (attribute != null)
            {
                if (!string.IsNullOrWhiteSpace(attribute.DefinitionSql))
                {
                    operation.ExplicitQuery = attribute.DefinitionSql;
                }
                else if (attribute.BaseEntity is not null)
                {
                    PopulateOperationFromBaseEntity(operation, viewEntityType, attribute.BaseEntity, attribute.SourceDatabaseName, attribute.SourceSchema);
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(definitionSql))
        {
            operation.ExplicitQuery = definitionSql;
        }
        else if (baseEntityType is not null)
        {
            var sourceDatabaseName = viewEntityType.FindAnnotation("Lib:Data:View:SourceDatabaseName")?.Value as string;
            var sourceSchema = viewEntityType.FindAnnotation("Lib:Data:View:SourceSchema")?.Value as string;
            PopulateOperationFromBaseEntity(operation, viewEntityType, baseEntityType, sourceDatabaseName, sourceSchema);
        }

        // This throws when neither source supplied a definition, for example an attribute with
        // empty DefinitionSql and no BaseEntity.
        if (string.IsNullOrEmpty(operation.ExplicitQuery) && operation.BaseEntityType == null)
        {
            throw new InvalidOperationException($"视图实体 '{viewEntityType.Name}' 未通过 Fluent API 的 IsDatabaseView() 或 [DatabaseView] 特性进行正确配置。");
        }

        return operation;
    }

    private void PopulateOperationFromBaseEntity(CreateViewOperation operation, IEntityType viewEntityType, Type baseEntityType, string? sourceDatabaseName, string? sourceSchema)
    {
        // The base type has to be an entity type of the same model and must be mapped to a table;
        // otherwise the diff fails here.
        var baseEntityMetadata = viewEntityType.Model.FindEntityType(baseEntityType)
                                 ?? throw new InvalidOperationException(
                                     $"在模型中找不到视图 '{viewEntityType.Name}' 的基础实体 '{baseEntityType.Name}'。");

        var baseTableName = baseEntityMetadata.GetTableName()
                            ?? throw new InvalidOperationException(
                                $"基础实体 '{baseEntityMetadata.Name}' 没有映射到表。");

        operation.BaseEntityType = baseEntityType;
        operation.SourceDatabaseName = sourceDatabaseName;
        operation.SourceSchema = sourceSchema;
        // Each view property takes the column of the base property of the same name; properties of
        // the view with no column in the base table are dropped from the list instead of causing
        // an error.
        operation.ViewColumnNames = viewEntityType.GetProperties()
            .Select(p => baseEntityMetadata.FindProperty(p.Name)?.GetColumnName(StoreObjectIdentifier.Table(baseTableName, baseEntityMetadata.GetSchema())))
            .Where(c => c != null)
            .ToList()!;
    }

    private string GenerateQueryFromBaseEntity(IEntityType viewEntityType, IEntityType baseEntityType)
    {
        var baseTableName = baseEntityType.GetTableName()
                            ?? throw new InvalidOperationException($"基础实体 '{baseEntityType.Name}' 没有映射到表。");
        // 确保获取到基础表的 Schema
        var baseSchema = baseEntityType.GetSchema();

        var viewProperties = viewEntityType.GetProperties();

        var columnSelectors = viewProperties
            .Select(p =>
            {
                var baseColumnName = p.GetColumnName(StoreObjectIdentifier.Table(baseTableName, baseSchema));
                if (baseColumnName is null)
                {
                    throw new InvalidOperationException(
                        $"无法找到视图属性 '{p.Name}' 在基础实体 '{baseEntityType.Name}' 中的对应列名。请确保属性已正确配置。");
                }
                return baseColumnName;
            });

        var selectClause = string.Join(", ", columnSelectors);
        return $"SELECT {selectClause} FROM {(string.IsNullOrEmpty(baseSchema) ? "" : baseSchema + ".")}{baseTableName}";
    }

    /// <summary>
    ///     后处理方法，用于移除由于新添加视图而导致的错误的 CreateTable/DropTable 操作。
    /// </summary>
    /// <param name="operations">迁移操作列表</param>
    private static void RemoveErroneousViewTableOperations(List<MigrationOperation> operations)
    {
        // 1. 获取所有新增或删除的视图名称
        var viewNames = operations.OfType<CreateViewOperation>()
            .Select(o => o.Name)
            .Concat(operations.OfType<DropViewOperation>().Select(o => o.Name))
            .ToHashSet();

        // With no view operations, the table operations are left untouched.
        if (viewNames.Count == 0)
        {
            return;
        }

        // 2. 从列表中移除所有与这些视图名称匹配的表操作
        operations.RemoveAll(op =>
            (op is CreateTableOperation createTableOp && viewNames.Contains(createTableOp.Name)) ||
            (op is DropTableOperation dropTableOp && viewNames.Contains(dropTableOp.Name)));
    }
}
