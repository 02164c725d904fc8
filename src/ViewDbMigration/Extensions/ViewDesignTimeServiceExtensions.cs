/*
 * Registers the design-time services that add view support to EF Core migrations, choosing the SQL
 * generator by provider name.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Extensions;

public static class ViewDesignTimeServiceExtensions
{
    public static IServiceCollection AddViewDesignTimeService(this IServiceCollection services, string provider = "MySql")
    {
        services.AddSingleton<IMigrationsModelDiffer, ViewMigrationsModelDiffer>();
        services.AddSingleton<ICSharpMigrationOperationGenerator, CreateViewCSharpMigrationOperationGenerator>();

        // Matching is exact and case-sensitive; any other provider string adds no SQL generator
        // registration at all.
        switch (provider)
        {
            case "MySql":
                services.AddScoped<IMigrationsSqlGenerator, Generators.MySqlViewMigrationsSqlGenerator>();
                break;
            case "SqlServer":
                services.AddScoped<IMigrationsSqlGenerator, Generators.SqlServerViewMigrationsSqlGenerator>();
                break;
        }
        return services;
    }
}
