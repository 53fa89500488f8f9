using FortuneKit.Domain;
using System.Collections.Generic;

namespace RenreTix.Core.Domain;

/// <summary>A 三合局 and the element it forms.</summary>
public sealed record TripleCombo(
    Element                Element,
    IReadOnlyList<Branch>  Branches,
    IReadOnlyList<Branch>  Present,
    Branch?                Missing,
    bool                   IsComplete);
