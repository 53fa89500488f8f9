/*
 * Lists the kinds of timing forecast and whether a forecast counts in days or in months.
 */
namespace RenreTix.Core.Domain;

/// <summary>応期の種別。</summary>
public enum TimingKind
{
    Zhi,     // 値
    Chong,   // 沖
    He,      // 合
    Tian,    // 填
    Mu,      // 墓
    Sheng,   // 生
    Wang,    // 旺
    KaiMu,
    KaiHe,
    ChuXun,  // 出旬
    ChuYue,  // 出月
}

/// <summary>応期の単位。</summary>
public enum TimingUnit
{
    Day,
    Month,
}
