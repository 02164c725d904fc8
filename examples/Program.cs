// The host app's part: registers the library's services, migrates and seeds MariaDB at start,
// then reads back what the library wrote. Start it with examples/run.sh.
using System.Text.Json;
using DbUtilityExample;
using DRALAVAN.Lib.ApiDocs.Core;
using DRALAVAN.Lib.Data.DbUtility.DataSeed;
using DRALAVAN.Lib.Data.DbUtility.Security;
using DRALAVAN.Lib.Data.DbUtility.Serialization;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Generators;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// The bound section holds the Enabled switch, the keys and the deterministic nonce salt that the
// key ring and the protector read.
builder.Services.Configure<ProtectedUserDataSettings>(builder.Configuration.GetSection("ProtectedUserData"));
builder.Services.AddSingleton<ILookupProtectorKeyRing, UserDataLookupProtectorKeyRing>();
// These two singletons back the [ProtectedPersonalData] conversion that ShopContext turns on, so
// Phone is written through them.
builder.Services.AddSingleton<IPersonalDataProtector, UserDataDeterministicProtector>();
// Swapping in the view-aware SQL generator lets the migration's CreateViewOperation become CREATE
// VIEW SQL when migrations run at start.
builder.Services.AddDbContext<ShopContext>(options => options
    .UseMySql(builder.Configuration.GetConnectionString("Shop"), new MariaDbServerVersion(new Version(10, 11)))
    .ReplaceService<IMigrationsSqlGenerator, MySqlViewMigrationsSqlGenerator>());
builder.Services.AddScoped<IDbInitializer, ShopInitializer>();
builder.Services.AddSnowflakeApiDocPolicy();

using var host = builder.Build();
// Runs the registered initializer, migrating and seeding as the configuration allows, before any
// query below; it needs the built host because it resolves its services from it.
await host.UseDbInitializationAsync();

using var scope = host.Services.CreateScope();
var db = scope.ServiceProvider.GetRequiredService<ShopContext>();

Console.WriteLine("Rows of the view v_customer_names:");
// The view has no key, so rows come back untracked; ordering by Id keeps the output stable.
foreach (var row in await db.CustomerNames.OrderBy(c => c.Id).ToListAsync())
{
    Console.WriteLine($"  {row.Id} {row.Name}");
}

var customers = await db.Customers.OrderBy(c => c.Id).ToListAsync();
// These options write Customer.Id as a Base62 string because Customer is a snowflake entity; for
// example, 62 is written as "10".
Console.WriteLine("Customers as JSON: " + JsonSerializer.Serialize(customers, SnowflakeUtility.GetSnowflakeClientDJsonOptions()));

Console.WriteLine("Stored text of the protected column Phone:");
// Raw SQL skips the value converter, so the encrypted text is printed as stored; SqlQueryRaw for a
// scalar type reads the column named Value, which is why the alias is needed.
foreach (var phone in await db.Database.SqlQueryRaw<string>("SELECT `Phone` AS `Value` FROM `Customers` ORDER BY `Id`").ToListAsync())
{
    Console.WriteLine($"  {phone}");
}

var descriptor = host.Services.GetRequiredService<ISnowflakeSchemaDescriptor>();
// Customer implements ISnowflakeEntity, so Evaluate returns metadata for Id rather than null.
Console.WriteLine("API doc metadata of Customer.Id: " + descriptor.Evaluate(typeof(Customer), typeof(Customer).GetProperty(nameof(Customer.Id))!));
