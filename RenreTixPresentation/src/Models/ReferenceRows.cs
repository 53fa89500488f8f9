namespace RenreTix.Presentation.Models;

/// <summary>納甲「上卦／下卦」表 1 行。</summary>
public sealed record NajiaRow(
    string Trigram,
    string Pos1,
    string Pos2,
    string Pos3,
    string Pos4,
    string Pos5,
    string Pos6);

/// <summary>64 卦の宮・世代・世応（六爻対応表 UI 用）。</summary>
public sealed record PalaceRow(
    string No,
    string Name,
    string Reading,
    string Palace,
    string Generation,
    string ShiYing,
    string Special);

/// <summary>旬空 12 行。</summary>
public sealed record XunKongRow(string Xun, string Range, string Kong);

/// <summary>納音などのラベルと値。</summary>
public sealed record LookupRow(string Label, string Value);

/// <summary>用途別の用神・原神・忌神・仇神と備考。</summary>
public sealed record YongTableRow(
    string Purpose,
    string Yong,
    string Yuan,
    string Ji,
    string Chou,
    string Note);

/// <summary>旺・相・休・囚・死。</summary>
public sealed record WangShuaiTableRow(
    string MonthElement,
    string Wood,
    string Fire,
    string Earth,
    string Metal,
    string Water);
