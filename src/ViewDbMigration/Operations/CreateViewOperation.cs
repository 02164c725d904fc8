using Microsoft.EntityFrameworkCore.Migrations.Operations;
using System;
using System.Collections.Generic;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

///
///     An operation to create a new database view based on a specific entity (either from a query or another entity).
/// 
public class CreateViewOperation : MigrationOperation
{
    ///
    ///     The new view name.
    /// 
    public string Name { get; set; }

    ///
    ///     Optional explicit definition for the view, overriding any generated one.
    /// 
    public string? ExplicitQuery { get; set; }

    ///
    ///     A reference to the new view underlying entity type, if generated from a base one.
    /// 
    public Type? BaseEntityType { get; set; }

    ///
    ///     The properties of the underlying entity type correspondig to view columns.
    ///     Maybe empty if the view was specified by a query.
    /// 
    public IReadOnlyList<string> ViewColumnNames { get; set; }

    /// <summary>
    ///     源数据库名 (用于视图创建)
    /// </summary>
    public string? SourceDatabaseName { get; set; }

    /// <summary>
    ///     源架构名 (用于视图创建)
    /// </summary>
    public string? SourceSchema { get; set; }
}
