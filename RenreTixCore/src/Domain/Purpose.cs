/*
 * Lists the question topics a reading may address, with health split by whose health is asked
 * about and weather split by kind.
 */
namespace RenreTix.Core.Domain;

/// <summary>目的（何を知りたいか）。用神の取り方が変わる。</summary>
public enum Purpose
{
    Fortune,       // 運勢
    Love,          // 恋愛
    Work,          // 仕事・就職・転職
    Exam,          // 受験
    Money,         // 商売・投資・為替
    /// <summary>
    /// Each health subject is its own member, so each one can map to its own rule.
    /// </summary>
    HealthSelf,
    HealthElder,   // 父母／目上
    HealthChild,
    HealthHusband,
    HealthWife,
    HealthSibling,
    LostItem,
    WeatherRain,
    WeatherClear,
    WeatherWind,
    WeatherThunder,
    Housing,       // 住宅
    Contract,      // 契約
    Child,         // 出産
    Lawsuit,       // 訴訟
    Travel,        // 旅行・外出
    Friend,        // 友人
    Compatibility, // 相性
}
