/*
 * Tests the view migration support end to end without a live database: scaffolding, model diffing
 * and SQL generation for MySQL, SQL Server and PostgreSQL. ViewContext builds a context from a
 * provider delegate and a model delegate. DesignTimeServices assembles the services the EF tools
 * use, and Diff compares two relational models, with null standing for an empty model. Sql runs
 * the context's migrations SQL generator over the operations. The Shop model maps Customers, a
 * view based on Customer and a view defined by an attribute's SQL; the tests check the operations,
 * code or SQL that come out.
 */
using DRALAVAN.Lib.Data.DbUtility.DataSeed;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Extensions;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.FluentAPI;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DRALAVAN.Lib.Data.DbUtility.Tests;

public class ViewMigrationTests
{
    public class Customer
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
    }

    /// <summary>
    /// Rank has no counterpart on Customer and Email none here, so a view based on Customer selects
    /// only Id and Name.
    /// </summary>
    public class CustomerView
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public int Rank { get; set; }
    }

    /// <summary>
    /// The attribute's SQL defines v_big; Shop maps it with ToView alone, without IsDatabaseView.
    /// </summary>
    [DatabaseView(DefinitionSql = "SELECT Id, Name FROM Customers WHERE Id > 10")]
    public class BigCustomer
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// provider chooses the database provider and its SQL generator; model builds the entity model.
    /// </summary>
    public class ViewContext(Action<DbContextOptionsBuilder> provider, Action<ModelBuilder> model) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            provider(options);
            // A new internal service provider for each context, so each one builds its own model.
            options.EnableServiceProviderCaching(false);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder) => model(modelBuilder);
    }

    /// <summary>
    /// None of these connection strings is opened, because the tests only build models and generate
    /// code or SQL.
    /// </summary>
    static readonly Action<DbContextOptionsBuilder> MySql = o => o
        .UseMySql("Server=localhost;Database=shop", new MariaDbServerVersion(new Version(10, 11)))
        .ReplaceService<IMigrationsSqlGenerator, DbUtility.ViewDbMigration.Generators.MySqlViewMigrationsSqlGenerator>();

    static readonly Action<DbContextOptionsBuilder> SqlServer = o => o
        .UseSqlServer("Server=localhost;Database=shop")
        .ReplaceService<IMigrationsSqlGenerator, DbUtility.ViewDbMigration.Generators.SqlServerViewMigrationsSqlGenerator>();

    static readonly Action<DbContextOptionsBuilder> Npgsql = o => o
        .UseNpgsql("Host=localhost;Database=shop")
        .ReplaceService<IMigrationsSqlGenerator, NpgsqlViewMigrationsSqlGenerator>();

    /// <summary>
    /// sourceDatabase is passed on to BasedOn; views set to false keeps only the table, which is
    /// the target model of the drop test.
    /// </summary>
    static Action<ModelBuilder> Shop(string? sourceDatabase = null, bool views = true) => b =>
    {
        b.Entity<Customer>().ToTable("Customers");
        if (!views) return;
        b.Entity<CustomerView>().HasNoKey().ToView("v_customer").IsDatabaseView().BasedOn(typeof(Customer), sourceDatabase);
        b.Entity<BigCustomer>().HasNoKey().ToView("v_big");
    };

    // As `dotnet ef migrations add` builds its services, with the library's design-time services last.
    static IServiceProvider DesignTimeServices(DbContext context, IDesignTimeServices providerServices)
    {
        var services = new ServiceCollection()
            .AddEntityFrameworkDesignTimeServices()
            .AddDbContextDesignTimeServices(context);
        providerServices.ConfigureDesignTimeServices(services);
        new ViewDbDesignTimeService().ConfigureDesignTimeServices(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A null source compares against an empty model, as for a first migration; the MySQL
    /// design-time services are the default.
    /// </summary>
    static IReadOnlyList<MigrationOperation> Diff(DbContext? source, DbContext target, IDesignTimeServices? providerServices = null)
    {
        var differ = DesignTimeServices(target, providerServices ?? new Pomelo.EntityFrameworkCore.MySql.Design.Internal.MySqlDesignTimeServices())
            .GetRequiredService<IMigrationsModelDiffer>();
        // Both sides are relational models taken from the design-time model, the form the differ
        // compares.
        return differ.GetDifferences(
            source?.GetService<IDesignTimeModel>().Model.GetRelationalModel(),
            target.GetService<IDesignTimeModel>().Model.GetRelationalModel());
    }

    /// <summary>
    /// Joins the command text of each generated command with a line break.
    /// </summary>
    static string Sql(DbContext context, IReadOnlyList<MigrationOperation> operations) =>
        string.Join("\n", context.GetService<IMigrationsSqlGenerator>()
            .Generate(operations, context.GetService<IDesignTimeModel>().Model)
            .Select(c => c.CommandText));

    [Fact]
    public void Migrations_add_scaffolds_view_operations_into_up_and_down()
    {
        using var context = new ViewContext(MySql, Shop());
        var scaffolder = DesignTimeServices(context, new Pomelo.EntityFrameworkCore.MySql.Design.Internal.MySqlDesignTimeServices())
            .GetRequiredService<IMigrationsScaffolder>();

        // The scaffolded code is split at the Down method, and everything before it counts as Up.
        var code = scaffolder.ScaffoldMigration("AddViews", "Shop").MigrationCode;

        var up = code[..code.IndexOf("protected override void Down")];
        var down = code[up.Length..];
        Assert.Contains("migrationBuilder.Operations.Add(new DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations.CreateViewOperation", up);
        Assert.Contains("Name = \"v_customer\",", up);
        Assert.Contains("BaseEntityType = typeof(DRALAVAN.Lib.Data.DbUtility.Tests.ViewMigrationTests.Customer),", up);
        // Only Id and Name are listed, because Customer has no Rank.
        Assert.Contains("ViewColumnNames = new[] { \"Id\", \"Name\" }", up);
        Assert.Contains("Name = \"v_big\",", up);
        // v_big's ExplicitQuery comes from its DatabaseView attribute.
        Assert.Contains("ExplicitQuery = \"SELECT Id, Name FROM Customers WHERE Id > 10\"", up);
        Assert.Contains("migrationBuilder.Operations.Add(new DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Operations.DropViewOperation { Name = \"v_customer\" });", down);
        Assert.Contains("DropViewOperation { Name = \"v_big\" });", down);
        // Views go before the table they read, so engines that refuse to drop a table a view depends on accept it.
        Assert.True(down.LastIndexOf("DropViewOperation") < down.IndexOf("migrationBuilder.DropTable("));
        // No CreateTable or DropTable call names a view, so views are not scaffolded as tables.
        Assert.DoesNotContain("name: \"v_", code);
    }

    [Fact]
    public void Differ_scaffolds_source_database_and_schema_when_set()
    {
        using var context = new ViewContext(MySql, b =>
        {
            b.Entity<Customer>();
            b.Entity<CustomerView>().HasNoKey().ToView("v_customer").IsDatabaseView().BasedOn(typeof(Customer), "crm", "sales");
        });
        var generator = DesignTimeServices(context, new Pomelo.EntityFrameworkCore.MySql.Design.Internal.MySqlDesignTimeServices())
            .GetRequiredService<ICSharpMigrationOperationGenerator>();
        var builder = new IndentedStringBuilder();

        // Only the create operations are passed in, so the output holds just their Add calls.
        generator.Generate("migrationBuilder", Diff(null, context).OfType<CreateViewOperation>().ToList(), builder);

        Assert.Contains("SourceDatabaseName = \"crm\",", builder.ToString());
        Assert.Contains("SourceSchema = \"sales\"", builder.ToString());
        // A view based on an entity carries no explicit query.
        Assert.DoesNotContain("ExplicitQuery", builder.ToString());
    }

    [Fact]
    public void Differ_drops_removed_views_and_leaves_table_operations_alone_without_views()
    {
        using var withViews = new ViewContext(MySql, Shop());
        using var withoutViews = new ViewContext(MySql, Shop(views: false));

        var drops = Diff(withViews, withoutViews);
        // The names are sorted so the check does not depend on the differ's order; both views are
        // dropped.
        Assert.Equal(["v_big", "v_customer"], drops.OfType<DropViewOperation>().Select(o => o.Name).Order());
        // Customers remains in the target model, so no table is dropped.
        Assert.Empty(drops.OfType<DropTableOperation>());

        var plain = withoutViews.GetService<IMigrationsModelDiffer>().GetDifferences(
            null, withoutViews.GetService<IDesignTimeModel>().Model.GetRelationalModel());
        // Without views, the library's differ gives the same operation types in the same order as
        // the differ from the context's runtime services.
        Assert.Equal(plain.Select(o => o.GetType()), Diff(null, withoutViews).Select(o => o.GetType()));
    }

    [Fact]
    public void Differ_prefers_fluent_definition_over_attribute_and_rejects_unconfigured_views()
    {
        using var fluent = new ViewContext(MySql, b =>
        {
            b.Entity<Customer>();
            b.Entity<BigCustomer>().HasNoKey().ToView("v_big").IsDatabaseView().HasDefinition("SELECT 1 AS Id, 'x' AS Name");
        });
        // HasDefinition takes precedence over the attribute's SQL on BigCustomer.
        Assert.Equal("SELECT 1 AS Id, 'x' AS Name", Diff(null, fluent).OfType<CreateViewOperation>().Single().ExplicitQuery);

        // IsDatabaseView with neither a definition nor a base entity makes diffing throw
        // InvalidOperationException.
        using var unconfigured = new ViewContext(MySql, b => b.Entity<CustomerView>().HasNoKey().ToView("v_customer").IsDatabaseView());
        Assert.Throws<InvalidOperationException>(() => Diff(null, unconfigured));
    }

    [Fact]
    public void MySql_generator_creates_and_drops_views()
    {
        using var context = new ViewContext(MySql, Shop("crm"));
        // The drop of an unrelated view is added by hand, so one generator call covers both kinds
        // of statement.
        var operations = Diff(null, context).OfType<CreateViewOperation>().ToList<MigrationOperation>();
        operations.Add(new DropViewOperation { Name = "v_old" });

        var sql = Sql(context, operations);

        // The source database "crm" qualifies the table and the selected columns are quoted with
        // backticks, while the attribute's query is copied as written.
        Assert.Contains("CREATE OR REPLACE VIEW `v_customer` AS\nSELECT `Id`, `Name` FROM `crm`.`Customers`;", sql.ReplaceLineEndings("\n"));
        Assert.Contains("CREATE OR REPLACE VIEW `v_big` AS\nSELECT Id, Name FROM Customers WHERE Id > 10;", sql.ReplaceLineEndings("\n"));
        Assert.Contains("DROP VIEW IF EXISTS `v_old`;", sql);

        // A source schema qualifies the table; the columns still come from the base table's own mapping.
        using var schema = new ViewContext(MySql, b =>
        {
            b.Entity<Customer>().ToTable("Customers");
            b.Entity<CustomerView>().HasNoKey().ToView("v_customer").IsDatabaseView().BasedOn(typeof(Customer), null, "sales");
        });
        Assert.Contains("SELECT `Id`, `Name` FROM `sales`.`Customers`;", Sql(schema, Diff(null, schema).OfType<CreateViewOperation>().ToList()));
    }

    [Fact]
    public void SqlServer_generator_qualifies_source_database_with_default_schema()
    {
        // Name is mapped to the column FullName, so the view selects [FullName]; the source
        // database Crm is qualified with the default schema dbo.
        using var context = new ViewContext(SqlServer, b => { Shop("Crm")(b); b.Entity<Customer>().Property(c => c.Name).HasColumnName("FullName"); });
        // Only v_customer is kept, which leaves v_big out of the generated SQL.
        var operations = Diff(null, context, new Microsoft.EntityFrameworkCore.SqlServer.Design.Internal.SqlServerDesignTimeServices())
            .OfType<CreateViewOperation>().Where(o => o.Name == "v_customer").ToList<MigrationOperation>();
        operations.Add(new DropViewOperation { Name = "v_old" });

        var sql = Sql(context, operations).ReplaceLineEndings("\n");

        Assert.Contains("CREATE OR ALTER VIEW [v_customer] AS\nSELECT [Id], [FullName] FROM [Crm].[dbo].[Customers];", sql);
        Assert.Contains("DROP VIEW IF EXISTS [v_old]", sql);
    }

    [Fact]
    public void Npgsql_generator_selects_the_view_columns_from_the_base_table()
    {
        using var context = new ViewContext(Npgsql, Shop());
        var operations = Diff(null, context, new Npgsql.EntityFrameworkCore.PostgreSQL.Design.Internal.NpgsqlDesignTimeServices())
            .OfType<CreateViewOperation>().Where(o => o.Name == "v_customer").ToList<MigrationOperation>();
        operations.Add(new DropViewOperation { Name = "v_old" });

        // The expected text leaves the view name unquoted, quotes the columns and the table, and
        // has no IF EXISTS on the drop.
        Assert.Equal("CREATE OR REPLACE VIEW v_customer AS\nSELECT \"Id\", \"Name\" FROM \"Customers\";\n\nDROP VIEW v_old;",
            Sql(context, operations).ReplaceLineEndings("\n").Trim());
    }

    [Fact]
    public void Design_time_services_register_the_view_generator_of_the_context_provider()
    {
        using var sqlServer = new ViewContext(SqlServer, Shop());
        // The design-time services resolve the SQL Server view generator, matching the context's
        // provider.
        Assert.IsType<DbUtility.ViewDbMigration.Generators.SqlServerViewMigrationsSqlGenerator>(
            DesignTimeServices(sqlServer, new Microsoft.EntityFrameworkCore.SqlServer.Design.Internal.SqlServerDesignTimeServices())
                .GetRequiredService<IMigrationsSqlGenerator>());
    }

    [Fact]
    public void CreateOrUpdateView_writes_provider_specific_sql()
    {
        // A MigrationBuilder needs only the provider name; CreateOrUpdateView adds a single
        // SqlOperation for that provider.
        var sqlServer = new MigrationBuilder("Microsoft.EntityFrameworkCore.SqlServer");
        sqlServer.CreateOrUpdateView("v_names", "SELECT Name FROM Customers WHERE Name <> 'A'");
        var sql = sqlServer.Operations.OfType<SqlOperation>().Single().Sql;
        Assert.Contains("IF OBJECT_ID('dbo.v_names', 'V') IS NOT NULL", sql);
        Assert.Contains("DROP VIEW dbo.v_names;", sql);
        // Single quotes inside the definition are doubled for the EXEC string, so 'A' becomes
        // ''A''.
        Assert.Contains("EXEC('CREATE VIEW dbo.v_names AS SELECT Name FROM Customers WHERE Name <> ''A''')", sql);

        var mySql = new MigrationBuilder("Pomelo.EntityFrameworkCore.MySql");
        mySql.CreateOrUpdateView("v_names", "SELECT Name FROM Customers");
        sql = mySql.Operations.OfType<SqlOperation>().Single().Sql;
        // For MySQL, any existing view is dropped before the new one is created.
        Assert.True(sql.IndexOf("DROP VIEW IF EXISTS `v_names`;") < sql.IndexOf("CREATE VIEW `v_names` AS SELECT Name FROM Customers;"));
        Assert.Contains("DROP VIEW IF EXISTS `v_names`;", sql);

        // The PostgreSQL provider is not supported here and throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new MigrationBuilder("Npgsql.EntityFrameworkCore.PostgreSQL").CreateOrUpdateView("v", "SELECT 1"));
    }
}
