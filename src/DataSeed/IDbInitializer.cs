/*
 * Startup entry point that UseDbInitializationAsync resolves and awaits once.
 */
using System.Threading.Tasks;

namespace DRALAVAN.Lib.Data.DbUtility.DataSeed
{
    public interface IDbInitializer
    {
        Task InitializeAsync();
    }

}
