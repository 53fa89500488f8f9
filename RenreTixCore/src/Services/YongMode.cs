/*
 * Defines three ways to choose the use spirit: from the Shi line, from a relative, or from gender.
 */
namespace RenreTix.Core.Services;

/// <summary>用神の取り方。</summary>
public enum YongMode
{
    Shi,       // 世爻
    Relative,  // 六親
    Gender,    // 性別で決める
}
