using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Extensions;
public class ViewDbDesignTimeService : IDesignTimeServices
{
    /// <summary>
    /// Found by the design-time tooling so migrations scaffolded at design time know about view
    /// operations. The SQL generator follows the context's provider, which the tooling registers
    /// first: "Pomelo.EntityFrameworkCore.MySql" gives "MySql", and a provider with no view
    /// generator here gets none.
    /// </summary>
    public void ConfigureDesignTimeServices(IServiceCollection services) =>
       services.AddViewDesignTimeService(
           (services.FirstOrDefault(d => d.ServiceType == typeof(IDatabaseProvider))?.ImplementationInstance as IDatabaseProvider)
               ?.Name.Split('.').Last() ?? "");
}
