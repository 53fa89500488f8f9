/*
 * Gives five relations between the Shi and Ying lines, each named by which side acts, plus BiHe.
 */
namespace RenreTix.Core.Domain;

/// <summary>世爻と応爻の生克関係。</summary>
public enum ShiYingRelation
{
    ShiGeneratesYing,  // 世生応
    YingGeneratesShi,  // 応生世
    ShiOvercomesYing,  // 世克応
    YingOvercomesShi,  // 応克世
    BiHe,              // 比和
}
