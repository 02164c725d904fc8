/*
 * Pairs an empty generic marker record with a static Instance extension, plus metadata listing
 * included and excluded types.
 */
using System.Linq.Expressions;

namespace DRALAVAN.Lib.Data.DbUtility.DataFeature;

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public record SoftDeleteDocMetadata(
    Type[] IncludeTypes,
    Type[] ExcludeTypes);

/// <summary>
/// 软删除
/// </summary>
public record SoftDeleteFeature<T>();
/// <summary>
/// 软删除
/// </summary>
public static class SoftDeleteFeature
{
    extension<T>(SoftDeleteFeature<T>)
    {
        public static SoftDeleteFeature<T> Instance => new();
    }
}
