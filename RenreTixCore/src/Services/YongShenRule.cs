using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>用神（Core_仕様.md §3.2）。</summary>
public sealed record YongShenRule(
    Purpose Purpose, string Label, YongMode Mode,
    Relative? RelativeMale, Relative? RelativeFemale, string Aux);
