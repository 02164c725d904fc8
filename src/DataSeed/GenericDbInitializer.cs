/*
 * Base class for applying migrations and then seeding tables from JSON files. InitializeAsync runs
 * MigrateAsync when EnableDbMigration is set, then calls the subclass's Seed. Seed is expected to
 * call SeedDataAsync once for each table. Each such call reads one JSON file from the seed folder,
 * adds every record inside a transaction, and on SQL Server wraps the save in IDENTITY_INSERT so
 * explicit key values can be stored. One TContext instance is shared by all of these steps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using DRALAVAN.Lib.Data.DbUtility.DataFeature;

namespace DRALAVAN.Lib.Data.DbUtility.DataSeed
{
    public abstract class GenericDbInitializer<TContext> : IDbInitializer
        where TContext : DbContext
    {
        private readonly TContext _context;
        private readonly ILogger<GenericDbInitializer<TContext>> _logger;
        private readonly IHostEnvironment _env;
        private readonly string _seedDataPath;
        private readonly bool _enableMigration;


        /// <summary>
        /// Shared by every SeedDataAsync call: JSON property names match regardless of case, and
        /// trailing commas are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// 数据库初始化指令
        /// </summary>
        public abstract Task Seed();


        public GenericDbInitializer(
            TContext context,
            ILogger<GenericDbInitializer<TContext>> logger,
            IHostEnvironment env,
            IConfiguration configuration)
        {
            _context = context;
            _logger = logger;
            _env = env;
            // Relative to the content root; for example, with no "SeedDataPath" setting the files
            // are read from <ContentRoot>/seed.
            _seedDataPath = Path.Combine(_env.ContentRootPath, configuration["SeedDataPath"] ?? "seed");
            _enableMigration = configuration.GetValue<bool>("EnableDbMigration");
        }

        public async Task InitializeAsync()
        {
            try
            {

                if (_enableMigration)
                {
                    await _context.Database.MigrateAsync();
                    _logger.LogInformation("Database created or already exists.");
                }
                else
                {
                    _logger.LogInformation("Skip migration due to configuration.");
                }

                await Seed();

                _logger.LogInformation("Database seeding completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while seeding the database.");
                // Rethrown so the caller sees the failure; UseDbInitializationAsync logs it once
                // more and continues.
                throw;
            }
        }



        public async Task SeedDataAsync<TEntity, TKey>(
                     string tableName,
                     Func<TContext, TEntity, Task> seedFunc,
                     string? seedDataFileName = null, bool useIdentityColumnInsert = true)
             where TEntity : class
            where TKey : IEquatable<TKey>

        {
            // The default file name is the entity's type name in lower case; for example, entity
            // Product reads product.json.
            string file = seedDataFileName ?? $"{typeof(TEntity).Name.ToLower()}.json";
            string seedFilePath = Path.Combine(_seedDataPath, file);

            // A missing file, blank text, a null result or an empty array each return early,
            // before any transaction is opened, and write nothing.
            if (!File.Exists(seedFilePath))
            {
                _logger.LogWarning("Seed file not found: {SeedFilePath}", seedFilePath);
                return;
            }


            string jsonText = await File.ReadAllTextAsync(seedFilePath);

            if (string.IsNullOrWhiteSpace(jsonText))
            {
                _logger.LogWarning("Seed file is empty: {SeedFilePath}", seedFilePath);
                return;
            }

            // The file must hold a JSON array of TEntity objects; malformed JSON throws here,
            // outside the try block, so there is nothing to roll back.
            var seedData = JsonSerializer.Deserialize<IEnumerable<TEntity>>(jsonText, _jsonOpts);


            if (seedData == null || !seedData.Any())
            {
                _logger.LogInformation("No data to seed for {EntityName}", typeof(TEntity).Name);
                return;
            }

            _logger.LogInformation("Seeding data for {TableName}...", tableName);

            // The open transaction keeps a single connection for the whole sequence, and SET
            // IDENTITY_INSERT applies only to that connection's session.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // The switch goes on before the inserts, and off again only after SaveChangesAsync
                // has sent them. SQL Server allows IDENTITY_INSERT on just one table per session
                // at a time.
                await SetIdentityInsertStatus(tableName, true, useIdentityColumnInsert);

                foreach (var data in seedData)
                {
                    await seedFunc(_context, data);
                }

                await _context.SaveChangesAsync();
                await SetIdentityInsertStatus(tableName, false, useIdentityColumnInsert);
                await transaction.CommitAsync();
                _logger.LogInformation("Successfully seeded {Count} records for {TableName}.", seedData.Count(), tableName);

            }
            catch (Exception ex)
            {
                // Any failure in seedFunc, the save or the identity switch undoes every row added
                // for this table, and the exception is rethrown.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error seeding data for {TableName}", tableName);
                throw;
            }
        }

        public async Task SeedDataAsync<TEntity, TKey>(string tableName)
          where TEntity : class
         where TKey : IEquatable<TKey>
        {
            // Adds each record unchanged, using the default file name and identity insert.
            await SeedDataAsync<TEntity, TKey>(tableName, (context, data) => context.AddAsync(data).AsTask(), null);
        }

        private async Task SetIdentityInsertStatus(string tableName, bool enable, bool useIdentityColumnInsert = true)
        {
            // Has no effect on other providers, or when the caller turns identity insert off.
            if (_context.Database.IsSqlServer() && useIdentityColumnInsert)
            {
                var sqlCommandBuilder = new SqlCommandBuilder();
                // Brackets the name so it is used as a single identifier; for example, Users
                // becomes [Users].
                string quotedTableName = sqlCommandBuilder.QuoteIdentifier(tableName);
                string onOff = enable ? "ON" : "OFF";

                // 执行 T-SQL 指令
                await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT {quotedTableName} {onOff}");
            }
        }


    }
}
