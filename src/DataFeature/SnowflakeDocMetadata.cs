namespace DRALAVAN.Lib.Data.DbUtility.DataFeature;

/// <summary>
/// 雪花算法ID特习特征
/// </summary>
public record SnowflakeDocMetadata(
    string Type,
    string Example
    ) ;
