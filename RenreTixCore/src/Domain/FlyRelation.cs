/*
 * Gives five relations between the fly and hidden spirits: four name which side generates or
 * overcomes the other, and BiHe names the remaining case.
 */
namespace RenreTix.Core.Domain;

/// <summary>飛神と伏神の生克関係。</summary>
public enum FlyRelation
{
    FlyGeneratesHidden,  // 飛生伏
    HiddenGeneratesFly,  // 伏生飛
    FlyOvercomesHidden,  // 飛克伏
    HiddenOvercomesFly,  // 伏克飛
    BiHe,                // 比和
}
