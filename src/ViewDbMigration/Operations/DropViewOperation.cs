using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;

///
///     An operation to delete a database view.
/// 
public class DropViewOperation : MigrationOperation
{
    ///
    ///     The view name to be dropped.
    /// 
    public string Name { get; set; }
}
