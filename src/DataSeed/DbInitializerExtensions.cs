/*
 * Startup and migration helpers around database setup. UseDbInitializationAsync runs the
 * registered IDbInitializer once, gated by configuration. CreateOrUpdateView emits
 * provider-specific SQL so that a migration can replace a view whether or not it already exists.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace DRALAVAN.Lib.Data.DbUtility.DataSeed
{
    public static class DbInitializerExtensions
    {
        public static async Task<IHost> UseDbInitializationAsync(this IHost host)
        {

            // A missing "EnableDbSeed" key reads as false, so initialization is skipped unless it
            // is switched on.
            var enableDbSeed = host.Services.GetRequiredService<IConfiguration>().GetValue<bool>("EnableDbSeed");

            if (!enableDbSeed)
            {
                Console.WriteLine("Database seeding is disabled in configuration.");
                return host;
            }


            // The initializer and its DbContext are resolved from a fresh scope, so scoped
            // services can be used here and are disposed when this method returns.
            using var scope = host.Services.CreateScope();
            var services = scope.ServiceProvider;
            var logger = services.GetRequiredService<ILogger<IDbInitializer>>();

            logger.LogInformation("Starting database initialization...");

            try
            {
                var initializer = services.GetRequiredService<IDbInitializer>();
                await initializer.InitializeAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred during database initialization.");
            }

            return host;
        }

        public static void CreateOrUpdateView(
            this MigrationBuilder migrationBuilder,
            string viewName,
            string viewSql, bool supportsSchema = true)
        {
            // Only these two provider names are handled; any other provider reaches the final
            // branch and throws NotSupportedException.
            if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.SqlServer")
            {
                var schemaDboStr = supportsSchema ? "dbo." : "";
                // The SQL text is embedded in a quoted EXEC string, so single quotes are doubled:
                // SELECT 'a' becomes SELECT ''a''.
                var escapedViewSql = viewSql?.Replace("'", "''");
                // CREATE VIEW must be the only statement in its T-SQL batch, so it runs through
                // EXEC after the conditional drop.
                migrationBuilder.Sql($@"
                IF OBJECT_ID('{schemaDboStr}{viewName}', 'V') IS NOT NULL
                    DROP VIEW {schemaDboStr}{viewName};
                
                EXEC('CREATE VIEW {schemaDboStr}{viewName} AS {escapedViewSql}');
            ");
            }
            else if (migrationBuilder.ActiveProvider == "Pomelo.EntityFrameworkCore.MySql")
            {
                migrationBuilder.Sql($@"
                DROP VIEW IF EXISTS `{viewName}`;
                
                CREATE VIEW `{viewName}` AS {viewSql};
            ");
            }
            else
            {
                throw new NotSupportedException("Provider " + migrationBuilder.ActiveProvider + " is not supported");
            }
        }
    }
}
