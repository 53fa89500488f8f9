/*
 * Immutable value holding one chart's chosen line lists, tagged with purpose and gender, whose
 * first 用 entry is exposed as the primary line.
 */
using FortuneKit.Domain;
using System.Collections.Generic;

namespace RenreTix.Core.Domain;

/// <summary>
/// 用神 set: the 用, 原, 忌 and 仇 lists together with the
/// rationale for the selection.
/// </summary>
public sealed record YongShenSet(
    Purpose                     Purpose,
    Gender                      Gender,
    bool                        UsesShi,
    Relative                    YongRelative,
    IReadOnlyList<YongRef>      Yong,
    IReadOnlyList<YongRef>      Yuan,
    IReadOnlyList<YongRef>      Ji,
    IReadOnlyList<YongRef>      Chou,
    IReadOnlyList<RationaleItem> SelectionRationale)
{
    /// <summary>
    /// Primary depends on list order and is null when Yong is empty, so callers must handle that
    /// case.
    /// </summary>
    public YongRef? Primary => Yong.Count > 0 ? Yong[0] : null;
}
