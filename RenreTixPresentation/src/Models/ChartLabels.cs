/*
 * Supplies the short Japanese display strings for the reading chart: fixed line and weekday names,
 * kanji numerals for 1–39 that KanjiMonth and KanjiDay build on, a heading prefix rule, one- or
 * two-character marks per timing kind, and bar ratios for the three strength levels. KanjiOrdinal
 * writes 23 as 二十三 and 30 as 三十 with no trailing digit, while 0 or 40 stay as Arabic numerals. In
 * TimingMark, Chong picks its mark from ruleId and ChuYue from the unit. LevelRatio
 * gives 0.25 to any level other than Wang or Ping.
 */
using System;
using System.Collections.Generic;
using RenreTix.Core.Domain;

namespace RenreTix.Presentation.Models;

/// <summary>
/// 鑑定チャートの表示ラベル。
/// 純粋な表現語はここ（Presentation）に置く。
/// </summary>
public static class ChartLabels
{
    /// <summary>六爻の行名。初爻から上爻の順。</summary>
    public static readonly IReadOnlyList<string> LineNames = new[] { "初爻", "二爻", "三爻", "四爻", "五爻", "上爻" };

    /// <summary>曜日の一文字表記。日曜から土曜の順。</summary>
    public static readonly IReadOnlyList<string> Weekdays = new[] { "日", "月", "火", "水", "木", "金", "土" };

    /// <summary>
    /// 1〜39 を漢数字で返す。範囲外はアラビア数字のまま。
    /// </summary>
    public static string KanjiOrdinal(int n) => n switch
    {
        >= 1 and <= 9 => "一二三四五六七八九"[n - 1].ToString(),
        10 => "十",
        >= 11 and < 20 => "十" + "一二三四五六七八九"[n - 11],
        >= 20 and < 40 => "一二三四五六七八九"[n / 10 - 1] + "十" + (n % 10 == 0 ? "" : "一二三四五六七八九"[n % 10 - 1].ToString()),
        _ => n.ToString(),
    };

    /// <summary>暦月の漢数字表記（例：「六月」）。</summary>
    public static string KanjiMonth(int month) => KanjiOrdinal(month) + "月";

    /// <summary>日付の漢数字表記（例：「六月十三日」）。</summary>
    public static string KanjiDay(System.DateTime date) => KanjiOrdinal(date.Month) + "月" + KanjiOrdinal(date.Day) + "日";

    /// <summary>
    /// 見出しの前置き。値が空なら前置きだけ、値の先頭が日本語なら値だけ、
    /// それ以外は前置きと値を空白でつなぐ。
    /// </summary>
    public static string Lead(string? value, string prefix)
    {
        // Null becomes empty, and trimming means a value of only spaces also falls back to the
        // bare prefix.
        var v = (value ?? "").Trim();
        if (v.Length == 0) return prefix;
        // Only the first character decides: 仕事運 with prefix 問 stays 仕事運, while Q1 becomes 問 Q1.
        return IsJapaneseLead(v[0]) ? v : prefix + " " + v;
    }

    /// <summary>行頭が日本語（記号・平仮名・片仮名・漢字・全角）かどうか（ラベル整流の先頭字判定の共通形）。</summary>
    public static bool IsJapaneseLead(char c)
        => c is (>= '\u3000' and <= '\u30ff') or (>= '\u3400' and <= '\u4dbf')
            or (>= '\u4e00' and <= '\ufaff') or (>= '\uff00' and <= '\uffef');

    /// <summary>応期の種別を示す短い記号。</summary>
    public static string TimingMark(TimingKind kind, TimingUnit unit, string? ruleId = null) => kind switch
    {
        TimingKind.Zhi => "値",
        TimingKind.Chong => ruleId == "YQ25" ? "原冲" : ruleId == "YQ22" ? "克冲" : "冲",
        TimingKind.He => "合",
        TimingKind.Tian => "填",
        TimingKind.Mu => "墓",
        TimingKind.Sheng => "生",
        TimingKind.Wang => "旺",
        TimingKind.KaiMu => "開墓",
        TimingKind.KaiHe => "開冲",
        TimingKind.ChuXun => "出旬",
        TimingKind.ChuYue => unit == TimingUnit.Month ? "出月" : "出旬",
        _ => "候補",
    };

    /// <summary>旺衰3段の表示比率。</summary>
    public static double LevelRatio(WangShuai3 level)
        => level == WangShuai3.Wang ? 1.0 : level == WangShuai3.Ping ? 0.6 : 0.25;
}
