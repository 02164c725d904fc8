/*
 * Pairs an empty generic marker record with a static Instance extension that returns a new record
 * on each access.
 */
using System.Linq.Expressions;

namespace DRALAVAN.Lib.Data.DbUtility.DataFeature;

/// <summary>
/// 查询条件特征
/// </summary>
public record FilterFeature<T>;
/// <summary>
/// 查询条件
/// </summary>
public static class FilterFeature
{
    extension<T>(FilterFeature<T>)
    {
        public static FilterFeature<T> Instance => new();
    }
}
