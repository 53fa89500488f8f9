/*
 * Turns the reading and compatibility data held by the presenter and document objects into
 * self-contained SVG markup strings, with one public method per chart; Build returns the board,
 * gauge, calendar and optional compatibility chart in that fixed order. Each chart method works
 * the same way: it works out the canvas height from the number of rows and wrapped note lines,
 * opens the canvas with Open, appends elements from the small helpers T, Rect, HLine, YaoBar and
 * Arrow, and then closes the svg tag. No state is shared between calls, and every coordinate is an
 * absolute pixel in the viewBox. All numbers go through F, so the output does not depend on the
 * current culture.
 */
using System.Globalization;
using System.Text;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Models;
using FortuneKit.Domain;

namespace RenreTix.Presentation.ViewModels;

/// <summary>
/// チャートを SVG 文字列で描く。HTML に埋め込めばそのまま表示でき、書き出しても同じ見た目になる。
/// 受け取ったものを文字列にするだけで、不在の意味づけはしない（断定にならない文言を持ち込まない）。
/// </summary>
public static class BramerelChartSvgBuilder
{
    /// <summary>
    /// Palette shared by every chart: Ink for main text and yao bars, Sub for secondary text and
    /// tick marks, Line and Faint for borders and gauge tracks, Shade for highlighted cells, Accent
    /// for emphasis, and White for the background.
    /// </summary>
    private const string Ink = "#1A1410";
    private const string Sub = "#555555";
    private const string Line = "#CCCCCC";
    private const string Faint = "#E4E4E4";
    private const string Shade = "#EFEFEF";
    private const string Accent = "#1F2A30";
    private const string White = "#FFFFFF";

    /// <summary>
    /// 参考書式の図 4 枚（六爻盤／用神ゲージ／応期カレンダー／相性図）。
    /// 相性図は相性読解が無いときは空文字列（相性節を組まない）。
    /// </summary>
    public static IReadOnlyList<string> Build(
        ChartPresenter presenter,
        BramerelCompatibilityDocument? compat = null) =>
        [
            SixLinesBoardSvg(presenter),
            YongShenGaugeSvg(presenter),
            TimingCalendarSvg(presenter),
            compat is null ? "" : CompatibilitySvg(compat),
        ];

    /// <summary>六爻盤：本卦と変卦を左右に並べる。</summary>
    public static string SixLinesBoardSvg(ChartPresenter p)
    {
        var h = p.Document.Hexagram;
        var notes = new List<string>
        {
            "世＝世爻　応＝応爻　動＝動爻。旬空・月破・日破・暗動は事実の印であり、吉凶の断定ではありません。",
        };
        // The profile line is wrapped at 70 characters, so it may add several note lines, and each
        // note line adds 18 px to the canvas height.
        notes.AddRange(Wrap(p.ProfileLine, 70));
        notes.Add(p.RulesetLine);
        var noteTop = 498d;
        // Notes start just below the panels, which end at y 498; for example, three note lines
        // give a height of 498 + 54 + 12 = 564.
        var height = noteTop + (notes.Count * 18) + 12;

        var sb = Open(960, height);
        // A null ChangedName selects the static-hexagram wording in the title; otherwise the
        // changed hexagram's name follows the arrow.
        sb.Append(T(16, 28, 15, Ink, $"六爻盤（本卦 {h.PrimaryName}" + (h.ChangedName is null ? "・静卦）" : $" → 変卦 {h.ChangedName}）"), bold: true));
        sb.Append(T(16, 50, 11, Ink, p.HeaderLine));
        sb.Append(T(16, 69, 11, Ink, p.PillarsLine));
        sb.Append(T(16, 88, 11, Ink, p.MonthDayLine));
        sb.Append(T(16, 107, 11, Sub, p.MovingLine));

        // Left panel (568 px wide) holds the primary hexagram and right panel (348 px) the changed
        // one; both run from y 118 to 498.
        sb.Append(Rect(16, 118, 568, 380, White, Line));
        sb.Append(Rect(596, 118, 348, 380, White, Line));
        sb.Append(T(26, 138, 12.5, Ink, $"本卦 {h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）", bold: true));
        sb.Append(T(606, 138, 12.5, Ink, h.ChangedName is null ? "変卦なし" : "変卦 " + h.ChangedName, bold: true));

        var lines = p.BoardLines;
        var changed = p.BoardChangedLines;
        // Exactly six rows are read from BoardLines, so it must hold at least six entries; they
        // are drawn top to bottom in list order, 54 px apart, so the last row's top is 418 and its
        // highlight ends at 466.
        for (var i = 0; i < 6; i++)
        {
            var top = 148 + (i * 54);
            var cy = top + 20;
            var l = lines[i];

            // Separators go only between rows, never above the first.
            if (i > 0)
            {
                sb.Append(HLine(16, 584, top - 4, Faint));
            }
            // The 世 row gets a shaded box with a solid accent border and the 応 row a dashed
            // unfilled box, so the two stand apart without colour alone.
            if (l.ShiYingMark == "世")
            {
                sb.Append(Rect(18, top - 2, 564, 50, Shade, Accent, 1.4));
            }
            else if (l.ShiYingMark == "応")
            {
                sb.Append(Rect(18, top - 2, 564, 50, "none", Sub, 1, "5 3"));
            }

            sb.Append(T(26, cy + 4, 11, Sub, l.PosLabel));
            // The yao bar sits at x 70 and the moving-line marker at x 186 just to its right, so
            // the two never overlap for the 96 px bar.
            sb.Append(YaoBar(70, cy, 96, l.IsYang));
            if (l.IsMoving)
            {
                sb.Append($"<circle cx='186' cy='{F(cy)}' r='10' fill='{White}' stroke='{Accent}' stroke-width='1.6'/>");
                sb.Append(T(186, cy + 3.5, 10, Accent, "動", anchor: "middle", bold: true));
            }
            // Only the last character of BranchElement is appended after the GanZhi; an empty
            // value appends nothing instead of failing on the range.
            var branch = l.BranchElement.Length > 0 ? l.BranchElement[^1..] : "";
            var star = l.ShiYingMark.Length > 0 ? l.ShiYingMark + " " : "";
            // The 世 or 応 mark, when present, prefixes the label and is followed by a space; only
            // the 世 row is bold.
            sb.Append(T(208, cy + 4, 13, Ink, $"{star}{l.Relative} {l.GanZhi}{branch}", bold: l.ShiYingMark == "世"));
            if (!string.IsNullOrWhiteSpace(l.HiddenText))
            {
                sb.Append(T(208, cy + 21, 9.5, Sub, "伏神 " + l.HiddenText));
            }
            sb.Append(T(360, cy + 4, 12, Ink, l.Beast));
            sb.Append(T(412, cy + 4, 10.5, Ink, l.FlagsText));

            // The changed column is drawn only when exactly six changed lines are supplied; any
            // other count is treated as no changed hexagram.
            if (changed.Count == 6)
            {
                var c = changed[i];
                var cbranch = c.BranchElement.Length > 0 ? c.BranchElement[^1..] : "";
                sb.Append(YaoBar(606, cy, 96, c.YinYangLabel == "陽"));
                sb.Append(T(720, cy + 4, 12.5, Ink, $"{c.Relative} {c.GanZhi}{cbranch}"));
                // Relation text is shown only for moving changed lines and is cut to 16 characters
                // plus an ellipsis to fit the narrow right panel.
                if (c.IsMoving && !string.IsNullOrWhiteSpace(c.RelationsText))
                {
                    sb.Append(T(720, cy + 21, 9.5, Sub, Trunc(c.RelationsText, 16)));
                }
                // Empty entries are filtered out before joining, so a line with only one of the
                // two flags shows no stray separator.
                var flags = string.Join("・", new[] { c.IsKong ? "旬空" : "", c.IsYueBreak ? "月破" : "" }.Where(x => x.Length > 0));
                sb.Append(T(850, cy + 4, 10.5, Ink, flags));
            }
        }
        // Same condition as above, inverted, so exactly one of the changed column or this
        // placeholder is drawn.
        if (changed.Count != 6)
        {
            sb.Append(T(770, 310, 13, Sub, "静卦のため変卦はありません", anchor: "middle"));
        }

        var y = noteTop + 18;
        foreach (var line in notes)
        {
            // The fixed legend line is recognised by its prefix and drawn in Ink; the wrapped
            // profile and ruleset lines are drawn in Sub.
            sb.Append(T(16, y, 10.5, line.StartsWith("世＝", StringComparison.Ordinal) ? Ink : Sub, line));
            y += 18;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // 爻：陽＝通し線、陰＝中が切れた線。
    private static string YaoBar(double x, double cy, double w, bool yang)
    {
        // Both forms are 12 px tall and centred on cy; the yin form is two 40 px pieces at the
        // ends of w, so with w = 96 the middle gap is 16 px.
        if (yang)
        {
            return $"<rect x='{F(x)}' y='{F(cy - 6)}' width='{F(w)}' height='12' fill='{Ink}'/>";
        }
        return $"<rect x='{F(x)}' y='{F(cy - 6)}' width='{F(40)}' height='12' fill='{Ink}'/>" +
               $"<rect x='{F(x + w - 40)}' y='{F(cy - 6)}' width='{F(40)}' height='12' fill='{Ink}'/>";
    }

    /// <summary>用神ゲージ：一行ずつ縦積み（弱／平／旺の目盛り）。</summary>
    public static string YongShenGaugeSvg(ChartPresenter p)
    {
        var bars = p.GaugeBars;
        // Each bar takes an 86 px band below a 76 px header, plus 70 px for the closing notes; two
        // bars give 76 + 172 + 70 = 318.
        var height = 76 + (bars.Count * 86) + 70;

        var sb = Open(900, height);
        sb.Append(T(20, 28, 15, Ink, $"用神の力（占的：{p.Document.Header.PurposeLabel}）", bold: true));
        sb.Append(T(20, 50, 11, Ink, p.YongLine));
        for (var i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            var top = 76 + (i * 86);
            if (i > 0)
            {
                sb.Append(HLine(16, 884, top - 6, Faint));
            }
            sb.Append(T(20, top + 20, 13.5, Ink, b.RoleLabel, bold: true));
            sb.Append(T(20, top + 40, 11, Sub, b.SubjectLabel));
            // The grey track is always 340 px wide; the filled part drawn over it scales by Ratio,
            // so Ratio is expected to fall between 0 and 1.
            sb.Append(Rect(232, top + 6, 340, 16, Faint, Line));
            if (!b.IsAbsent)
            {
                // Ratio 0.99 or more uses Accent, 0.5 up to that a mid grey, and below 0.5 a light
                // grey; for example, 0.6 draws a 204 px mid-grey bar.
                var fill = b.Ratio >= 0.99 ? Accent : (b.Ratio >= 0.5 ? "#606060" : "#A3A3A3");
                sb.Append(Rect(232, top + 6, 340 * b.Ratio, 16, fill, fill));
                sb.Append(T(584, top + 20, 13, Ink, $"{b.LevelLabel}（月令：{b.Level5Label}）", bold: true));
            }
            else
            {
                sb.Append(T(584, top + 20, 12, Sub, "該当なし"));
            }
            // Tick marks sit at 25%, 60% and 100% of the track, that is at x 317, 436 and 572,
            // matching the ratios used for the three strength labels elsewhere in this class.
            foreach (var (mark, label) in new[] { (0.25, "弱"), (0.6, "平"), (1.0, "旺") })
            {
                var mx = 232 + (340 * mark);
                sb.Append($"<line x1='{F(mx)}' y1='{F(top + 22)}' x2='{F(mx)}' y2='{F(top + 27)}' stroke='{Sub}' stroke-width='1'/>");
                sb.Append(T(mx, top + 38, 9, Sub, label, "middle"));
            }
            if (b.Flags.Count > 0)
            {
                sb.Append(T(584, top + 40, 10.5, Ink, string.Join("・", b.Flags)));
            }
            if (b.Factors.Count > 0)
            {
                var fy = top + 54;
                // Factors are wrapped at 52 characters and only the first two lines are drawn, so
                // any further text is silently dropped to keep within the 86 px band.
                foreach (var line in Wrap("根拠 " + string.Join("／", b.Factors), 52).Take(2))
                {
                    sb.Append(T(232, fy, 10, Sub, line));
                    fy += 14;
                }
            }
        }
        // Notes begin 12 px below the last bar band and use the 70 px reserved in the height.
        var ny = 76 + (bars.Count * 86) + 12;
        foreach (var note in Wrap("目盛りは弱・平・旺の三段です。旺衰は月令・日辰・動変・空破の事実を集計した見立てで、吉凶の断定ではありません。", 60))
        {
            sb.Append(T(20, ny, 10.5, Sub, note));
            ny += 16;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>応期カレンダー：7 列の月間イメージ。立卦日から六十日。応期候補のある日は囲む。</summary>
    public static string TimingCalendarSvg(ChartPresenter p)
    {
        var cells = p.CalendarCells;
        // Reads the first cell, so at least one cell is required; DayOfWeek gives Sunday as 0, so
        // the first date's weekday becomes its column and column 0 is Sunday.
        var firstOffset = (int)cells[0].Date.DayOfWeek;
        // Integer ceiling of (offset + cells) / 7; for example, 60 cells starting on a Wednesday
        // (offset 3) need (3 + 60 + 6) / 7 = 9 rows.
        var rows = (firstOffset + cells.Count + 6) / 7;
        var dayCount = p.DayTiming.Count;
        var monthTiming = p.MonthTiming;
        var notes = new List<string>();
        notes.AddRange(Wrap("値＝用神の支と同じ日　冲＝用神を冲する日　原冲＝原神が冲される日　克冲＝克神が冲される日　合＝用神と合する日　填＝旬空を填める日　出旬＝旬が明ける日　墓＝入墓の日　開墓・開冲＝墓庫が開く日", 80));
        if (monthTiming.Count > 0)
        {
            // At most six month candidates are listed as notes, while the count on the summary
            // line still reports all of them.
            foreach (var m in monthTiming.Take(6))
            {
                notes.Add($"月候補 {m.KindLabel}　{m.DateLabel}　{m.SourceLabel}");
            }
        }
        notes.Add("応期は用神や動爻が力を得る日・月の候補です。その日に出来事が起こると断定するものではありません。");

        const double top = 140;
        // 140 px of header, 62 px per week row, then 17 px per note line; nine rows and four notes
        // give 140 + 558 + 16 + 68 + 8 = 790.
        var height = top + (rows * 62) + 16 + (notes.Count * 17) + 8;
        var sb = Open(928, height);
        sb.Append(T(16, 28, 15, Ink, "応期カレンダー（立卦日から六十日）", bold: true));
        sb.Append(T(16, 50, 11, Ink, p.YongLine));
        sb.Append(T(16, 70, 11, Ink, $"候補 日の候補 {dayCount} 件　月の候補 {monthTiming.Count} 件"));
        sb.Append(T(16, 90, 11, Sub, p.MonthDayLine));
        // Header labels are read from ChartLabels.Weekdays by the same index as the cell columns,
        // so that list has to follow the DayOfWeek order.
        for (var c = 0; c < 7; c++)
        {
            var x = 16 + (c * 128);
            sb.Append(Rect(x, 118, 128, 22, Shade, Line));
            sb.Append(T(x + 64, 133, 11, Ink, ChartLabels.Weekdays[c], anchor: "middle", bold: true));
        }
        foreach (var cell in cells)
        {
            // The cell Index is added to the first-day offset, so cells fall into week rows in
            // date order without a real month grid; Index is expected to count from zero.
            var seq = firstOffset + cell.Index;
            var col = seq % 7;
            var bandRow = seq / 7;
            var x = 16 + (col * 128);
            var y = top + (bandRow * 62);
            // A cell with any mark gets the shaded, thick accent frame, and its marks are printed
            // on the bottom line of the cell.
            var has = cell.Marks.Length > 0;
            sb.Append(has
                ? Rect(x, y, 128, 62, Shade, Accent, 1.6)
                : Rect(x, y, 128, 62, White, Line));
            sb.Append(T(x + 6, y + 16, 10, Sub, cell.DateLabel));
            if (cell.IsCastDay)
            {
                // The cast-day label is right-aligned 6 px inside the cell's right edge so it
                // never collides with the date label on the left.
                sb.Append(T(x + 128 - 6, y + 16, 9, Accent, "起卦日", anchor: "end", bold: true));
            }
            sb.Append(T(x + 6, y + 36, 13, Ink, cell.Pillar, bold: true));
            if (has)
            {
                sb.Append(T(x + 6, y + 54, 11.5, Accent, cell.Marks, bold: true));
            }
        }
        // Notes start 18 px below the last week row; month-candidate notes are told apart by their
        // prefix and drawn in Ink.
        var ny = top + (rows * 62) + 18;
        foreach (var note in notes)
        {
            sb.Append(T(16, ny, 10.5, note.StartsWith("月候補", StringComparison.Ordinal) ? Ink : Sub, note));
            ny += 17;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// 相性図：世応（占う方／お相手）の関係、各人の世／応爻の旺衰、
    /// テーマ別の割合ゲージと得点。
    /// 数値・旺衰は事実の写し・事実の集計のみ（点数は “独自指標” と明記、断定にならない文言）。
    /// </summary>
    public static string CompatibilitySvg(BramerelCompatibilityDocument doc)
    {
        var h = doc.Hexagram;
        var facts = doc.Facts;
        var shi = doc.Subject.PersonA;
        var ying = doc.Subject.PersonB;
        // Positions are clamped to 1–6 before the zero-based lookup, so an out-of-range position
        // reads the nearest end line instead of throwing.
        var shiLine = doc.Lines[Math.Clamp(facts.ShiPos, 1, 6) - 1];
        var yingLine = doc.Lines[Math.Clamp(facts.YingPos, 1, 6) - 1];

        var notes = Wrap(
            "注 点数は世応の生剋・合冲・旺衰を加減点した本ソフト独自の指標で、相性の良し悪しを断定するものではありません。", 46)
            .ToList();
        // Fixed 236 px for the two person boxes and the heading, 34 px per theme score and 17 px
        // per note; three scores and two notes give 396.
        var height = 236 + (doc.Scores.Count * 34) + 14 + (notes.Count * 17) + 10;

        var sb = Open(760, height);

        // Local function that writes into the shared builder; the two calls place the 250 px boxes
        // at x 20 and x 490, leaving the gap from 270 to 490 for the relation line.
        void Person(double x, string who, string name, BramerelLineRow line, WangShuai3 level, Gender gender)
        {
            sb.Append(Rect(x, 68, 250, 112, White, Accent, 1.6));
            sb.Append(T(x + 12, 92, 13.5, Ink, ChartLabels.Lead(name, "お名前"), bold: true));
            sb.Append(T(x + 12, 112, 11, Sub, who));
            var branch = line.BranchElement.Length > 0 ? line.BranchElement[^1..] : "";
            sb.Append(T(x + 12, 134, 12, Ink, $"{line.ShiYingMark} {line.Relative} {line.GanZhi}{branch}"));
            sb.Append(T(x + 12, 154, 10.5, Sub, "旺衰 " + BramerelGlyphs.Kanji(level) + "　性別 " + RationaleLabels.GenderLabel(gender)));
            sb.Append(T(x + 12, 170, 10, Sub, line.PosLabel + (string.IsNullOrWhiteSpace(line.FlagsText) ? "" : "　" + line.FlagsText)));
        }

        sb.Append(T(20, 28, 15, Ink, "相性図（世応の関係）", bold: true));
        sb.Append(T(20, 50, 11, Sub, $"本卦 {h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）　{doc.ShiYingLabel}"));
        Person(20, "占う方（世爻）", shi.DisplayName, shiLine, facts.ShiLevel, shi.Gender);
        Person(490, "お相手（応爻）", ying.DisplayName, yingLine, facts.YingLevel, ying.Gender);

        // 関係の線（世応の五行関係）。
        var lineMk = facts.ElementRelation is ShiYingRelation.ShiGeneratesYing or ShiYingRelation.YingGeneratesShi
            ? " stroke-dasharray='6 4'" : "";
        var fromShi = facts.ElementRelation is ShiYingRelation.ShiGeneratesYing or ShiYingRelation.ShiOvercomesYing;
        var fromYing = facts.ElementRelation is ShiYingRelation.YingGeneratesShi or ShiYingRelation.YingOvercomesShi;
        sb.Append($"<line x1='278' y1='112' x2='482' y2='112' stroke='{Accent}' stroke-width='1.8'{lineMk}/>");
        // The head at x 482 points toward the other person and the head at x 278 toward the person
        // placed first; when the relation marks neither direction, both heads are drawn.
        if (fromShi || !fromYing)
        {
            sb.Append($"<path d='M 474 106 L 482 112 L 474 118' fill='none' stroke='{Accent}' stroke-width='1.8'/>");
        }
        if (fromYing || !fromShi)
        {
            sb.Append($"<path d='M 286 106 L 278 112 L 286 118' fill='none' stroke='{Accent}' stroke-width='1.8'/>");
        }
        sb.Append(T(380, 100, 12.5, Accent, doc.ShiYingLabel, anchor: "middle", bold: true));
        // Either label may be empty; T then emits nothing, so a missing relation leaves the centre
        // line bare.
        var harmony = facts.BranchHe ? "世応は六合の関係" : (facts.BranchChong ? "世応は六冲の関係" : "");
        sb.Append(T(380, 136, 11, Ink, harmony, anchor: "middle"));
        sb.Append(T(380, 154, 10.5, Sub, h.IsLiuHe ? "六合卦" : (h.IsLiuChong ? "六冲卦" : ""), anchor: "middle"));

        // テーマ別の割合ゲージ。
        sb.Append(T(20, 206, 12.5, Ink, "テーマ別スコア（独自指標）", bold: true));
        var sy = 228d;
        foreach (var score in doc.Scores)
        {
            sb.Append(T(20, sy + 14, 12, Ink, score.ThemeLabel));
            sb.Append(Rect(110, sy + 2, 450, 16, Faint, Line));
            // Scores are read on a 0–100 scale and clamped; for example, 72 gives 0.72, which is
            // at least 0.65 and so draws a 324 px accent bar.
            var ratio = Math.Clamp(score.Score / 100.0, 0, 1);
            var fill = ratio >= 0.65 ? Accent : (ratio >= 0.4 ? "#606060" : "#A3A3A3");
            sb.Append(Rect(110, sy + 2, 450 * ratio, 16, fill, Line));
            sb.Append(T(574, sy + 15, 11.5, Ink, $"得点 {score.Score}　{score.BandLabel}"));
            sy += 34;
        }

        var ny = sy + 4;
        foreach (var note in notes)
        {
            sb.Append(T(20, ny + 10, 10.5, Sub, note));
            ny += 17;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>六親生剋サイクル図。五つの六親を五角形に並べ、相生と相剋の向きを矢印で示す。</summary>
    public static string YongCycleSvg(BramerelCycleModel model)
    {
        // An empty model returns the short placeholder canvas instead of a pentagon.
        if (model.IsEmpty)
        {
            return EmptySvg("六親生剋サイクル図は鑑定実行後に表示されます。");
        }
        var nodes = model.Nodes;
        var pos = new (double X, double Y)[nodes.Count];
        for (var i = 0; i < nodes.Count; i++)
        {
            // Node i is placed at −90° + 72°·i on a 182 px circle around (340, 305), so node 0
            // sits at the top (340, 123) and the rest follow clockwise.
            var angle = (-90d + (72d * i)) * Math.PI / 180d;
            pos[i] = (340 + (182 * Math.Cos(angle)), 305 + (182 * Math.Sin(angle)));
        }

        var sb = Open(680, 640);
        sb.Append(T(20, 28, 15, Ink, $"六親生剋サイクル図（占的：{model.PurposeLabel}）", bold: true));
        sb.Append(T(20, 50, 11, Sub, $"卦宮の五行は{model.PalaceElementLabel}。六親は卦宮の五行から見た各爻の五行で決まります。"));

        // 相剋（破線・細）：二つ先の六親へ向かう。
        for (var i = 0; i < nodes.Count; i++)
        {
            var from = pos[i];
            // Control arrows run to the node two steps ahead, and since they are drawn before the
            // generation arrows and the boxes, those are painted over them.
            var to = pos[(i + 2) % nodes.Count];
            var (x1, y1, x2, y2) = Trim(from, to, 146, 92, 6);
            sb.Append(Arrow(x1, y1, x2, y2, Sub, 1.4, "6 4"));
            // 「剋」の文字は線の始点寄りへ。
            var mx = x1 + ((x2 - x1) * 0.3);
            var my = y1 + ((y2 - y1) * 0.3);
            sb.Append(T(mx + 8, my - 4, 10.5, Sub, "剋"));
        }
        // 相生（実線・太）：生じる向き（自分 → 生じられる側）。
        for (var i = 0; i < nodes.Count; i++)
        {
            var from = pos[i];
            // Generation arrows run to the next node clockwise; both arrow kinds are trimmed to
            // the 146 × 92 node boxes plus a 6 px gap.
            var to = pos[(i + 1) % nodes.Count];
            var (x1, y1, x2, y2) = Trim(from, to, 146, 92, 6);
            sb.Append(Arrow(x1, y1, x2, y2, Accent, 2.0, null));
            var mx = (x1 + x2) / 2;
            var my = (y1 + y2) / 2;
            // 「生」は矢印の中点から外へずらす。
            var dx = mx - 340;
            var dy = my - 305;
            var len = Math.Sqrt((dx * dx) + (dy * dy));
            sb.Append(T(mx + ((dx / len) * 16), my + ((dy / len) * 16) + 4, 11.5, Accent, "生", anchor: "middle", bold: true));
        }

        // Boxes are drawn last so they cover any arrow ends that reach them.
        foreach (var (n, i) in nodes.Select((n, i) => (n, i)))
        {
            var c = pos[i];
            var width = 146.0;
            var height = 92.0;
            var x = c.X - (width / 2);
            var y = c.Y - (height / 2);
            var isYong = n.RoleLabel == "用神";
            var fill = isYong ? Accent : n.RoleLabel == "原神" ? Shade : White;
            var ink = isYong ? White : Ink;
            var sub = isYong ? "#D8D8D8" : Sub;
            // Stroke weight ranks the roles: the 用神 node 3.0, the 原神 node 2.6, any other labelled
            // node 1.8 and unlabelled nodes a thin 1.2 grey border.
            var stroke = isYong ? Accent : n.RoleLabel.Length > 0 ? Accent : Line;
            var strokeWidth = isYong ? 3.0 : n.RoleLabel == "原神" ? 2.6 : n.RoleLabel.Length > 0 ? 1.8 : 1.2;
            // 忌神＝破線枠、仇神＝点線枠（線種で役割を見分ける）。
            var dash = n.RoleLabel == "忌神" ? "7 4" : (n.RoleLabel == "仇神" ? "2 3" : null);
            sb.Append(Rect(x, y, width, height, fill, stroke, strokeWidth, dash));
            // An empty RoleLabel shows a fixed fallback label rather than leaving the top of the
            // box blank.
            var role = n.RoleLabel.Length > 0 ? n.RoleLabel : "用神が生ずる側";
            sb.Append(T(c.X, y + 17, 11, sub, role, anchor: "middle", bold: true));
            sb.Append(T(c.X, y + 39, 15.5, ink, n.RelativeLabel + "（" + n.ElementLabel + "）", anchor: "middle", bold: true));
            if (n.IsPresent)
            {
                sb.Append(T(c.X, y + 56, 10.5, sub, Trunc(string.Join("／", n.Placements), 14), anchor: "middle"));
                // 棒は旺・平・弱の三段。
                var ratio = n.Level3Label switch { "旺" => 1.0, "平" => 0.6, _ => 0.25 };
                var bx = c.X - 50;
                sb.Append(Rect(bx, y + 63, 100, 7, isYong ? "#4A5A63" : Faint, isYong ? "#4A5A63" : Line));
                // The filled bar is 100, 60 or 25 px of a 100 px track, and on the dark 用神 box the
                // colours are inverted so the bar stays visible.
                sb.Append(Rect(bx, y + 63, 100 * ratio, 7, isYong ? White : "#606060", isYong ? White : "#606060"));
                sb.Append(T(c.X, y + 84, 10.5, ink, $"{n.Level3Label}（月令：{n.Level5Label}）", anchor: "middle"));
            }
            else
            {
                sb.Append(T(c.X, y + 66, 11.5, sub, "卦に現れず", anchor: "middle"));
            }
        }

        // Fixed positions: four notes at 17 px spacing end at y 614 on the 640 px canvas.
        var ny = 563.0;
        List<string> notes =
        [
            "実線の矢印＝相生（生じる向き）　破線の矢印＝相剋（剋する向き）",
            "用神＝濃い箱　原神＝太い実線の枠　忌神＝破線の枠　仇神＝点線の枠",
            "棒は旺・平・弱の三段の旺衰。役割は用神の六親から決まり、位置と旺衰は",
            "本卦の六爻の結果を写したものです。吉凶の断定ではありません。",
        ];
        foreach (var note in notes)
        {
            sb.Append(T(20, ny, 11.5, Sub, note));
            ny += 17;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // 向きのある矢印（線＋実矢頭。破線は dash で指定）。
    private static string Arrow(double x1, double y1, double x2, double y2, string color, double width, string? dash)
    {
        // The line stops at the base of the 11 px head so a thick stroke does not poke past the
        // tip; the head is a triangle 10 px wide, offset along the perpendicular (−uy, ux).
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len = Math.Sqrt((dx * dx) + (dy * dy));
        var ux = dx / len;
        var uy = dy / len;
        const double head = 11;
        var bx = x2 - (ux * head);
        var by = y2 - (uy * head);
        var dashAttr = dash is null ? "" : $" stroke-dasharray='{dash}'";
        return $"<line x1='{F(x1)}' y1='{F(y1)}' x2='{F(bx)}' y2='{F(by)}' stroke='{color}' stroke-width='{F(width)}'{dashAttr}/>" +
               $"<polygon points='{F(x2)},{F(y2)} {F(bx - (uy * 5))},{F(by + (ux * 5))} {F(bx + (uy * 5))},{F(by - (ux * 5))}' fill='{color}'/>";
    }

    // 矩形枠に当たる手前まで線分を詰める。
    private static (double, double, double, double) Trim(
        (double X, double Y) a, (double X, double Y) b, double boxW, double boxH, double gap)
    {
        // Moves both ends inward by the distance at which the line leaves an axis-aligned box
        // centred on each point, plus gap; for a horizontal line ux is 1, so t = 73 + 6 = 79.
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len = Math.Sqrt((dx * dx) + (dy * dy));
        var ux = dx / len;
        var uy = dy / len;
        // An axis-parallel direction yields MaxValue for the other axis, so Math.Min picks the
        // finite limit and the division by a near-zero component is avoided.
        var tx = Math.Abs(ux) < 1e-9 ? double.MaxValue : (boxW / 2) / Math.Abs(ux);
        var ty = Math.Abs(uy) < 1e-9 ? double.MaxValue : (boxH / 2) / Math.Abs(uy);
        var t = Math.Min(tx, ty) + gap;
        return (a.X + (ux * t), a.Y + (uy * t), b.X - (ux * t), b.Y - (uy * t));
    }

    /// <summary>
    /// 年筮の旺衰チャート：各月の世爻（＋用神）の旺衰を棒で示す。
    /// 事実の写しのみで、吉凶の断定にならない文言。
    /// </summary>
    public static string FortuneYearSvg(BramerelFortuneDocument? f)
    {
        // A null document or an empty year returns the placeholder canvas.
        if (f is null || f.Year.Count == 0)
        {
            return EmptySvg("年筮は鑑定実行後に表示されます。");
        }
        var count = f.Year.Count;
        // Each month takes a 62 px column plus 24 px margins on both sides; twelve months give 48
        // + 744 = 792 px.
        var width = 48 + (62 * count);
        // When any month has a 用神 level, every column switches to the two-bar layout, even months
        // whose own 用神 level is missing.
        var legend = f.Year.Any(m => m.YongLevelLabel is not null);
        var sb = Open(width, 268);
        sb.Append(T(24, 28, 15, Ink, "年筮（十二か月の旺衰・独自指標）", bold: true));
        sb.Append(T(24, 50, 11, Sub,
            legend ? "濃い棒は世爻、薄い棒は用神です。月建が各爻に及ぼす旺衰を示します。"
                   : "棒は世爻です。月建が世爻に及ぼす旺衰を示します。"));
        sb.Append($"<line x1='{F(24)}' y1='{F(198)}' x2='{F(width - 24)}' y2='{F(198)}' stroke='{Sub}' stroke-width='1'/>");
        for (var i = 0; i < count; i++)
        {
            var row = f.Year[i];
            var cx = 24 + (i * 62) + 31;
            // Bars rise from the baseline at y 198 and reach at most 120 px; a broken month draws
            // 0.08 × 120 = 9.6 px and is labelled 破 instead of its level.
            var h = 120 * YearChartRatio(row.ShiLevelLabel, row.ShiBroken);
            var barW = legend ? 20d : 30d;
            // In the two-bar layout the 世 bar sits left of the column centre and the 用神 bar right
            // of it, with 2 px on each side; otherwise a single 30 px bar is centred.
            var barX = legend ? cx - barW - 2 : cx - (barW / 2);
            sb.Append(Rect(barX, 198 - h, barW, h, Accent, Accent));
            sb.Append(T(barX + (barW / 2), 198 - h - 5, 9.5, Ink,
                row.ShiBroken ? "破" : row.ShiLevelLabel, anchor: "middle"));
            if (legend && row.YongLevelLabel is not null)
            {
                var h2 = 120 * YearChartRatio(row.YongLevelLabel, row.YongBroken);
                sb.Append(Rect(cx + 2, 198 - h2, barW, h2, "#B3B3B3", "#B3B3B3"));
                sb.Append(T(cx + 2 + (barW / 2), 198 - h2 - 5, 9.5, Sub,
                    row.YongBroken ? "破" : row.YongLevelLabel, anchor: "middle"));
            }
            // The first month's label is bold; the line below it names the calendar month of the
            // row's start date.
            sb.Append(T(cx, 216, 11, Ink, row.MonthLabel, anchor: "middle", bold: i == 0));
            sb.Append(T(cx, 232, 9, Sub, ChartLabels.KanjiMonth(row.Start.Month), anchor: "middle"));
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>値のないときの短い表示。</summary>
    public static string EmptySvg(string message)
    {
        // Small fixed 520 × 80 canvas used by the chart methods when they have nothing to draw.
        var sb = Open(520, 80);
        sb.Append(T(20, 44, 13, Sub, message));
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Only viewBox is set, with no width or height, so the drawing scales to whatever box embeds
    /// it; the white rect paints an opaque background for export.
    /// </summary>
    private static StringBuilder Open(double width, double height)
    {
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='{White}'/>");
        return sb;
    }

    /// <summary>
    /// A dash of null leaves the border solid; a pattern such as "5 3" is passed straight into
    /// stroke-dasharray.
    /// </summary>
    private static string Rect(
        double x, double y, double w, double h, string fill, string stroke, double strokeWidth = 1, string? dash = null)
    {
        var dashAttr = dash is null ? "" : $" stroke-dasharray='{dash}'";
        return $"<rect x='{F(x)}' y='{F(y)}' width='{F(w)}' height='{F(h)}' fill='{fill}' stroke='{stroke}' stroke-width='{F(strokeWidth)}'{dashAttr}/>";
    }

    private static string HLine(double x1, double x2, double y, string stroke) =>
        $"<line x1='{F(x1)}' y1='{F(y)}' x2='{F(x2)}' y2='{F(y)}' stroke='{stroke}' stroke-width='1'/>";

    /// <summary>
    /// Blank or whitespace text returns an empty string, so callers can pass empty labels without
    /// emitting empty text elements; anchor "start" is the SVG default and is therefore left out.
    /// </summary>
    private static string T(double x, double y, double size, string fill, string text, string anchor = "start", bool bold = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var w = bold ? " font-weight='bold'" : "";
        var a = anchor == "start" ? "" : $" text-anchor='{anchor}'";
        return $"<text x='{F(x)}' y='{F(y)}' font-size='{F(size)}' fill='{fill}'{a}{w}>{Esc(text)}</text>";
    }

    // maxChars ごとに折り返す。切れ目が行頭に置けない文字なら最大 12 文字まで後ろへ延ばす。
    private static IEnumerable<string> Wrap(string text, int maxChars)
    {
        // Yields nothing for empty input; each chunk is up to maxChars long, then extended one
        // character at a time while the next character cannot start a line, by at most 12, so a
        // 70-character limit can produce a line of up to 82.
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }
        var start = 0;
        while (start < text.Length)
        {
            var cut = Math.Min(start + maxChars, text.Length);
            var extra = 0;
            // The extra++ < 12 test comes last, so the count only advances when a move is actually
            // needed.
            while (cut < text.Length && !ChartLabels.IsJapaneseLead(text[cut]) && extra++ < 12)
            {
                cut++;
            }
            yield return text[start..cut];
            start = cut;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a period, and "0.##" drops trailing zeros: 40
    /// becomes "40" and 12.345 becomes "12.35".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ampersands are replaced first so that the entities added for &lt; and &gt; are not escaped a
    /// second time; a null string yields an empty string.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// The result can be one character longer than max, because the ellipsis is appended after the
    /// cut.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    // 旺衰ラベル（旺／平／弱）を棒の高さ割合へ。破のときは棒を大きく抑える。
    internal static double YearChartRatio(string? label, bool broken) => broken
        ? 0.08
        : label switch
        {
            "旺" => 1.0,
            "平" => 0.6,
            _ => 0.25,
        };
}
