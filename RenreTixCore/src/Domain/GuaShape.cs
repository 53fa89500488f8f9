using System.Collections.Generic;

namespace RenreTix.Core.Domain;

/// <summary>
/// Classical structure of a 卦.
/// </summary>
public sealed record GuaShape(
    bool                   FanYinGua,
    bool                   FuYinGua,
    IReadOnlyList<int>     FanYinYao,
    IReadOnlyList<int>     FuYinYao,
    bool                   DuFa,
    int?                   DuFaPos,
    bool                   DuJing,
    int?                   DuJingPos,
    GuaTransform           Transform,
    IReadOnlyList<TripleCombo> SanHe,
    int                    MovingCount);
