using System;
using System.Collections.Generic;

namespace RenreTix.Application.Operations;

/// <summary>1 日分の行 —— 日柱・空亡・月支・節気注記と印を持つ。</summary>
public sealed record BramerelTakujitsuDayRow(
    DateOnly Date,
    string Weekday,
    string DayPillar,
    string XunKong,
    string MonthBranch,
    string TermNote,
    bool InHorizon,
    IReadOnlyList<string> Marks);

/// <summary>吉日候補 1 件。出所は SourceLabel、根拠は Basis に持つ。</summary>
public sealed record BramerelTakujitsuCandidateRow(string DateLabel, string KindLabel, string SourceLabel, string Basis);

/// <summary>候補の種類別件数。</summary>
public sealed record BramerelTakujitsuKindCount(string KindLabel, int Count);

/// <summary>択日レポートの表示契約。ラベルは表示用に読み替え済みの文字列。</summary>
public sealed record BramerelTakujitsuReportContent(
    DateOnly From,
    DateOnly To,
    int Days,
    string SubjectName,
    string PurposeLabel,
    string HexagramLine,
    string YongLine,
    string ProfileName,
    DateOnly HorizonFrom,
    DateOnly HorizonTo,
    bool HasYong,
    IReadOnlyList<BramerelTakujitsuDayRow> Rows,
    IReadOnlyList<BramerelTakujitsuCandidateRow> DayCandidates,
    IReadOnlyList<BramerelTakujitsuCandidateRow> MonthCandidates,
    IReadOnlyList<BramerelTakujitsuKindCount> KindCounts);
