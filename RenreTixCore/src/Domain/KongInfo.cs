namespace RenreTix.Core.Domain;

/// <summary>
/// 空亡信息。
/// </summary>
/// <param name="IsXunKong">旬空标记；</param>
/// <param name="Strength">空亡强度；</param>
/// <param name="IsChongKong">是否冲空；</param>
/// <param name="IsTianShi">是否为天使；</param>
public sealed record KongInfo(
    bool IsXunKong,           // 旬空标记
    KongStrength? Strength,   // 空亡强度
    bool IsChongKong,         // 是否冲空
    bool IsTianShi            // 是否为天使
);
