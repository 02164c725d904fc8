/*
 * Checks that GenericDbInitializer seeds tables from JSON files at host start-up. Each test writes
 * files into a data folder under its own temporary content root. StartHost builds a host on an
 * in-memory SQLite database, creates the schema with EnsureCreated because migrations are off, and
 * may insert a row first. It then runs UseDbInitializationAsync and reads both tables back through
 * a fresh scope. Item rows are added as they are read, while Tag rows pass through a seed function
 * that prefixes their name with '#'.
 */
using DRALAVAN.Lib.Data.DbUtility.DataSeed;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace DRALAVAN.Lib.Data.DbUtility.Tests;

public sealed class DataSeedTests : IDisposable
{
    public class Item
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class Tag
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
    {
        public DbSet<Item> Items => Set<Item>();
        public DbSet<Tag> Tags => Set<Tag>();
    }

    public class ShopInitializer(ShopContext context, ILogger<GenericDbInitializer<ShopContext>> logger, IHostEnvironment env, IConfiguration configuration)
        : GenericDbInitializer<ShopContext>(context, logger, env, configuration)
    {
        public override async Task Seed()
        {
            await SeedDataAsync<Item, long>("Items");
            // The delegate replaces the default add: it receives the context and each deserialized
            // Tag, may change the Tag, and must add it itself.
            await SeedDataAsync<Tag, long>("Tags", (context, tag) =>
            {
                tag.Name = "#" + tag.Name;
                return context.AddAsync(tag).AsTask();
            });
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own folder and database;
    /// Dispose deletes the folder with its contents.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("seed-test-").FullName;
    /// <summary>
    /// An in-memory SQLite database exists only while its connection is open, so the connection is
    /// opened in the constructor and shared by every context the host creates.
    /// </summary>
    readonly SqliteConnection _connection = new("DataSource=:memory:");

    public DataSeedTests()
    {
        _connection.Open();
        Directory.CreateDirectory(Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        _connection.Dispose();
        Directory.Delete(_root, true);
    }

    void SeedFile(string name, string json) => File.WriteAllText(Path.Combine(_root, "data", name), json);

    async Task<(List<Item> Items, List<Tag> Tags)> StartHost(bool enableDbSeed = true, Item? existing = null)
    {
        // The content root is the temporary folder, so SeedDataPath "data" resolves to the folder
        // that SeedFile writes to.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = _root });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EnableDbSeed"] = enableDbSeed.ToString(),
            ["EnableDbMigration"] = "false",
            ["SeedDataPath"] = "data",
        });
        builder.Services.AddDbContext<ShopContext>(o => o.UseSqlite(_connection));
        builder.Services.AddScoped<IDbInitializer, ShopInitializer>();
        using var host = builder.Build();
        using (var scope = host.Services.CreateScope())
        {
            var schema = scope.ServiceProvider.GetRequiredService<ShopContext>();
            // Migrations are switched off in configuration, so the schema is created here before
            // initialization runs.
            schema.Database.EnsureCreated();
            if (existing != null)
            {
                schema.Add(existing);
                schema.SaveChanges();
            }
        }

        // UseDbInitializationAsync returns the same host instance, so calls can be chained.
        Assert.Same(host, await host.UseDbInitializationAsync());

        using var check = host.Services.CreateScope();
        var context = check.ServiceProvider.GetRequiredService<ShopContext>();
        return (context.Items.OrderBy(i => i.Id).ToList(), context.Tags.OrderBy(t => t.Id).ToList());
    }

    [Fact]
    public async Task Start_up_seeds_each_table_from_its_json_file_through_the_seed_function()
    {
        // Property names in either case and a trailing comma are both accepted; the rows are read
        // back ordered by Id.
        SeedFile("item.json", """[{"id": 7, "name": "茶杯"}, {"Id": 9, "Name": "Pot"},]""");
        SeedFile("tag.json", """[{"id": 1, "name": "new"}]""");

        var (items, tags) = await StartHost();

        Assert.Equal([(7L, "茶杯"), (9L, "Pot")], items.Select(i => (i.Id, i.Name)));
        // "new" is stored as "#new", which shows that Tag rows went through the seed function.
        Assert.Equal("#new", Assert.Single(tags).Name);
    }

    [Fact]
    public async Task Disabled_seeding_leaves_the_tables_empty()
    {
        SeedFile("item.json", """[{"id": 7, "name": "Cup"}]""");

        var (items, _) = await StartHost(enableDbSeed: false);

        Assert.Empty(items);
    }

    [Fact]
    public async Task Missing_or_empty_seed_files_are_skipped()
    {
        // A whitespace-only item.json and a missing tag.json both leave their tables empty, and
        // start-up does not fail.
        SeedFile("item.json", "  ");

        var (items, tags) = await StartHost();

        Assert.Empty(items);
        Assert.Empty(tags);
    }

    [Fact]
    public async Task A_failing_seed_file_is_rolled_back_and_start_up_goes_on()
    {
        SeedFile("item.json", """[{"id": 7, "name": "Cup"}, {"id": 9, "name": "Again"}]""");
        SeedFile("tag.json", """[{"id": 1, "name": "new"}]""");

        // Item 9 already exists, so seeding it again fails. Item 7 from the same file is not kept,
        // and Tags stay empty, yet the host is still returned.
        var (items, tags) = await StartHost(existing: new Item { Id = 9, Name = "Kept" });

        Assert.Equal("Kept", Assert.Single(items).Name);
        Assert.Empty(tags);
    }
}
