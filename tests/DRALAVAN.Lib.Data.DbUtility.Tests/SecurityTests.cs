/*
 * Tests encrypted storage of [ProtectedPersonalData] columns and the deterministic protector
 * behind it. Services builds settings from an in-memory "ProtectedUserData" section and registers
 * the key ring and protector only when the feature is enabled. SavePeople saves two people with
 * the same email through EF Core. Raw reads the stored text straight from the shared SQLite
 * connection, past any converter. Further tests run ASP.NET Core Identity with personal-data
 * protection on the same protector, and build the protector directly to check tampering,
 * pass-through, empty input and bad settings.
 */
using System.Security.Cryptography;
using DRALAVAN.Lib.Data.DbUtility.Security;
using DRALAVAN.Lib.Data.DbUtility.Security.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace DRALAVAN.Lib.Data.DbUtility.Tests;

public sealed class SecurityTests : IDisposable
{
    public class Person
    {
        public int Id { get; set; }
        [ProtectedPersonalData] public string Email { get; set; } = "";
        public string Note { get; set; } = "";
    }

    public class PeopleContext(DbContextOptions<PeopleContext> options) : DbContext(options)
    {
        public DbSet<Person> People => Set<Person>();
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.UseProtectedPersonalData(this);
    }

    public class UsersContext(DbContextOptions<UsersContext> options) : IdentityUserContext<IdentityUser>(options);

    /// <summary>
    /// A fixed 32-byte key, Base64-encoded; it is the only key placed in the ring.
    /// </summary>
    static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    /// <summary>
    /// The in-memory database lives as long as this connection stays open, so every context and Raw
    /// see the same data.
    /// </summary>
    readonly SqliteConnection _connection = new("DataSource=:memory:");

    public SecurityTests() => _connection.Open();
    public void Dispose() => _connection.Dispose();

    // As an app registers the feature: settings bound from "ProtectedUserData", key ring and protector.
    ServiceCollection Services(bool enabled)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ProtectedUserData:Enabled"] = enabled.ToString(),
            ["ProtectedUserData:Keys:0"] = Key,
            ["ProtectedUserData:DeterministicNonceSalt"] = "盐-salt",
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging().Configure<ProtectedUserDataSettings>(configuration.GetSection("ProtectedUserData"));
        if (enabled)
        {
            services.AddSingleton<ILookupProtectorKeyRing, UserDataLookupProtectorKeyRing>();
            services.AddSingleton<IPersonalDataProtector, UserDataDeterministicProtector>();
        }
        // No shared model cache across tests: each test's settings build their own model.
        services.AddDbContext<PeopleContext>(o => o.UseSqlite(_connection).EnableServiceProviderCaching(false));
        return services;
    }

    /// <summary>
    /// Returns the first column of every row as a string; it is read outside EF Core, so no value
    /// converter runs.
    /// </summary>
    List<string> Raw(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }

    async Task SavePeople(IServiceProvider provider)
    {
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PeopleContext>();
        await context.Database.EnsureCreatedAsync();
        // Both people share one email so the tests can check that equal plaintext is stored as
        // equal text.
        context.People.AddRange(new Person { Email = "li@example.com", Note = "备注" }, new Person { Email = "li@example.com", Note = "x" });
        await context.SaveChangesAsync();
    }

    [Fact]
    public async Task Protected_columns_are_stored_encrypted_and_read_back_plain()
    {
        using var provider = Services(enabled: true).BuildServiceProvider();
        await SavePeople(provider);

        var stored = Raw("SELECT Email FROM People ORDER BY Id");
        // The stored value contains neither the plaintext nor the key.
        Assert.DoesNotContain(Key, stored[0]);
        Assert.DoesNotContain("li@example.com", stored[0]);
        // Encryption is deterministic: the same email is stored as the same text both times.
        Assert.Equal(stored[0], stored[1]);
        // Note has no attribute and is stored exactly as written.
        Assert.Equal("备注", Raw("SELECT Note FROM People ORDER BY Id")[0]);

        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PeopleContext>();
        Assert.Equal(["li@example.com", "li@example.com"], context.People.OrderBy(p => p.Id).Select(p => p.Email).ToList());
        // The equality filter finds both rows, which works only because the compared value is
        // converted the same way as the stored column.
        Assert.Equal(2, context.People.Count(p => p.Email == "li@example.com"));
    }

    [Fact]
    public async Task Disabled_feature_needs_no_protector_and_stores_plain_text()
    {
        // With Enabled false, no key ring or protector is registered, and saving still works.
        using var provider = Services(enabled: false).BuildServiceProvider();
        await SavePeople(provider);

        Assert.Equal("li@example.com", Raw("SELECT Email FROM People")[0]);
    }

    [Fact]
    public async Task Identity_stores_personal_data_encrypted_and_still_finds_users()
    {
        var services = Services(enabled: true);
        services.AddDbContext<UsersContext>(o => o.UseSqlite(_connection));
        // With ProtectPersonalData set, Identity protects its personal-data columns through the
        // same protector and key ring.
        services.AddIdentityCore<IdentityUser>(o => o.Stores.ProtectPersonalData = true)
            .AddEntityFrameworkStores<UsersContext>()
            .AddPersonalDataProtection<UserDataDeterministicProtector, UserDataLookupProtectorKeyRing>();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<UsersContext>().Database.EnsureCreatedAsync();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();

        Assert.True((await users.CreateAsync(new IdentityUser { UserName = "zhang", Email = "zhang@example.com" })).Succeeded);

        var email = Raw("SELECT Email FROM AspNetUsers").Single();
        var normalized = Raw("SELECT NormalizedEmail FROM AspNetUsers").Single();
        Assert.DoesNotContain("zhang@example.com", email, StringComparison.OrdinalIgnoreCase);
        // NormalizedEmail, the column Identity searches by, is encrypted too; both checks ignore
        // case, so no casing of the plaintext may appear.
        Assert.DoesNotContain("ZHANG@EXAMPLE.COM", normalized, StringComparison.OrdinalIgnoreCase);
        // Lookups still succeed because the search value is protected the same deterministic way
        // and matches the stored text.
        Assert.Equal("zhang@example.com", (await users.FindByEmailAsync("zhang@example.com"))?.Email);
        Assert.Equal("zhang", (await users.FindByNameAsync("zhang"))?.UserName);
    }

    /// <summary>
    /// Builds the protector without dependency injection, giving the same settings object to both
    /// the key ring and the protector.
    /// </summary>
    static UserDataDeterministicProtector Protector(ProtectedUserDataSettings settings) =>
        new(new UserDataLookupProtectorKeyRing(Options.Create(settings)), Options.Create(settings), NullLogger<UserDataDeterministicProtector>.Instance);

    [Fact]
    public void Protector_rejects_tampered_data_and_passes_through_what_it_cannot_read()
    {
        IPersonalDataProtector protector = Protector(new() { Keys = [Key], DeterministicNonceSalt = "salt" });
        // Protected text has the form prefix:payload, with a Base64 payload, as the test's own
        // splitting at ':' assumes.
        var stored = protector.Protect("王小明");
        Assert.Equal("王小明", protector.Unprotect(stored));

        var cut = stored.IndexOf(':') + 1;
        // Changes the first payload character ('A' to 'B', anything else to 'A'), so decryption
        // fails with a CryptographicException instead of returning altered text.
        var tampered = stored[..cut] + (stored[cut] == 'A' ? 'B' : 'A') + stored[(cut + 1)..];
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(tampered));

        // The part before the colon is replaced with another Base64 value while the payload is
        // kept; such text comes back unchanged rather than throwing, and so does text with no
        // colon.
        var otherKey = Convert.ToBase64String(new byte[32]) + stored[(cut - 1)..];
        Assert.Equal(otherKey, protector.Unprotect(otherKey));
        Assert.Equal("no-colon", protector.Unprotect("no-colon"));
        // Null protects to an empty string, and an empty string unprotects to itself.
        Assert.Equal("", protector.Protect(null));
        Assert.Equal("", protector.Unprotect(""));

        // Values that differ only in their last character share no keystream, so their ciphertexts differ from the start.
        byte[] Cipher(string value) => Convert.FromBase64String(protector.Protect(value).Split(':')[1])[^value.Length..];
        Assert.NotEqual(Cipher("13800000001")[..10], Cipher("13800000002")[..10]);
        // Text stored before, under the key itself and with a nonce derived from the key alone, is still read.
        Assert.Equal("王小明", protector.Unprotect(Key + ":o28CTai898tQYxo+ViEN2qJBhnpn+Sn0Rg=="));
    }

    [Fact]
    public void Protector_and_key_ring_reject_bad_settings()
    {
        // An empty DeterministicNonceSalt is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Protector(new() { Keys = [Key], DeterministicNonceSalt = "" }));
        // A GcmTagSizeInBytes of 12 is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => Protector(new() { Keys = [Key], DeterministicNonceSalt = "salt", GcmTagSizeInBytes = 12 }));
        // A key ring built from settings with no keys throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new UserDataLookupProtectorKeyRing(Options.Create(new ProtectedUserDataSettings())));
    }
}
