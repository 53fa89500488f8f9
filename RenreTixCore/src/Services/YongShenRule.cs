using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>用神の取り方（占的ごと）。</summary>
public sealed record YongShenRule(
    Purpose Purpose, string Label, YongMode Mode,
    Relative? RelativeMale, Relative? RelativeFemale, string Aux);
