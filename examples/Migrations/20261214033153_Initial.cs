/*
 * Creates the Customers table on a MySQL/MariaDB database in the utf8mb4 character set, then the
 * view v_customer_names over it, and undoes both in reverse order. The view is a custom operation
 * that carries the base entity type and its column names rather than SQL, so the view-aware SQL
 * generator the host registers builds the SELECT when the migration runs.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DRALAVAN.Lib.Data.DbUtility.Example.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The database default character set is set before any table is created, so the new
            // table and its text columns pick up utf8mb4.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Id and Name are the properties CustomerName shares with Customer, so Phone has no
            // place in the view; the SQL for this operation comes from the view-aware generator
            // that Program.cs registers.
            migrationBuilder.Operations.Add(new DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations.CreateViewOperation
            {
                Name = "v_customer_names",
                BaseEntityType = typeof(DbUtilityExample.Customer),
                ViewColumnNames = new[] { "Id", "Name" }
            });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The view is dropped before its base table, the reverse of Up, so no view is left
            // reading a table that is gone.
            migrationBuilder.Operations.Add(new DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations.DropViewOperation { Name = "v_customer_names" });

            migrationBuilder.DropTable(
                name: "Customers");
        }
    }
}
