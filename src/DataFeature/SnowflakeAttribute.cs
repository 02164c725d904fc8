/*
 * Attribute for properties and fields that makes System.Text.Json read and write the member
 * through Base62JsonConverter.
 */
using System.Text.Json.Serialization;
using DRALAVAN.Lib.Data.DbUtility.Serialization;

namespace DRALAVAN.Lib.Data.DbUtility.DataFeature;
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class SnowflakeAttribute : JsonConverterAttribute
{
    public SnowflakeAttribute() : base(typeof(Base62JsonConverter))
    {
    }
}
