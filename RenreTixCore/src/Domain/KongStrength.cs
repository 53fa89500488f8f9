/*
 * Defines two grades of void, strong and weak.
 */
namespace RenreTix.Core.Domain;

/// <summary>空亡の強弱。</summary>
public enum KongStrength
{
    Strong,  // 強空
    Weak,    // 弱空
}
