/*
 * Contract for entities that carry a long Id, the key type used for snowflake-style identifiers.
 */
namespace DRALAVAN.Lib.Data.DbUtility.DataFeature
{
    public interface ISnowflakeEntity
    {
        long Id { get; set; }
    }
}
