namespace RenreTix.Core.Domain;

/// <summary>
/// 旺相休囚死（5段）。
/// </summary>
public enum WangShuai5 { Wang, Xiang, Xiu, Qiu, Si }
