/*
 * Builds PDF export requests from computed single-reading, fortune and compatibility documents.
 * Each public builder first rejects a document whose subject key differs from the expected key. It
 * then appends table rows through a local L helper into one list, and headed text blocks into a
 * StringBuilder. Chart SVGs are always padded to exactly five slots. FromReadingComplete and
 * WithPremiumChapters take an already built request and return a copy made with `with` that has
 * extra rows. The private Add*Rows helpers receive the caller's L delegate, so their rows land in
 * the caller's list in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Text;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;

namespace RenreTix.Pdf;

/// <summary>
/// 断易の鑑定結果を鑑定書出力の要求（ReportExportRequest）に組み立てる。
/// </summary>
public static class BramerelPdfRequestFactory
{
    /// <summary>
    /// Separator that joins several fields into one Value cell; a strength row with labels A, B and
    /// C and no flags becomes "A|B|C|なし".
    /// </summary>
    private const char FieldSeparator = BramerelPdfContract.FieldSeparator;
    /// <summary>断易の鑑定書。主体計算結果とその段落から組み立てる。</summary>
    public static ReportExportRequest FromReading(
        BramerelReadingDocument doc,
        string expectedSubjectKey,
        ReportExportKind kind,
        string outputDirectory,
        IReadOnlyList<string> chartSvgs,
        bool isTrial = false,
        PractitionerProfile? profile = null,
        string? designThemeId = null,
        BramerelFortuneDocument? fortune = null)
    {
        // The comparison is ordinal, so keys must match exactly, character for character; a
        // reading computed for another subject throws instead of producing a report.
        if (!string.Equals(doc.Subject.SubjectKey, expectedSubjectKey, StringComparison.Ordinal))
            throw new InvalidOperationException("鑑定書の対象者が現在の入力と一致しません。鑑定を再実行してください。");
        // This builder only reads the single-reading document, so the Compatibility kind is
        // refused while the standard, summary and chart-detail kinds pass.
        if (kind == ReportExportKind.CompatibilityReport)
            throw new ArgumentException("相性は FromCompatibility を使用してください。", nameof(kind));
        // The fortune document is optional, but when given it must belong to the same subject, so
        // year, month and day rows cannot come from another person.
        if (fortune is not null && !string.Equals(fortune.Subject.SubjectKey, expectedSubjectKey, StringComparison.Ordinal))
            throw new InvalidOperationException("年筮・月筮の対象者が現在の入力と一致しません。鑑定を再実行してください。");

        var h = doc.Header;
        var hx = doc.Hexagram;
        var lines = new List<ReadingLineDto>();
        // The local adder captures the lines list. When the helpers receive it as a four-argument
        // Action, the default note is lost, so they always pass a note explicitly.
        void L(string g, string l, string v, string n = "") => lines.Add(new ReadingLineDto(g, l, v, n));

        // The call order here fixes the table order: calendar header, hexagram summary and line
        // tables, then each group added below.
        AddHeaderRows(L, h);
        AddHexagramRows(L, hx);
        AddLineRows(L, doc.Lines, doc.ChangedLines);

        var yongShen = doc.YongShen;
        // 用神体系（用神・原神・忌神・仇神の順。伏神の場合はその旨を添える）
        foreach (var r in yongShen.Yong.Concat(yongShen.Yuan).Concat(yongShen.Ji).Concat(yongShen.Chou))
        {
            // A hidden line is labelled with its position plus the hidden-spirit suffix, so
            // readers can tell it from a visible line at the same position.
            var posLabel = r.IsHidden ? r.PosLabel + "の伏神" : r.PosLabel;
            L("用神体系", r.RoleLabel, $"{r.Relative}　{posLabel}　{r.GanZhi}　{r.BranchElement}", $"{r.Level3Label}（月令：{r.Level5Label}）{(r.IsMoving ? "・動爻" : "")}");
        }
        // When there are no yong rows, the loop above added nothing for 用神. This placeholder still
        // names the relative and notes that it appears neither in the hexagram nor as hidden; if
        // UsesShi is set, the note says the shi line is taken as yong.
        if (yongShen.Yong.Count == 0)
            L("用神体系", "用神", yongShen.YongRelative + "（卦にも伏神にも現れません）", yongShen.UsesShi ? "世爻を用神とする占的" : "");

        // 用神選定根拠（順序を保つ）
        var n = 1;
        // The counter numbers the rationale rows from 1 in list order, so three rationales get the
        // labels "1", "2" and "3".
        foreach (var rs in yongShen.SelectionRationale)
            L("用神選定根拠", $"{n++}", rs, "");
        // The auxiliary note gets a row only when it has visible text.
        if (!string.IsNullOrWhiteSpace(yongShen.AuxNote))
            L("用神選定根拠", "補足", yongShen.AuxNote, "");

        // 用神の旺衰
        foreach (var st in doc.Strengths)
            L("用神の力", st.RoleLabel, string.Join(FieldSeparator, st.SubjectLabel, st.Level3Label, st.Level5Label, st.Flags.Count == 0 ? "なし" : string.Join("・", st.Flags)), string.Join("／", st.FactorLabels));

        // 動変
        foreach (var m in doc.Movement)
            L("動変", m.PosLabel, m.FromText + " → " + m.ToText, string.Join("・", m.RelationLabels));

        // 卦の形
        foreach (var s in doc.Shape)
            L("卦の形", s.Name, s.Text);

        // 六獣断
        foreach (var b in doc.Beasts)
            L("六獣断", b.PositionLabel, b.BeastKanji + "　" + b.PosLabel, b.Text);

        // 応期候補
        foreach (var t in doc.Timing)
            L("応期候補", t.DateLabel, string.Join(FieldSeparator, t.UnitLabel, t.Pillar, t.KindLabel, t.SourceLabel), t.BasisText);

        // 伏神（六爻表の行から拾う）
        foreach (var r in doc.Lines.Where(x => !string.IsNullOrWhiteSpace(x.HiddenText)))
            L("伏神", r.PosLabel, r.HiddenText!, $"飛神：{r.Relative} {r.GanZhi} {r.BranchElement}");

        // 年筮・月筮・日運
        if (fortune is not null)
            AddFortuneRows(L, fortune);

        // 自由記述
        var texts = new StringBuilder();
        // T writes a block only for a non-blank body, so an empty section leaves no heading. Each
        // block is "【heading】", a newline, the trimmed body and a blank line.
        void T(string heading, string body) { if (!string.IsNullOrWhiteSpace(body)) texts.Append('【').Append(heading).Append("】\n").Append(body.Trim()).Append("\n\n"); }
        var pu = doc.Purpose;
        // The shi text goes on its own line only when present; otherwise the body ends after
        // MainText.
        T("占的別の鑑定", $"占的：{pu.PurposeLabel}（{pu.ThemeLabel}）　用神の状態：{pu.StateLabel}\n{pu.MainText}" + (string.IsNullOrWhiteSpace(pu.ShiText) ? "" : "\n" + pu.ShiText));
        // Each movement adds one line per meaning text, prefixed with its position label. With no
        // movement the joined string is empty, and T drops the section.
        T("動変の読み", string.Join("\n", doc.Movement.SelectMany(m => m.MeaningTexts.Select(x => m.PosLabel + "：" + x))));
        T("卦の形の読み", string.Join("\n", doc.Shape.Select(s => s.Name + "：" + s.Text)));

        // 深読み（通常の鑑定書のときだけ載せる）
        if (kind == ReportExportKind.StandardReport)
        {
            // Deep-dive blocks are written only for the standard kind, so the Complete report built
            // through FromReadingComplete leaves them out.
            foreach (var (heading, body) in BramerelDeepDive.ToReadingBlocks(doc.DeepDive, BramerelDeepDive.ReadingSections))
                T(heading, body);
        }

        // The body is never blank, so this section always prints; only its wording depends on
        // whether any timing candidates exist.
        T("応期の見方", doc.Timing.Count == 0 ? "応期の候補は見つかりませんでした。" : "応期は、用神や動爻が力を得る日・月を候補として挙げたものです。特定の日に出来事が起こることを示すものではありません。");
        // A static hexagram ends with "の静卦です。", while a changing one names its target; the purpose
        // text follows on a new line.
        T("総合所見", $"{hx.PrimaryName}（{hx.PalaceName}・{hx.GenerationLabel}）" + (hx.ChangedName is null ? "の静卦です。" : $"から{hx.ChangedName}へ変じる卦です。") + "\n" + pu.MainText);
        T("ご利用にあたって", string.Join("\n", doc.Disclaimer));

        // A blank gender label becomes null rather than an empty string.
        var gender = string.IsNullOrWhiteSpace(h.GenderLabel) ? null : h.GenderLabel;
        return new ReportExportRequest(
            doc.Subject.DisplayName, "断易鑑定", h.ProfileDisplayName, texts.ToString(),
            lines, outputDirectory, kind, profile, Normalize(chartSvgs), isTrial,
            DesignThemeId: designThemeId, Gender: gender);
    }

    /// <summary>
    /// 完全鑑定書（プロプレミアム版限定）。通常の鑑定書に末尾の表ブロックを足して返す。
    /// </summary>
    public static ReportExportRequest FromReadingComplete(
        BramerelReadingDocument doc,
        string expectedSubjectKey,
        BramerelTextRepository text,
        string outputDirectory,
        IReadOnlyList<string> chartSvgs,
        BramerelFortuneDocument fortune,
        bool isTrial = false,
        PractitionerProfile? profile = null,
        string? designThemeId = null)
    {
        // The premium check runs before anything is built, so non-premium builds get no partial
        // request.
        if (!RenreTix.Application.Operations.BramerelPremiumBuild.IsPremium)
            throw new InvalidOperationException("完全鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。");

        // Reusing the single-reading builder with the chart-detail kind keeps the subject checks and
        // base rows identical, and leaves out the deep-dive text blocks.
        var baseReq = FromReading(doc, expectedSubjectKey, ReportExportKind.ChartDetailReport, outputDirectory,
            chartSvgs, isTrial, profile, designThemeId, fortune);
        // ToList makes a new list, so adding rows does not change the base request's list; a null
        // list starts empty.
        var lines = baseReq.SummaryLines is null ? new List<ReadingLineDto>() : baseReq.SummaryLines.ToList();
        lines.AddRange(BramerelCompleteReport.BuildExtraRows(doc, text));

        // The record copy replaces only the theme and rows; texts, charts and all other fields
        // carry over from the base request.
        return baseReq with
        {
            Theme = "断易完全鑑定書",
            SummaryLines = lines,
        };
    }

    /// <summary>プレミアム版の章の行と周期図を出力要求に足す。</summary>
    public static ReportExportRequest WithPremiumChapters(ReportExportRequest request, IReadOnlyList<BramerelPremiumChapterRow> rows, string cycleSvg)
    {
        // Unlike FromReadingComplete, a non-premium build here returns the request unchanged
        // instead of throwing.
        if (!RenreTix.Application.Operations.BramerelPremiumBuild.IsPremium) return request;
        var lines = request.SummaryLines is null ? new List<ReadingLineDto>() : request.SummaryLines.ToList();
        lines.AddRange(rows.Select(r => new ReadingLineDto(r.Group, r.Label, r.Value, r.Note)));
        // Normalize guarantees five slots, so index 4 exists. The cycle chart overwrites whatever
        // the fifth slot held, and a null cycleSvg becomes an empty string.
        var chartSvgs = Normalize(request.ChartSvgs);
        chartSvgs[BramerelPdfContract.ChartCycle] = cycleSvg ?? "";
        return request with { SummaryLines = lines, ChartSvgs = chartSvgs };
    }

    /// <summary>相性鑑定書を組み立てる。</summary>
    public static ReportExportRequest FromCompatibility(
        BramerelCompatibilityDocument doc,
        string expectedSubjectKey,
        string outputDirectory,
        IReadOnlyList<string> chartSvgs,
        bool isTrial = false,
        PractitionerProfile? profile = null,
        string? designThemeId = null)
    {
        // The compatibility subject key is checked the same ordinal way before any row is built.
        if (!string.Equals(doc.Subject.SubjectKey, expectedSubjectKey, StringComparison.Ordinal))
            throw new InvalidOperationException("相性鑑定書の対象者が現在の入力と一致しません。相性鑑定を再実行してください。");
        var a = doc.Subject.PersonA;
        var b = doc.Subject.PersonB;
        var h = doc.Header;
        var hx = doc.Hexagram;
        var factsGroup = "相性";
        var lines = new List<ReadingLineDto>();
        void L(string g, string l, string v, string n = "") => lines.Add(new ReadingLineDto(g, l, v, n));

        // The note column carries each person's gender label.
        L(factsGroup, "お名前A（占う方）", a.DisplayName + " 様", GenderName(a.Gender));
        L(factsGroup, "お名前B（お相手）", b.DisplayName + " 様", GenderName(b.Gender));
        L(factsGroup, "立卦日時", h.MomentJst.ToString("yyyy年M月d日 H:mm"), h.CastMethodLabel);
        L(factsGroup, "採用流派", h.ProfileDisplayName, h.ProfileSummary);
        L(factsGroup, "本卦", $"{hx.PrimaryName}（{hx.PalaceName}・{hx.GenerationLabel}）", hx.PrimaryReading);
        L(factsGroup, "変卦", hx.ChangedName ?? "なし（静卦）", hx.ChangedReading ?? "");
        L(factsGroup, "動爻", hx.MovingLabel);
        L(factsGroup, "世応", $"世＝{PosName(hx.ShiPos)}　応＝{PosName(hx.YingPos)}", doc.ShiYingLabel);

        AddLineRows(L, doc.Lines, doc.ChangedLines);

        var relationGroup = "相性関係";
        L(relationGroup, "世応の五行関係", doc.ShiYingLabel, doc.ShiYingText);
        // BranchHe chooses between the combine and clash labels, and the row appears only when
        // branch text exists.
        if (!string.IsNullOrWhiteSpace(doc.BranchText))
            L(relationGroup, doc.Facts.BranchHe ? "世応の合" : "世応の冲", doc.Facts.BranchHe ? "六合の関係" : "六冲の関係", doc.BranchText);
        // The value cell holds the strength heading only when YongLevel has a value; otherwise it
        // stays empty.
        if (!string.IsNullOrWhiteSpace(doc.YongText))
            L(relationGroup, "お相手を表す用神", doc.Facts.YongLevel.HasValue ? "旺衰の見立て" : "", doc.YongText);
        // LiuHe is tested first, so it wins if both flags are set.
        L(relationGroup, "卦の合冲", hx.IsLiuHe ? "六合卦" : hx.IsLiuChong ? "六冲卦" : "どちらでもない");

        foreach (var s in doc.Scores)
        {
            var note = s.BandText;
            if (s.Adjustments.Count > 0) note += "　加減点：" + string.Join("、", s.Adjustments);
            L("相性スコア", s.ThemeLabel, $"{s.Score}点（{s.BandLabel}）", note);
        }

        var texts = new StringBuilder();
        // Unlike T in FromReading, these headings are written unconditionally; only the blank
        // texts among the three are dropped from the body.
        texts.Append('【').Append("相性の傾向").Append("】\n").Append(string.Join("\n", new[] { doc.ShiYingText, doc.YongText, doc.BranchText }.Where(x => !string.IsNullOrWhiteSpace(x)))).Append("\n\n");
        texts.Append('【').Append("テーマ別の読み").Append("】\n").Append(string.Join("\n", doc.Scores.Select(s => s.ThemeLabel + "：" + s.IntroText + s.BandText))).Append("\n\n");
        // 深読み（相性の卦・相性の世応）
        foreach (var (heading, body) in BramerelDeepDive.ToReadingBlocks(doc.DeepDive, ["相性の卦の深読み", "相性の世応の深読み"]))
            texts.Append('【').Append(heading).Append("】\n").Append(body.Trim()).Append("\n\n");
        // The summary lists one score line per theme, in the order of doc.Scores.
        texts.Append('【').Append("相性の総合所見").Append("】\n").Append(string.Join("\n", doc.Scores.Select(s => $"{s.ThemeLabel}　{s.Score}点（{s.BandLabel}）"))).Append("\n\n");
        // The final block has no trailing blank lines.
        texts.Append('【').Append("ご利用にあたって").Append("】\n").Append(string.Join("\n", doc.Disclaimer));

        // The title joins both names, and Gender is null because the report covers two people.
        return new ReportExportRequest(
            a.DisplayName + "様＆" + b.DisplayName + "様", "相性鑑定", h.ProfileDisplayName, texts.ToString(),
            lines, outputDirectory, ReportExportKind.CompatibilityReport, profile, Normalize(chartSvgs), isTrial,
            DesignThemeId: designThemeId, Gender: null);
    }

    private static string GenderName(Gender g)
        => RationaleLabels.GenderLabel(g);

    /// <summary>
    /// Position numbers are turned into display labels by RationaleLabels.
    /// </summary>
    private static string PosName(int pos) => RationaleLabels.PosLabel(pos);

    // --- 各ブロック ---

    private static void AddHeaderRows(Action<string, string, string, string> L, BramerelHeaderSection h)
    {
        var g = "暦ヘッダ";
        // The moment uses the "yyyy年M月d日 H:mm" pattern, so month, day and hour carry no zero
        // padding.
        L(g, "立卦日時", h.MomentJst.ToString("yyyy年M月d日 H:mm"), $"{h.CastMethodLabel}・日界は{h.DayBoundaryLabel}");
        L(g, "年柱・月柱", h.YearPillar + "年　" + h.MonthPillar + "月", "月建は" + h.MonthBranch);
        L(g, "日柱・時柱", h.DayPillar + "日　" + h.HourPillar + "時", $"日辰は{h.DayBranch}（日付は{h.EffectiveDate:M月d日}扱い）");
        L(g, "旬空", h.XunKong, "");
        L(g, "節入り", $"{h.SetsuName}　{h.SetsuAt:M月d日 H:mm}", $"次は{h.NextSetsuName}　{h.NextSetsuAt:M月d日 H:mm}");
        L(g, "流派", h.ProfileDisplayName, h.ProfileSummary);
        // The note holds the gender label, or stays empty when the label is blank.
        L(g, "占的", h.PurposeLabel, string.IsNullOrWhiteSpace(h.GenderLabel) ? "" : h.GenderLabel);
        // The question row is added only when a question was entered.
        if (!string.IsNullOrWhiteSpace(h.Question))
            L(g, "お尋ねの内容", h.Question, "");
    }

    private static void AddHexagramRows(Action<string, string, string, string> L, BramerelHexagramSection hx)
    {
        var g = "卦の概要";
        L(g, "本卦", hx.PrimaryName, hx.PrimaryReading);
        L(g, "変卦", hx.ChangedName ?? "なし（静卦）", hx.ChangedReading ?? "");
        L(g, "宮・卦次", hx.PalaceName + "・" + hx.GenerationLabel, "");
        L(g, "世応", $"世＝{PosName(hx.ShiPos)}　応＝{PosName(hx.YingPos)}", "");
        L(g, "動爻", hx.MovingLabel, "");
        // LiuHe takes precedence when both flags are set; otherwise "該当なし" is shown.
        L(g, "六合・六冲", hx.IsLiuHe ? "六合卦" : hx.IsLiuChong ? "六冲卦" : "該当なし", "");
    }

    /// <summary>
    /// Mark yields the text only for a true flag, and the empty results are filtered out where it
    /// is used.
    /// </summary>
    private static string Mark(bool v, string s) => v ? s : "";

    private static void AddLineRows(Action<string, string, string, string> L, IReadOnlyList<BramerelLineRow> primary, IReadOnlyList<BramerelChangedLineRow> changed)
    {
        // Rows go in descending Pos order, so positions 1 to 6 are listed starting from 6. Nine
        // fields are joined with FieldSeparator, with a missing hidden text written as an empty field.
        foreach (var r in primary.OrderByDescending(x => x.Pos))
            L("六爻表", r.PosLabel, string.Join(FieldSeparator, r.YinYangLabel, r.MovingMark, r.GanZhi, r.BranchElement, r.Relative, r.ShiYingMark, r.Beast, r.HiddenText ?? "", r.FlagsText), "");
        foreach (var r in changed.OrderByDescending(x => x.Pos))
        {
            // With both flags set the marks read "旬空・月破"; with neither set they are empty.
            var marks = string.Join("・", new[] { Mark(r.IsKong, "旬空"), Mark(r.IsYueBreak, "月破") }.Where(x => x.Length > 0));
            // A non-moving line writes an empty field rather than omitting it, so every row keeps
            // seven fields.
            L("変卦表", r.PosLabel, string.Join(FieldSeparator, r.YinYangLabel, r.IsMoving ? "動" : "", r.GanZhi, r.BranchElement, r.Relative, r.RelationsText, marks), "");
        }
    }

    private static void AddFortuneRows(Action<string, string, string, string> L, BramerelFortuneDocument f)
    {
        foreach (var m in f.Year)
        {
            var shiV = m.ShiLevelLabel + (m.ShiBroken ? "（月破）" : "");
            // A missing yong level shows "—"; a broken one gets the "（月破）" suffix, just as shi
            // does above.
            var yongV = m.YongLevelLabel is null ? "—" : m.YongLevelLabel + (m.YongBroken ? "（月破）" : "");
            // The value joins period, shi and yong levels; the note adds the yong text after a
            // wide space only when it is present.
            L("年筮", m.MonthLabel, string.Join(FieldSeparator, m.PeriodLabel, shiV, yongV), m.ShiText + (string.IsNullOrWhiteSpace(m.YongText) ? "" : "　" + m.YongText));
        }
        // Month rows carry only ShiText in the note, while the day row below also appends
        // YongText.
        foreach (var d in f.Month)
            L("月筮", d.DateLabel, DayValue(d), d.ShiText);
        var day = f.Day;
        // Day is a single row, not a list.
        L("日運", day.DateLabel, DayValue(day), day.ShiText + (string.IsNullOrWhiteSpace(day.YongText) ? "" : "　" + day.YongText));
    }
    /// <summary>
    /// Always five fields; a missing yong effect or level shows "—", and a void level gets "（空）".
    /// </summary>
    private static string DayValue(BramerelFortuneDayRow d)
        => string.Join(FieldSeparator, d.Pillar, d.ShiEffectLabel, d.ShiLevelLabel + (d.ShiKong ? "（空）" : ""), d.YongEffectLabel ?? "—", d.YongLevelLabel is null ? "—" : d.YongLevelLabel + (d.YongKong ? "（空）" : ""));

    private static List<string> Normalize(IReadOnlyList<string>? svgs)
    {
        // The result always has five entries. Two inputs give [a, b, "", "", ""], inputs beyond
        // five are dropped, and null entries or a null list become empty strings.
        var list = new List<string>(BramerelPdfContract.ChartCount);
        for (var i = 0; i < BramerelPdfContract.ChartCount; i++)
            list.Add(svgs is null || i >= svgs.Count ? "" : (svgs[i] ?? ""));
        return list;
    }
}
