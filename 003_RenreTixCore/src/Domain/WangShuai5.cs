namespace RenreTix.Core.Domain;

/// <summary>
/// 旺相休囚死（5段）。
/// </summary>
public enum WangShuai5 { Wang, Xiang, Xiu, Qiu, Si }

/// <summary>旺衰（3段：旺・平・弱）。</summary>
public enum WangShuai3 { Wang, Ping, Ruo }
