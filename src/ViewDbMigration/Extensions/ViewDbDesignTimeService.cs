using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Extensions;
public class ViewDbDesignTimeService : IDesignTimeServices
{
    /// <summary>
    /// Found by the design-time tooling so migrations scaffolded at design time know about view
    /// operations.
    /// </summary>
    public void ConfigureDesignTimeServices(IServiceCollection services) =>
       services.AddViewDesignTimeService();
}
