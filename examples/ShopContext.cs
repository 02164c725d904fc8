/*
 * Declares the shop model that the example host runs. Customer is a table whose Phone column is
 * stored encrypted and whose Id counts as a snowflake ID. CustomerName is a keyless type mapped to
 * the view v_customer_names, and ShopInitializer seeds Customers. The assembly attribute points
 * dotnet ef at the library's design-time service, so `migrations add` scaffolds view operations
 * like the ones in the Initial migration.
 */
using DRALAVAN.Lib.Data.DbUtility.DataFeature;
using DRALAVAN.Lib.Data.DbUtility.DataSeed;
using DRALAVAN.Lib.Data.DbUtility.Security.Extensions;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.FluentAPI;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: DesignTimeServicesReference(
    "DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Extensions.ViewDbDesignTimeService, DRALAVAN.Lib.Data.DbUtility")]

namespace DbUtilityExample;

public class Customer : ISnowflakeEntity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    [ProtectedPersonalData] public string Phone { get; set; } = "";
}

/// <summary>A row of the view v_customer_names, created by the migration from Customer's table.</summary>
public class CustomerName
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerName> CustomerNames => Set<CustomerName>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HasNoKey is required because the view has no primary key; BasedOn takes the view's
        // columns from Customer's mapping for the properties CustomerName also has, here Id and
        // Name.
        modelBuilder.Entity<CustomerName>().HasNoKey().ToView("v_customer_names")
            .IsDatabaseView().BasedOn(typeof(Customer));
        // Turns on encrypted storage for properties marked [ProtectedPersonalData], such as Phone.
        modelBuilder.UseProtectedPersonalData(this);
    }
}

public class ShopInitializer(ShopContext context, ILogger<GenericDbInitializer<ShopContext>> logger, IHostEnvironment env, IConfiguration configuration)
    : GenericDbInitializer<ShopContext>(context, logger, env, configuration)
{
    /// <summary>
    /// Seeds Customer rows with long keys from the seed data when seeding is enabled.
    /// </summary>
    public override Task Seed() => SeedDataAsync<Customer, long>("Customers");
}
