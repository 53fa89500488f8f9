/*
 * Turns a reading export request into a QuestPDF document, then either writes it as a timestamped
 * PDF file or renders every page to PNG bytes for preview. Both entry points validate the request,
 * build a shared page context, read optional layout settings from the store and pass everything to
 * one dispatcher that picks an edition builder. Every edition opens with a cover and ends with a
 * closing page. The standard and complete editions assemble keyed chapters that stored settings
 * can reorder or switch off. Tables and figures take their data from the request's summary lines,
 * filtered by group, and from its chart SVG list, read by index.
 */
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

/// <summary>断易鑑定書のPDF出力。標準・要約・装卦詳解・相性の各版を組み立てる。
/// <para><b>テーマ</b>（<see cref="FortuneKit.Application.Operations.ReportExportRequest.Theme"/>）が
/// <c>断易完全鑑定書</c> で装卦詳解版を求められたときは、完全版
/// （<see cref="BuildComplete"/>）に切り替わる。</para></summary>
public sealed class BramerelPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// Font files that BuildContext registers under FontName, looked up in the resources/fonts
    /// folder beside the running application.
    /// </summary>
    private static readonly string[] BundledFontFiles =
        ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];

    /// <summary>
    /// Used in place of the request's practitioner profile when that is null. Its disclaimer
    /// becomes the fixed first part of the closing page's disclaimer text.
    /// </summary>
    private static readonly PractitionerProfile FallbackProfile = new(
        Brand: "断易プロ鑑定", ContactLine: "", LicenseLine: "",
        AccentColorHex: "#1F2A30", SealText: "断", Disclaimer: "本鑑定は伝統技法に基づく参考情報であり、医療・法律・投資等の専門判断の代替ではありません。");

    /// <summary>
    /// Family name the bundled fonts are registered under. The same name is passed into the page
    /// context, so pages render with those files.
    /// </summary>
    private const string FontName = "BramerelMincho";

    private const bool IsPremiumBuild = true;

    private const string CompleteRefusedMessage = "完全鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";

    /// <summary>
    /// Optional. When it is null, LoadLayoutSettings returns null: chapters keep their built-in
    /// order and no custom chapter is added.
    /// </summary>
    private readonly IReportLayoutStore? _layoutStore;

    public BramerelPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// Both conditions must hold. A chart-detail request with any other theme gets the chart-detail
    /// edition, and the complete theme on any other kind has no effect. BuildDocument and the file
    /// label both depend on this test.
    /// </summary>
    private static bool IsComplete(ReportExportRequest request)
        => request.Kind == ReportExportKind.ChartDetailReport
           && request.Theme == "断易完全鑑定書";

    /// <summary>
    /// Read again on every export or preview, so changes saved to the store show up on the next
    /// call.
    /// </summary>
    private ReportLayoutSettings? LoadLayoutSettings() => _layoutStore?.Load();

    public Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Validation and the cancellation check both happen before any directory or file is
        // created. Once rendering starts, the token is no longer consulted.
        Validate(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsComplete(request) && !IsPremiumBuild) throw new InvalidOperationException(CompleteRefusedMessage);

        // Creates the output folder, including missing parent folders, so the first export into a
        // new location does not fail.
        Directory.CreateDirectory(request.OutputDirectory);
        // The complete edition takes its labels from here instead of LabelOf, which would
        // otherwise name it after the chart-detail kind.
        var (docLabel, fileLabel) = IsComplete(request) ? ("完全鑑定書", "完全") : LabelOf(request.Kind);
        // Spaces, the honorific and ampersands are removed from the customer name before the full
        // name goes to the shared sanitiser. The timestamp is to the second, giving a name like
        // customer_..._standard_20240101_093000.pdf.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{SafeName(request.CustomerName)}_断易鑑定_{fileLabel}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        // Rendering and writing happen synchronously on the calling thread. The returned task is
        // already complete when the caller gets it.
        BuildDocument(request, BuildContext(request), LoadLayoutSettings()).GeneratePdf(path);
        // The file size reported in the result is read from the file just written, not estimated
        // beforehand.
        var info = new FileInfo(path);
        return Task.FromResult(new ReportExportResultDto(path, info.Length, DateTimeOffset.Now, $"{docLabel}（PDF）を作成しました。"));
    }

    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // A preview writes nothing to disk, so the output directory is not required here; the
        // customer name still is.
        Validate(request, needDir: false);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsComplete(request) && !IsPremiumBuild) throw new InvalidOperationException(CompleteRefusedMessage);

        // 150 DPI PNG at high quality. Raising RasterDpi enlarges every page image in memory,
        // because all pages are held in the returned list together.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = QuestPDF.Infrastructure.ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High
        };
        // ToList forces every page to render before returning, giving one PNG byte array per
        // physical page, in document order.
        return Task.FromResult<IReadOnlyList<byte[]>>(
            BuildDocument(request, BuildContext(request), LoadLayoutSettings()).GenerateImages(settings).ToList());
    }

    /// <summary>
    /// Throws ArgumentException for a customer name that is missing or only whitespace. The
    /// directory check is skipped when needDir is false, as for previews.
    /// </summary>
    private static void Validate(ReportExportRequest r, bool needDir = true)
    {
        if (string.IsNullOrWhiteSpace(r.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(r));
        if (needDir && string.IsNullOrWhiteSpace(r.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(r));
    }

    /// <summary>
    /// Called once per export or preview. Font registration happens inside each call.
    /// </summary>
    private static PdfReportContext BuildContext(ReportExportRequest r)
    {
        // 埋め込みフォントを出力先の resources/fonts から登録する。
        PdfFonts.EnsureRegistered(FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // The design theme is resolved from the request's theme id. The trial watermark and note
        // strings are passed in but only take effect through the context's trial flag.
        return new PdfReportContext(r.Profile ?? FallbackProfile, r.IsTrial, FontName,
            design: BramerelPremiumDesignThemes.Resolve(r.DesignThemeId),
            trialWatermark: "体験版　SAMPLE",
            trialNoteText: "【体験版・SAMPLE】 ");
    }

    /// <summary>
    /// Any kind not listed, including the standard kind, falls back to the standard labels. The
    /// complete edition never reaches this switch, because ExportAsync checks it first.
    /// </summary>
    private static (string Doc, string File) LabelOf(ReportExportKind k) => k switch
    {
        ReportExportKind.SummaryReport => ("要約鑑定書", "要約"),
        ReportExportKind.ChartDetailReport => ("装卦詳解鑑定書", "装卦詳解"),
        ReportExportKind.CompatibilityReport => ("相性鑑定書", "相性"),
        _ => ("標準鑑定書", "標準")
    };

    /// <summary>
    /// Removes both full-width and ASCII spaces and the honorific character, and replaces
    /// full-width and ASCII ampersands with an underscore. Other characters are left to the shared
    /// file-name sanitiser.
    /// </summary>
    private static string SafeName(string s) =>
        s.Replace("　", "").Replace(" ", "").Replace("様", "").Replace("＆", "_").Replace("&", "_");

    /// <summary>
    /// The guarded chart-detail arm must stay above the plain chart-detail arm, or the complete
    /// edition would never be chosen. Only the standard and complete builders receive the layout
    /// settings; the other editions have a fixed page order.
    /// </summary>
    private static Document BuildDocument(ReportExportRequest r, PdfReportContext c, ReportLayoutSettings? layout) => r.Kind switch
    {
        ReportExportKind.SummaryReport => BuildSummary(r, c),
        ReportExportKind.ChartDetailReport when IsComplete(r) => BuildComplete(r, c, layout),
        ReportExportKind.ChartDetailReport => BuildChartDetail(r, c),
        ReportExportKind.CompatibilityReport => BuildCompatibility(r, c),
        _ => BuildStandard(r, c, layout)
    };

    /// <summary>レイアウト設定の章の並びとオン／オフを当てはめる。設定に無い章は元の順で後ろに付け、
    /// オフにされた章は出さない。設定が無ければ元の並びのまま返す。</summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // A null or empty settings list returns the same list instance unchanged, so every chapter
        // renders in its built-in order.
        if (settings is null || settings.Count == 0) return all;
        // ToDictionary throws on a duplicate key, so the keys within each descriptor list must be
        // unique.
        var byKey = all.ToDictionary(d => d.Key);
        // Records every key already decided. This covers keys that were switched off, which keeps
        // them out of the append pass below.
        var seen = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();
        // Only the first setting for a key counts; later duplicates are ignored. Settings whose
        // keys match no chapter are marked as seen but add nothing. Example: settings [lines on,
        // board off] over [calendar, board, lines] first yields [lines].
        foreach (var s in settings)
            if (seen.Add(s.Key) && s.Enabled && byKey.TryGetValue(s.Key, out var d)) ordered.Add(d);
        // Appends chapters the settings never mention, in their built-in order. Continuing the
        // example, board is already seen and calendar is added, giving [lines, calendar]. Newly
        // added chapters therefore appear at the end and are switched on.
        foreach (var d in all)
            if (seen.Add(d.Key)) ordered.Add(d);
        return ordered;
    }

    /// <summary>鑑定士が書いた任意章（見出しと本文が両方あるときだけ）を1ページで出す。</summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer doc, PdfReportContext c, string name, ReportLayoutSettings? layout)
    {
        // Without layout settings there is no custom chapter.
        if (layout is null) return;
        var title = (layout.CustomChapterTitle ?? "").Trim();
        var body = (layout.CustomChapterBody ?? "").Trim();
        // Both the title and the body must have text after trimming; a title with no body, or a
        // body with no title, adds no page.
        if (title.Length == 0 || body.Length == 0) return;
        // Windows line breaks are normalised first. Blank lines are dropped, so each remaining
        // non-blank line becomes its own padded paragraph rather than a blank-line gap.
        var paragraphs = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Page(doc, c, name, title, "鑑定士からのメッセージ", col =>
        {
            foreach (var paragraph in paragraphs)
                col.Item().PaddingTop(14).Text(paragraph).FontSize(10.2f).LineHeight(1.62f).FontColor(c.Palette.Ink);
        });
    }

    /// <summary>「動変」と「卦の形・六獣」が両方オン（または設定なし）なら1章に統合する。</summary>
    private static bool ShouldMergeMovementShape(IReadOnlyList<ReportChapterSetting>? settings)
    {
        // The null-forgiving operator is valid only because the local function is called after the
        // null check below. As in ApplyChapterLayout, the first setting for a key wins, and a key
        // that is absent counts as on.
        bool Enabled(string key) => settings!.FirstOrDefault(s => s.Key == key)?.Enabled ?? true;

        // With no settings both chapters count as on, so the combined chapter is used.
        if (settings is null || settings.Count == 0) return true;
        // Example: movement off and shape-beast on returns false. The separate shape-beast page is
        // then built, and ApplyChapterLayout drops the movement chapter.
        return Enabled("movement") && Enabled("shape-beast");
    }

    /// <summary>標準版の章をキー付きで定義する（レイアウト設定の並び・オン／オフで組み替える）。
    /// <para>「動変」「卦の形・六獣」が両方オンのときは「動変」の章に統合し、"shape-beast" は何も出さない。
    /// どちらかをオフにしたときは別々の章として出す。</para></summary>
    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest r, PdfReportContext c, bool mergeMovementShape)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        // Chapters are closures that run only when ApplyChapterLayout's result is rendered.
        // Chapters that are switched off therefore never read their data.
        return
        [
            new ChapterDescriptor("calendar", doc => Page(doc, c, name, "暦と卦の概要", "立卦の日時・干支・月建・日辰・旬空・節入りと採用した流派",
                col =>
                {
                    Sub(col, c, "暦ヘッダ");
                    // The group constants decide which summary lines fill each fact table. An
                    // unmatched group shows the table's empty-data row.
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHeader)));
                    Sub(col, c, "卦の概要");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHexagram)));
                })),
            new ChapterDescriptor("board", doc => Page(doc, c, name, "六爻盤", "本卦と変卦の六爻の配置",
                col => FigureBlock(col, r, c, BramerelPdfContract.ChartSixLines, "六爻盤", 440))),
            new ChapterDescriptor("lines", doc => Page(doc, c, name, "六爻表", "爻位・陰陽・動変・納甲干支・六親・世応・六獣・伏神と空破暗動",
                col => LinesTables(col, r, c))),
            new ChapterDescriptor("yong", doc => Page(doc, c, name, "用神体系", "用神・原神・忌神・仇神と選定の根拠",
                col => YongBlock(col, r, c))),
            new ChapterDescriptor("strength", doc => Page(doc, c, name, "用神の力", "用神と世爻の旺衰（旺・平・弱と月令）",
                col =>
                {
                    // One table row per strength summary line. Gauge chart index 1 follows the
                    // table inside the same column.
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, StrengthCols, StrengthRows(r), 8.5f));
                    FigureBlock(col, r, c, BramerelPdfContract.ChartGauge, "用神の旺衰ゲージ", 400);
                })),
            // 六親生剋サイクルは「用神の力」と「動変」の間に専用ページとして入れる。
            new ChapterDescriptor("yong-cycle", doc => CyclePage(doc, r, c, name)),
            mergeMovementShape
                ? new ChapterDescriptor("movement", doc => Page(doc, c, name, "動変・卦の形・六獣", "動爻の作用、独発・独静・三合などの形、六獣の断",
                    col =>
                    {
                        Sub(col, c, "動変");
                        col.Item().PaddingTop(6).Element(e => GridTable(e, c, MovementCols, MovementRows(r), 8.5f));
                        // Only reading-text sections whose headings begin with the
                        // movement-reading heading are printed, and deep-dive sections are
                        // excluded.
                        TextBlocks(col, c, r.ReadingText, "動変の読み");
                        Sub(col, c, "卦の形");
                        col.Item().PaddingTop(6).Element(e => GridTable(e, c, ShapeCols, ShapeRows(r), 8.5f));
                        Sub(col, c, "六獣断");
                        col.Item().PaddingTop(6).Element(e => GridTable(e, c, BeastCols, BeastRows(r), 8.5f));
                    }))
                : new ChapterDescriptor("movement", doc => Page(doc, c, name, "動変", "動爻がどの爻へ変じ、どう作用するか",
                    col =>
                    {
                        col.Item().PaddingTop(10).Element(e => GridTable(e, c, MovementCols, MovementRows(r), 8.5f));
                        TextBlocks(col, c, r.ReadingText, "動変の読み");
                    })),
            mergeMovementShape
                ? new ChapterDescriptor("shape-beast", _ => { })
                : new ChapterDescriptor("shape-beast", doc => Page(doc, c, name, "卦の形・六獣", "独発・独静・三合などの形と六獣の断",
                    col =>
                    {
                        Sub(col, c, "卦の形");
                        col.Item().PaddingTop(6).Element(e => GridTable(e, c, ShapeCols, ShapeRows(r), 8.5f));
                        Sub(col, c, "六獣断");
                        col.Item().PaddingTop(6).Element(e => GridTable(e, c, BeastCols, BeastRows(r), 8.5f));
                    })),
            new ChapterDescriptor("timing", doc => Page(doc, c, name, "応期", "候補となる日・月と、直近60日のカレンダー",
                col =>
                {
                    // The guidance comes from the reading text section with this exact heading.
                    // When there is none, an empty text line is drawn.
                    col.Item().PaddingTop(8).Text(SectionBody(reading, "応期の見方")).FontSize(9.5f).FontColor(c.Palette.SubInk);
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, TimingCols, TimingRows(r), 8.5f));
                    // Chart index 2 is the 60-day timing calendar.
                    FigureBlock(col, r, c, BramerelPdfContract.ChartTiming, "応期カレンダー（60日）", 440);
                })),
            new ChapterDescriptor("purpose", doc => Narrative(doc, c, name, reading, "占的別の鑑定", "お尋ねの内容に合わせた鑑定文", "占的別の鑑定")),
            new ChapterDescriptor("deep-dive", doc => DeepDiveNarrative(doc, c, name, reading, "深読み解説", "プレミアム解説文庫による、お卦の深い読み筋")),
            new ChapterDescriptor("domain-reading", doc => DomainReadingPages(doc, r, c, name)),
            new ChapterDescriptor("complete-guide", doc => CompleteGuidePages(doc, r, c, name))
        ];
    }

    private static Document BuildStandard(ReportExportRequest r, PdfReportContext c, ReportLayoutSettings? layout)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        // The same standard-chapter settings decide both the merge and the order. Passing
        // different lists would let the two disagree.
        var ordered = ApplyChapterLayout(
            BuildStandardChapterDescriptors(r, c, ShouldMergeMovementShape(layout?.StandardChapters)),
            layout?.StandardChapters);
        return Document.Create(doc =>
        {
            // The cover always comes first. The custom chapter and the closing page always come
            // after the reorderable chapters, whatever the layout says.
            Cover(doc, r, c, "標準版　総合鑑定");
            foreach (var d in ordered) d.Render(doc);
            AppendCustomChapterIfPresent(doc, c, name, layout);
            Closing(doc, c, name, reading, "総合所見");
        });
    }

    /// <summary>
    /// The complete edition has no merge rule, so movement and shape are always separate keys here.
    /// Its keys are independent of the standard ones except where names coincide.
    /// </summary>
    private static List<ChapterDescriptor> BuildCompleteChapterDescriptors(ReportExportRequest r, PdfReportContext c)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        return
        [
            new ChapterDescriptor("cast-basis", doc => Page(doc, c, name, "装卦の全根拠", "暦と卦の導出（月建・日辰・旬空・宮・卦次・世応・六獣・伏神）",
                col =>
                {
                    Sub(col, c, "暦ヘッダ");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHeader)));
                    Sub(col, c, "卦の概要");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHexagram)));
                    Sub(col, c, "装卦の導出");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupDerivation)));
                    // Each deep-dive group prints only when it has summary lines, so these
                    // additions vary from reading to reading.
                    DeepDiveGroups(col, r, c, "本卦の深読み", "流派解説の深読み");
                })),
            new ChapterDescriptor("board-lines", doc => Page(doc, c, name, "六爻盤と六爻表", "本卦・変卦の配置と、納甲干支・六親・世応・六獣・伏神・空破暗動",
                col =>
                {
                    // The board here is 400 wide. The line tables and the branch deep dive follow
                    // on the same flowing page set.
                    FigureBlock(col, r, c, BramerelPdfContract.ChartSixLines, "六爻盤", 400);
                    LinesTables(col, r, c);
                    DeepDiveGroups(col, r, c, "十二支の深読み");
                })),
            new ChapterDescriptor("line-reading", doc => Page(doc, c, name, "六爻全爻の読み", "各爻の六親×旺衰×動静と、その組合せの鑑定文",
                col =>
                {
                    // The same rows feed both the summary table and the per-line commentary below.
                    var rows = Rows(r, "六爻の読み");
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, LineReadingCols,
                        rows.Select(l =>
                        {
                            // Each row is padded to the contract's field count, but only the first
                            // six fields become columns. This matches the six columns after the
                            // position column in LineReadingCols.
                            var f = Fields(l, BramerelPdfContract.LineReadingFieldCount);
                            return new[] { l.Label, f[0], f[1], f[2], f[3], f[4], f[5] };
                        }), 8.5f));
                    // Each line's label and note are kept on one page together, so a note is never
                    // split away from its heading.
                    foreach (var l in rows)
                        col.Item().PaddingTop(8).ShowEntire().Column(inner =>
                        {
                            inner.Item().Text(l.Label).FontSize(10.5f).SemiBold().FontColor(c.Palette.Navy);
                            inner.Item().PaddingTop(2).Text(l.Note).FontSize(10).LineHeight(1.6f).FontColor(c.Palette.Ink);
                        });
                    DeepDiveGroups(col, r, c, "六爻の深読み", "六爻位の深読み");
                })),
            new ChapterDescriptor("yong-system", doc => Page(doc, c, name, "用神体系と用神の力", "用神・原神・忌神・仇神、選定の根拠と旺衰の根拠要素",
                col =>
                {
                    YongBlock(col, r, c);
                    Sub(col, c, "用神の力");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, StrengthCols, StrengthRows(r), 8.5f));
                    FigureBlock(col, r, c, BramerelPdfContract.ChartGauge, "用神の旺衰ゲージ", 400);
                    // Three groups are tried in this order. Any that are empty are skipped.
                    DeepDiveGroups(col, r, c, "用神と世爻の深読み", "用神体系の深読み", "六獣の深読み");
                })),
            new ChapterDescriptor("yong-cycle", doc => CyclePage(doc, r, c, name)),
            new ChapterDescriptor("movement", doc => Page(doc, c, name, "動変の詳細", "動爻の変化と、動変の読み",
                col =>
                {
                    // This overrides the default empty text, so a reading with no moving lines
                    // reads as a static hexagram rather than as missing data.
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, MovementCols, MovementRows(r), 8.5f, "静卦のため、動爻はありません。"));
                    TextBlocks(col, c, reading, "動変の読み");
                    DeepDiveGroups(col, r, c, "動変の深読み");
                })),
            new ChapterDescriptor("shape", doc => Page(doc, c, name, "卦の形と六獣", "独発・独静・三合・六合/六冲などの形と、用神・世爻に臨む六獣",
                col =>
                {
                    Sub(col, c, "卦の形");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, ShapeCols, ShapeRows(r), 8.5f, "特記すべき卦の形はありません。"));
                    Sub(col, c, "六獣断");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, BeastCols, BeastRows(r), 8.5f));
                    DeepDiveGroups(col, r, c, "卦の形の深読み");
                })),
            new ChapterDescriptor("timing-all", doc => Page(doc, c, name, "応期候補の全一覧", "候補日・候補月のすべてと根拠、直近60日のカレンダー",
                col =>
                {
                    col.Item().PaddingTop(8).Text(SectionBody(reading, "応期の見方")).FontSize(9.5f).FontColor(c.Palette.SubInk);
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, TimingCols, TimingRows(r), 8.5f));
                    FigureBlock(col, r, c, BramerelPdfContract.ChartTiming, "応期カレンダー（60日）", 440);
                    DeepDiveGroups(col, r, c, "応期の深読み");
                })),
            new ChapterDescriptor("year-fortune", doc => Page(doc, c, name, "年筮（12か月）", "月建が世爻・用神に及ぼす旺衰（本ソフト独自の目安）", col =>
            {
                var year = Rows(r, "年筮");
                // With no year rows the page still appears, but it shows only an explanatory
                // sentence instead of an empty table.
                if (year.Count == 0) { col.Item().PaddingTop(10).Text("年筮は、この鑑定書では出力されていません。").FontSize(10).FontColor(c.Palette.SubInk); return; }
                col.Item().PaddingTop(10).Element(e => GridTable(e, c, FortuneYearCols, year.Select(l =>
                {
                    // The year row puts the label, the first three fields and the note into the
                    // five year columns; any further fields are not shown.
                    var f = Fields(l, BramerelPdfContract.FortuneYearFieldCount);
                    return new[] { l.Label, f[0], f[1], f[2], l.Note };
                }), 8.5f));
            })),
            new ChapterDescriptor("purpose-reading", doc => Page(doc, c, name, "占的別の読み", "お尋ねの内容に合わせた鑑定文と、世応関係の深読み",
                col =>
                {
                    TextBlocks(col, c, reading, "占的別の鑑定");
                    DeepDiveGroups(col, r, c, "世応関係の深読み");
                })),
            new ChapterDescriptor("domain-reading", doc => DomainReadingPages(doc, r, c, name)),
            new ChapterDescriptor("complete-guide", doc => CompleteGuidePages(doc, r, c, name))
        ];
    }

    private static Document BuildComplete(ReportExportRequest r, PdfReportContext c, ReportLayoutSettings? layout)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        // Only the complete-edition chapter list from the settings applies. The standard list has
        // no effect on this edition.
        var ordered = ApplyChapterLayout(BuildCompleteChapterDescriptors(r, c), layout?.CompleteChapters);
        return Document.Create(doc =>
        {
            Cover(doc, r, c, "完全版　総合鑑定");
            foreach (var d in ordered) d.Render(doc);
            AppendCustomChapterIfPresent(doc, c, name, layout);
            Closing(doc, c, name, reading, "総合所見");
        });
    }

    /// <summary>
    /// A fixed two-page body between the cover and the closing page. Layout settings are not
    /// consulted.
    /// </summary>
    private static Document BuildSummary(ReportExportRequest r, PdfReportContext c)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        return Document.Create(doc =>
        {
            Cover(doc, r, c, "要約版　鑑定書");
            Page(doc, c, name, "卦の概要と六爻盤", "本卦・変卦・動爻と六爻の配置",
                col =>
                {
                    col.Item().PaddingTop(8).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHexagram)));
                    // The board is drawn smaller here, at 330, so it fits on the page under the
                    // fact table.
                    FigureBlock(col, r, c, BramerelPdfContract.ChartSixLines, "六爻盤", 330);
                });
            Page(doc, c, name, "用神と占的別の鑑定", "用神の力と要点",
                col =>
                {
                    col.Item().PaddingTop(8).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupYong)));
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, StrengthCols, StrengthRows(r), 8.5f));
                    // Only the purpose-specific reading sections appear. The closing page still
                    // draws the summary paragraph from the same text.
                    TextBlocks(col, c, reading, "占的別の鑑定");
                });
            Closing(doc, c, name, reading, "総合所見");
        });
    }

    /// <summary>
    /// A fixed page order that also includes the year, month and day fortune pages. Only this
    /// edition calls FortunePages.
    /// </summary>
    private static Document BuildChartDetail(ReportExportRequest r, PdfReportContext c)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        return Document.Create(doc =>
        {
            Cover(doc, r, c, "装卦詳解版");
            Page(doc, c, name, "装卦の根拠（暦）", "月建・日辰・旬空・節入りと日界の取り方",
                col =>
                {
                    col.Item().PaddingTop(8).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHeader)));
                    Sub(col, c, "卦の導出（宮・卦次・世応）");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupHexagram)));
                });
            Page(doc, c, name, "納甲と六爻表", "各爻の納甲干支・六親・六獣と空破暗動",
                col =>
                {
                    LinesTables(col, r, c);
                    // Fixed explanatory sentence under the tables, shown whatever data the request
                    // holds.
                    col.Item().PaddingTop(8).Text("納甲の干支は、本卦の内卦・外卦それぞれの納甲表から各爻に割り当てたものです。六親は卦の属する宮の五行を基準に決まります。").FontSize(9).FontColor(c.Palette.SubInk);
                });
            Page(doc, c, name, "伏神と用神の根拠", "飛神の下に伏す爻と、用神を選んだ理由",
                col =>
                {
                    Sub(col, c, "伏神");
                    // The hidden-line table shows rows from the hidden-line group only; the line
                    // table's own column for them comes from separate fields.
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, HiddenCols, HiddenRows(r), 8.5f));
                    YongBlock(col, r, c);
                });
            Page(doc, c, name, "旺衰の根拠要素", "月建・日辰・動爻・変爻・合冲・空破が旺衰に及ぼす作用",
                col =>
                {
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, StrengthCols, StrengthRows(r), 8.5f));
                    FigureBlock(col, r, c, BramerelPdfContract.ChartGauge, "用神の旺衰ゲージ", 400);
                });
            Page(doc, c, name, "動変の詳細", "動爻の変化と、卦の形・六獣",
                col =>
                {
                    col.Item().PaddingTop(10).Element(e => GridTable(e, c, MovementCols, MovementRows(r), 8.5f));
                    TextBlocks(col, c, reading, "動変の読み");
                    Sub(col, c, "卦の形");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, ShapeCols, ShapeRows(r), 8.5f));
                    Sub(col, c, "六獣断");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, BeastCols, BeastRows(r), 8.5f));
                });
            Page(doc, c, name, "応期候補の一覧", "候補日・候補月と根拠",
                col =>
                {
                    col.Item().PaddingTop(8).Element(e => GridTable(e, c, TimingCols, TimingRows(r), 8.5f));
                    FigureBlock(col, r, c, BramerelPdfContract.ChartTiming, "応期カレンダー（60日）", 440);
                });
            FortunePages(doc, r, c, name);
            Closing(doc, c, name, reading, "総合所見");
        });
    }

    /// <summary>
    /// A fixed sequence for two-person readings. Chart index 3 is reserved for the compatibility
    /// figure.
    /// </summary>
    private static Document BuildCompatibility(ReportExportRequest r, PdfReportContext c)
    {
        var name = r.CustomerName;
        var reading = r.ReadingText;
        return Document.Create(doc =>
        {
            Cover(doc, r, c, "相性鑑定書");
            Page(doc, c, name, "お二人と立卦", "占う方・お相手と、立てた卦",
                col => col.Item().PaddingTop(10).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupCompatFacts))));
            Page(doc, c, name, "相性図と世応の関係", "世爻（ご自身）と応爻（お相手）の関係",
                col =>
                {
                    FigureBlock(col, r, c, BramerelPdfContract.ChartCompatibility, "相性図", 420);
                    Sub(col, c, "世応の関係");
                    col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupCompatRelation)));
                });
            Page(doc, c, name, "六爻表", "相性を立てた卦の六爻",
                col => LinesTables(col, r, c));
            Page(doc, c, name, "5つのスコア", "総合・恋愛・仕事・友情・家族（独自の目安・100点満点）",
                col => col.Item().PaddingTop(10).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupCompatScore))));
            // Two heading prefixes are accepted, so sections starting with either one are printed
            // on this page in the order the reading text gives them.
            Narrative(doc, c, name, reading, "相性の読み", "断定を避けた、関係性の傾向", "相性の傾向", "テーマ別の読み");
            // The deep-dive page is left out when the reading text has no deep-dive sections.
            DeepDiveNarrative(doc, c, name, reading, "相性の深読み", "プレミアム解説文庫による、お卦から見た二人の読み筋");
            Closing(doc, c, name, reading, "相性の総合所見");
        });
    }

    // ---------------------- 共通部品／特定グループの表組み ----------------------

    /// <summary>行のValueを「|」で区切り、決まった段数に揃えて返す（不足分は空欄）。</summary>
    private static string[] Fields(ReadingLineDto l, int n)
    {
        // Split on the pipe character; missing trailing fields become empty strings, and fields
        // beyond n are dropped. Example: "a|b" with n = 4 gives ["a", "b", "", ""]; "a|b|c" with n
        // = 2 gives ["a", "b"].
        var p = l.Value.Split(BramerelPdfContract.FieldSeparator);
        var r = new string[n];
        for (var i = 0; i < n; i++) r[i] = i < p.Length ? p[i] : "";
        return r;
    }

    /// <summary>
    /// Label plus nine fields, matching the ten entries in LineCols.
    /// </summary>
    private static IEnumerable<string[]> LineRows(ReportExportRequest r) => Rows(r, "六爻表").Select(l =>
    {
        var f = Fields(l, BramerelPdfContract.LinesFieldCount);
        return new[] { l.Label, f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8] };
    });

    /// <summary>
    /// Label plus seven fields, matching the eight entries in ChangedCols.
    /// </summary>
    private static IEnumerable<string[]> ChangedRows(ReportExportRequest r) => Rows(r, "変卦表").Select(l =>
    {
        var f = Fields(l, BramerelPdfContract.ChangedFieldCount);
        return new[] { l.Label, f[0], f[1], f[2], f[3], f[4], f[5], f[6] };
    });

    /// <summary>
    /// The label, four fields and the note fill the six StrengthCols columns, with the note shown
    /// as the evidence column.
    /// </summary>
    private static IEnumerable<string[]> StrengthRows(ReportExportRequest r) => Rows(r, "用神の力").Select(l =>
    {
        var f = Fields(l, BramerelPdfContract.StrengthFieldCount);
        return new[] { l.Label, f[0], f[1], f[2], f[3], l.Note };
    });

    /// <summary>
    /// Uses fields 0, 2 and 3. The second field is not shown, so the five columns are date label,
    /// unit, kind, source line and note.
    /// </summary>
    private static IEnumerable<string[]> TimingRows(ReportExportRequest r) => Rows(r, "応期候補").Select(l =>
    {
        var f = Fields(l, BramerelPdfContract.TimingFieldCount);
        return new[] { l.Label, f[0], f[2], f[3], l.Note };
    });

    /// <summary>
    /// The whole Value goes into one cell with no pipe splitting. The same holds for the shape,
    /// beast and hidden-line rows below.
    /// </summary>
    private static IEnumerable<string[]> MovementRows(ReportExportRequest r) => Rows(r, "動変").Select(l =>
        new[] { l.Label, l.Value, l.Note });

    private static IEnumerable<string[]> ShapeRows(ReportExportRequest r) => Rows(r, "卦の形").Select(l => new[] { l.Label, l.Value });

    private static IEnumerable<string[]> BeastRows(ReportExportRequest r) => Rows(r, "六獣断").Select(l => new[] { l.Label, l.Value, l.Note });

    private static IEnumerable<string[]> HiddenRows(ReportExportRequest r) => Rows(r, "伏神").Select(l => new[] { l.Label, l.Value, l.Note });

    private static void Cover(IDocumentContainer doc, ReportExportRequest r, PdfReportContext c, string sub)
    {
        // The cover carries the edition label passed in, together with the customer, theme and
        // rule-set name from the request.
        PdfReportComponents.AddClassicCoverPage(doc, c, r.CustomerName, r.Theme, r.RuleSetName,
            new PdfReportComponents.ClassicCoverContent(
                TitleMain: "断　易　鑑　定　書",
                TitleSub: "―　五行と六親が読み解く、卦の吉凶と応期　―",
                SealChar: "断",
                FormLabel: sub,
                Credo: "本書は断易（五行易）の伝統技法に基づく鑑定資料です。"));
    }

    private static void Header(PageDescriptor page, PdfReportContext c, string name)
    {
        // 既に敬称（様）で終わっていれば付け足さない。
        var shown = name.TrimEnd().EndsWith('様') ? name : name + " 様";
        // Two equal-width halves, with the customer on the left and the practitioner brand
        // right-aligned.
        page.Header().PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Text(shown).FontSize(8.5f).FontColor(c.Palette.SubInk);
            row.RelativeItem().AlignRight().Text(c.Profile.Brand).FontSize(8.5f).FontColor(c.Palette.SubInk);
        });
    }

    /// <summary>指定グループに属する行を、元の並びのまま返す。</summary>
    private static List<ReadingLineDto> Rows(ReportExportRequest r, params string[] groups)
    {
        var src = r.SummaryLines;
        // Null and empty summary lists both give a new empty list. Callers can therefore test
        // Count without checking for null.
        if (src is not { Count: > 0 }) return [];
        // Keeps the incoming order across all requested groups. It does not group them, so lines
        // from two groups stay interleaved as supplied.
        return src.Where(x => groups.Contains(x.Group)).ToList();
    }

    /// <summary>
    /// Each call starts a new QuestPDF page set. Its content flows onto further physical pages when
    /// it overflows, each repeating the header and footer.
    /// </summary>
    private static void Page(IDocumentContainer doc, PdfReportContext c, string name, string title, string sub, Action<ColumnDescriptor> body)
        => doc.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, c);
            Header(page, c, name);
            page.Content().Column(col =>
            {
                // The heading comes before the body content, so every chapter starts with its
                // title and subtitle.
                PdfReportComponents.AddHeading(col, c, title, sub);
                body(col);
            });
            PdfReportComponents.AddFooter(page, c);
        });

    private static void Sub(ColumnDescriptor col, PdfReportContext c, string title)
        => col.Item().PaddingTop(14).Element(e => PdfReportComponents.SectionHeading(e, c, title));

    /// <summary>薄い罫線の格子表。見出しは藍地。幅が正の列は固定幅・中央揃え、
    /// 0は相対幅1、負の値はその絶対値を相対幅とする。</summary>
    private static void GridTable(
        IContainer container,
        PdfReportContext c,
        Col[] cols,
        IEnumerable<string[]> rows,
        float fontSize = 8.5f,
        string emptyText = "該当データなし")
    {
        var p = c.Palette;
        // The rows are materialised once so they can be counted for the empty case and enumerated
        // again for the cells.
        var list = rows.ToList();
        container.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                // Positive widths are fixed points; 0 means relative weight 1; a negative width
                // uses its absolute value as the weight. Example: [40, 0, -3] gives 40 points,
                // then the remaining width split 1:3.
                foreach (var col in cols)
                    if (col.Width > 0) cd.ConstantColumn(col.Width);
                    else cd.RelativeColumn(col.Width == 0 ? 1f : -col.Width);
            });
            t.Header(h =>
            {
                foreach (var col in cols)
                    h.Cell().Background(p.Navy)
                        .Border(0.5f).BorderColor(p.Navy)
                        .Padding(3).AlignMiddle()
                        .AlignCenter()
                        .Text(col.Title).FontSize(8).SemiBold().FontColor("#FFFFFF");
            });
            // With no rows, one cell spans all columns and shows the caller's empty text in place
            // of the body.
            if (list.Count == 0)
            {
                t.Cell().ColumnSpan((uint)cols.Length).Border(0.5f).BorderColor(p.Line)
                    .Padding(6).Text(emptyText).FontSize(9);
                return;
            }
            var i = 0;
            foreach (var row in list)
            {
                // プレミアムの本文ページでは1行おきに和紙色の縞にする。
                var bg = c.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                for (var k = 0; k < cols.Length; k++)
                {
                    // Rows shorter than the column list are padded with blank cells, so the table
                    // grid stays aligned. Values beyond the last column are ignored.
                    var v = k < row.Length ? row[k] : "";
                    var cell = t.Cell().Background(bg).Border(0.5f).BorderColor(p.Line).Padding(3).AlignMiddle();
                    // Only fixed-width columns are centred. Relative columns keep the default
                    // alignment, which suits longer text.
                    if (cols[k].Width > 0) cell = cell.AlignCenter();
                    cell.Text(v).FontSize(fontSize);
                }
                i++;
            }
        });
    }

    /// <summary>項目｜結果｜補足の事実表。見出しは藍地、項目は太字、補足は藍色の小さめの文字。</summary>
    private static void FactTable(IContainer container, PdfReportContext c, IReadOnlyList<ReadingLineDto> rows)
    {
        var p = c.Palette;
        container.Table(t =>
        {
            // No case for zero width here: FactCols has one fixed column and two negative ones,
            // giving 100 points plus a 2:3 split of the rest.
            t.ColumnsDefinition(cd => { foreach (var col in FactCols) if (col.Width > 0) cd.ConstantColumn(col.Width); else cd.RelativeColumn(-col.Width); });
            t.Header(h =>
            {
                foreach (var col in FactCols)
                    h.Cell().Background(p.Navy).Padding(5)
                        .Text(col.Title).FontSize(9.5f).SemiBold().FontColor("#FFFFFF");
            });
            // The spanning empty cell covers all three fact columns.
            if (rows.Count == 0)
            {
                t.Cell().ColumnSpan(3).BorderBottom(1).BorderColor(p.Line).Padding(6).Text("該当データなし").FontSize(9.5f);
                return;
            }
            var i = 0;
            foreach (var row in rows)
            {
                // プレミアムの本文ページでは1行おきに和紙色の縞にする。
                var bg = c.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                // Three cells per row fill the three columns in turn, so each summary line becomes
                // exactly one table row.
                t.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Label).FontSize(9.5f).SemiBold();
                t.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Value).FontSize(9.5f);
                t.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Note).FontSize(9).FontColor(p.Navy);
                i++;
            }
        });
    }

    /// <summary>六爻表＋変卦表（爻位｜陰陽｜動｜干支｜五行｜六親｜世応｜六獣｜伏神｜空破暗動）。</summary>
    private static void LinesTables(ColumnDescriptor col, ReportExportRequest r, PdfReportContext c)
    {
        col.Item().PaddingTop(10).Element(e => GridTable(e, c, LineCols, LineRows(r), 8.5f));
        // Fixed legend under the line table, explaining the symbols in the moving-line column.
        col.Item().PaddingTop(4).Text("動の列：○は老陽、×は老陰（動爻）。上段が上爻です。").FontSize(8.5f).FontColor(c.Palette.SubInk);
        Sub(col, c, "変卦");
        // The custom empty text makes a static hexagram read as having no changed hexagram, rather
        // than as missing data.
        col.Item().PaddingTop(6).Element(e => GridTable(e, c, ChangedCols, ChangedRows(r), 8.5f, "静卦（動爻なし）のため、変卦はありません。"));
    }

    /// <summary>用神体系の事実表＋用神を選んだ根拠。</summary>
    private static void YongBlock(ColumnDescriptor col, ReportExportRequest r, PdfReportContext c)
    {
        Sub(col, c, "用神体系");
        col.Item().PaddingTop(6).Element(e => FactTable(e, c, Rows(r, BramerelPdfContract.GroupYong)));
        // The rationale subheading appears only when rationale lines exist.
        var logic = Rows(r, "用神選定根拠");
        if (logic.Count > 0)
        {
            Sub(col, c, "用神を選んだ根拠");
            foreach (var l in logic)
                col.Item().PaddingTop(5).Text(l.Label.All(char.IsDigit) ? l.Label + "．" + l.Value : l.Label + "：" + l.Value)
                    .FontSize(10).LineHeight(1.6f);
        }
    }

    private static void FortunePages(IDocumentContainer doc, ReportExportRequest r, PdfReportContext c, string name)
    {
        // All three groups are read up front. The two pages below always render and fall back to a
        // notice when their groups are empty.
        var year = Rows(r, "年筮");
        var month = Rows(r, "月筮");
        var day = Rows(r, "日運");
        Page(doc, c, name, "年筮（12か月）", "月建が世爻・用神に及ぼす旺衰（本ソフト独自の目安）",
            col =>
            {
                if (year.Count == 0) { col.Item().PaddingTop(10).Text("年筮は、この鑑定書では出力されていません。").FontSize(10).FontColor(c.Palette.SubInk); return; }
                col.Item().PaddingTop(10).Element(e => GridTable(e, c, FortuneYearCols, year.Select(l =>
                {
                    var f = Fields(l, BramerelPdfContract.FortuneYearFieldCount);
                    return new[] { l.Label, f[0], f[1], f[2], l.Note };
                }), 8.5f));
            });
        Page(doc, c, name, "月筮・日運", "日辰が世爻・用神に及ぼす作用（本ソフト独自の目安）",
            col =>
            {
                if (month.Count == 0 && day.Count == 0) { col.Item().PaddingTop(10).Text("月筮・日運は、この鑑定書では出力されていません。").FontSize(10).FontColor(c.Palette.SubInk); return; }
                // The day table comes before the month calendar, and each is shown only when it
                // has rows.
                if (day.Count > 0)
                {
                    Sub(col, c, "日運");
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, FortuneDayCols, day.Select(DayRow), 8.5f));
                }
                if (month.Count > 0)
                {
                    Sub(col, c, "月筮カレンダー");
                    // The month calendar uses a slightly smaller font, 8 instead of 8.5, probably
                    // because it has more rows.
                    col.Item().PaddingTop(6).Element(e => GridTable(e, c, FortuneDayCols, month.Select(DayRow), 8f));
                }
            });
    }

    /// <summary>
    /// Drops field 0. The label and fields 1 to 4 fill the five FortuneDayCols columns: date,
    /// day-to-world effect, world, day-to-use effect and use.
    /// </summary>
    internal static string[] DayRow(ReadingLineDto l)
    {
        var f = Fields(l, BramerelPdfContract.FortuneMonthFieldCount);
        return new[] { l.Label, f[1], f[2], f[3], f[4] };
    }

    /// <summary>
    /// Ten columns. The hidden-line column has width 0, so it takes whatever width the fixed
    /// columns leave.
    /// </summary>
    private static readonly Col[] LineCols =
    [
        new("爻位", 34), new("陰陽", 26), new("動", 22), new("干支", 56),
        new("五行", 40), new("六親", 36), new("世応", 26), new("六獣", 34),
        new("伏神", 0), new("空破暗動", 76)
    ];

    private static readonly Col[] ChangedCols =
    [
        new("爻位", 34), new("陰陽", 26), new("動", 22), new("干支", 56),
        new("五行", 40), new("六親", 36), new("動爻からの関係", 0), new("空破", 76)
    ];

    private static readonly Col[] StrengthCols =
    [
        new("区分", 40), new("対象", 82), new("旺衰", 36), new("月令", 36), new("事実", 80), new("根拠要素", 0)
    ];

    private static readonly Col[] TimingCols =
    [
        new("日付", 134), new("単位", 28), new("種別", 62), new("根拠爻", 52), new("根拠", 0)
    ];

    private static readonly Col[] FortuneYearCols =
    [
        new("月", 36), new("期間", 118), new("世爻", 50), new("用神", 50), new("解説", 0)
    ];

    /// <summary>
    /// Two relative columns of weight 1 share the width left after the two fixed columns and the
    /// 138-point date column.
    /// </summary>
    private static readonly Col[] FortuneDayCols =
    [
        new("日付", 138), new("日辰が世爻へ", 0), new("世爻", 50), new("日辰が用神へ", 0), new("用神", 50)
    ];

    /// <summary>
    /// Negative widths give the result and note columns a 2:3 share of the width after the
    /// 100-point item column.
    /// </summary>
    private static readonly Col[] FactCols =
    [
        new("項目", 100), new("結果", -2), new("補足", -3)
    ];

    /// <summary>
    /// Every deep-dive and premium chapter method checks this first and adds no page when it is
    /// false.
    /// </summary>
    private static readonly bool DeepDiveAllowed = true;

    private static readonly Col[] LineReadingCols =
    [
        new("爻位", 48), new("六親", 36), new("干支五行", 62), new("旺衰", 28), new("月令", 28),
        new("動静", 0), new("事実", 0)
    ];

    /// <summary>
    /// The middle and last columns share the remaining width 3:2.
    /// </summary>
    private static readonly Col[] MovementCols =
    [
        new("動爻", 40), new("変化（変化前 → 変化後）", -3), new("関係", -2)
    ];

    private static readonly Col[] ShapeCols =
    [
        new("名称", 80), new("解説", 0)
    ];

    private static readonly Col[] BeastCols =
    [
        new("位置", 70), new("六獣・爻", 80), new("解説", 0)
    ];

    private static readonly Col[] HiddenCols =
    [
        new("爻位", 40), new("伏神", -3), new("飛神", -2)
    ];

    /// <summary>六親生剋サイクル図のページ。五行環に用神・原神・忌神・仇神を配した図と、
    /// 六親ごとの役割・旺衰の表を出す。行も図も無ければページを作らない。</summary>
    private static void CyclePage(IDocumentContainer doc, ReportExportRequest r, PdfReportContext c, string name)
    {
        if (!DeepDiveAllowed) return;
        // A row labelled "__header__" is a header marker, not data, and is excluded from the
        // table.
        var rows = Rows(r, "六親生剋サイクル").Where(x => x.Label != "__header__").ToList();
        // The page appears if there is either table data or a cycle chart at index 4. With the
        // chart but no rows, the table shows its empty-data text.
        if (rows.Count == 0 && !TryGetSvg(r, BramerelPdfContract.ChartCycle, out _)) return;
        Page(doc, c, name, "六親生剋サイクル図", "五行環に用神・原神・忌神・仇神を配し、相生・相剋の矢印と旺衰を重ねた図",
            col =>
            {
                FigureBlock(col, r, c, BramerelPdfContract.ChartCycle, "六親生剋サイクル図", 430);
                Sub(col, c, "六親ごとの役割と旺衰");
                col.Item().PaddingTop(6).Element(e => GridTable(e, c, CycleCols,
                    rows.Select(l =>
                    {
                        // The label plus four fields fill the five CycleCols columns.
                        var f = Fields(l, 4);
                        return new[] { l.Label, f[0], f[1], f[2], f[3] };
                    }), 8.5f));
            });
    }

    private static readonly Col[] CycleCols =
    [
        new("六親", 40), new("五行", 30), new("役割", 52), new("卦での位置", 0), new("旺衰（月令）", 76)
    ];

    private static void DomainReadingPages(IDocumentContainer doc, ReportExportRequest r, PdfReportContext c, string name)
    {
        if (!DeepDiveAllowed) return;
        var matrix = Rows(r, "六爻位×人生領域");
        var detail = Rows(r, "人生領域の用神");
        // The page is skipped only when both the matrix and the detail groups are empty.
        if (matrix.Count == 0 && detail.Count == 0) return;

        // 領域の見出し行があればその並びを、無ければ既定の領域一覧を列にする。
        var header = matrix.FirstOrDefault(l => l.Label == "__header__");
        var domains = header == null
            ? BramerelPremiumChapters.Domains.Select(d => d.Item1).ToArray()
            : header.Value.Split(BramerelPdfContract.FieldSeparator);
        var cols = new List<Col>
        {
            new("六爻位", 0)
        };
        // One 66-point column per domain, plus a leading relative column that absorbs the leftover
        // width. Many domains can therefore squeeze the first column.
        cols.AddRange(domains.Select(d => new Col(d, 66)));
        Page(doc, c, name, "六爻位×人生領域", "総合・恋愛・仕事・金運・健康の各領域で、六爻の各位が用神・原神・忌神・仇神のどれにあたるか",
            col =>
            {
                var body = matrix.Where(l => l.Label != "__header__").ToList();
                col.Item().PaddingTop(10).Element(e => GridTable(e, c, cols.ToArray(),
                    body.Select(l =>
                    {
                        // Each body row is padded or truncated to the domain count, so it lines up
                        // with the header-derived columns.
                        var f = Fields(l, domains.Length);
                        return new[] { l.Label }.Concat(f).ToArray();
                    }), 8.5f));
                col.Item().PaddingTop(4).Text("各領域の代表の占的（総合＝自分の運勢・恋愛＝恋愛・結婚・仕事＝仕事・転職・金運＝金運・財産・健康＝自分の健康）で、用神体系を引き直した結果です。表の旺・平・弱は、その爻の旺衰（3段）です。").FontSize(8.5f).LineHeight(1.5f).FontColor(c.Palette.SubInk);
                col.Item().PaddingTop(12).Text("領域ごとの用神と読み").FontSize(11.5f).SemiBold().FontColor(c.Palette.Navy);
                // Each domain's label, use-god line and reading stay on one page together.
                foreach (var l in detail)
                    col.Item().PaddingTop(6).ShowEntire().Column(inner =>
                    {
                        inner.Item().Text(l.Label).FontSize(10.6f).SemiBold().FontColor(c.Palette.Enji);
                        inner.Item().PaddingTop(1).Text(l.Value).FontSize(9f).FontColor(c.Palette.SubInk);
                        inner.Item().PaddingTop(2).Text(l.Note).FontSize(9.6f).LineHeight(1.5f).FontColor(c.Palette.Ink);
                    });
            });
    }

    /// <summary>六親・六獣・卦の形の完全ガイド。六親・六獣は全件、卦の形はこの卦に現れたものだけを載せる。
    /// どのグループにも行が無ければページを作らない。</summary>
    private static void CompleteGuidePages(IDocumentContainer doc, ReportExportRequest r, PdfReportContext c, string name)
    {
        if (!DeepDiveAllowed) return;
        var groups = new (string Group, string Title, string Subtitle)[]
        {
            ("六親完全ガイド", "六親（5）の完全ガイド", "父母・兄弟・子孫・妻財・官鬼の象意と、この卦での位置"),
            ("六獣完全ガイド", "六獣（6）の完全ガイド", "青龍・朱雀・勾陳・螣蛇・白虎・玄武の象意と、この卦での位置"),
            ("卦の形ガイド（該当分）", "卦の形ガイド（該当分）", "この卦に現れている六合・六冲・遊魂・帰魂・反吟・伏吟のみを掲載")
        };
        // The page is added only when at least one of the three groups has rows. Empty groups
        // inside the page are skipped.
        if (!groups.Any(g => Rows(r, g.Group).Count > 0)) return;
        Page(doc, c, name, "六親・六獣・卦の形の完全ガイド", "象意の全件と、この卦に現れた卦の形の深掘り", col =>
        {
            foreach (var (group, title, subtitle) in groups)
            {
                var rows = Rows(r, group);
                if (rows.Count == 0) continue;
                var withHeading = true;
                foreach (var row in rows)
                {
                    // The group title, subtitle and rule go into the same unbreakable block as the
                    // first entry, so a title never ends a page without any content under it.
                    var first = withHeading;
                    withHeading = false;
                    col.Item().PaddingTop(first ? 14 : 8).ShowEntire().Column(item =>
                    {
                        if (first)
                        {
                            item.Item().Text(title).FontSize(13).Bold().FontColor(c.Palette.Navy);
                            item.Item().Text(subtitle).FontSize(9).FontColor(c.Palette.SubInk);
                            item.Item().PaddingTop(3).PaddingBottom(7).LineHorizontal(0.8f).LineColor(c.Palette.Gold);
                        }
                        item.Item().Row(rr =>
                        {
                            rr.AutoItem().Text(row.Label).FontSize(10.6f).Bold().FontColor(c.Palette.Enji);
                            rr.ConstantItem(8);
                            // The value is bottom-aligned so it sits on the same baseline region
                            // as the larger bold label.
                            rr.RelativeItem().AlignBottom().Text(row.Value).FontSize(8.8f).FontColor(c.Palette.SubInk);
                        });
                        item.Item().PaddingTop(2).Text(row.Note).FontSize(9.4f).LineHeight(1.55f);
                    });
                }
            }
        });
    }

    /// <summary>鑑定文から指定見出しの本文を取り出す（無ければ空文字）。</summary>
    private static string SectionBody(string text, string heading)
        => PdfReportComponents.SplitReadingTextOrdered(text)
            .FirstOrDefault(s => s.Heading == heading).Body ?? "";

    /// <summary>指定見出しの本文を見出しごとの段で出す（占的別の鑑定 等）。</summary>
    private static void TextBlocks(ColumnDescriptor col, PdfReportContext c, string text, params string[] onlyHeadings)
    {
        var visible = PdfReportComponents.SplitReadingTextOrdered(text)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body) && !BramerelDeepDive.IsDeepDiveHeading(s.Heading) && onlyHeadings.Any(k => s.Heading.StartsWith(k, StringComparison.Ordinal)))
            .ToList();
        foreach (var (heading, body) in visible)
        {
            col.Item().PaddingTop(15).Element(e => PdfReportComponents.SectionHeading(e, c, heading));
            col.Item().PaddingTop(6).Text(body).FontSize(10.5f).LineHeight(1.7f).FontColor(c.Palette.Ink);
        }
    }

    /// <summary>指定見出しの本文を独立ページで出す。該当見出しが無ければ空ページを作らない。</summary>
    private static void Narrative(IDocumentContainer doc, PdfReportContext c, string name, string text, string title, string sub, params string[] onlyHeadings)
    {
        // Uses the same filter as TextBlocks, so a page is created only when TextBlocks would
        // print something. The two filters must stay identical, or blank pages would appear.
        if (!PdfReportComponents.SplitReadingTextOrdered(text).Any(s => !string.IsNullOrWhiteSpace(s.Body) && !BramerelDeepDive.IsDeepDiveHeading(s.Heading) && onlyHeadings.Any(k => s.Heading.StartsWith(k, StringComparison.Ordinal)))) return;
        Page(doc, c, name, title, sub, col => TextBlocks(col, c, text, onlyHeadings));
    }

    private static void DeepDiveNarrative(IDocumentContainer doc, PdfReportContext c, string name, string text, string title, string sub)
    {
        if (!DeepDiveAllowed) return;
        // Selects the opposite of TextBlocks: only the deep-dive headings, in their text order.
        var sections = PdfReportComponents.SplitReadingTextOrdered(text)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body) && BramerelDeepDive.IsDeepDiveHeading(s.Heading))
            .ToList();
        if (sections.Count == 0) return;
        Page(doc, c, name, title, sub, col =>
        {
            foreach (var (heading, body) in sections)
            {
                // Blank lines are dropped and each line is trimmed, so a marker placed after
                // indentation is still recognised in DeepDiveLine.
                var lines = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // 見出しと最初の2行は同じページにまとめる。
                col.Item().ShowEntire().Column(first =>
                {
                    first.Item().PaddingTop(15).Element(e => PdfReportComponents.SectionHeading(e, c, heading));
                    foreach (var line in lines.Take(2)) DeepDiveLine(first, c, line);
                });
                // Lines after the first two flow freely and may break across pages.
                foreach (var line in lines.Skip(2)) DeepDiveLine(col, c, line);
            }
        });
    }

    private static void DeepDiveLine(ColumnDescriptor col, PdfReportContext c, string line)
    {
        // A line that starts with the marker becomes a navy subheading with the marker removed.
        // Any other line is body text.
        if (line.StartsWith("◆", StringComparison.Ordinal))
        {
            col.Item().PaddingTop(9).Text(line["◆".Length..]).FontSize(10.5f).SemiBold().FontColor(c.Palette.Navy);
            return;
        }
        col.Item().PaddingTop(3).Text(line).FontSize(10).LineHeight(1.65f).FontColor(c.Palette.Ink);
    }

    private static void DeepDiveGroups(ColumnDescriptor col, ReportExportRequest r, PdfReportContext c, params string[] groups)
    {
        foreach (var group in groups)
        {
            var rows = Rows(r, group);
            if (rows.Count == 0) continue;
            var withHeading = true;
            foreach (var row in rows)
            {
                var first = withHeading;
                withHeading = false;
                col.Item().ShowEntire().Column(item =>
                {
                    // The group name itself becomes the section heading, shown only once above the
                    // group's first row.
                    if (first) item.Item().PaddingTop(14).Element(e => PdfReportComponents.SectionHeading(e, c, group));
                    item.Item().PaddingTop(8).Text(row.Label).FontSize(10.5f).SemiBold().FontColor(c.Palette.Navy);
                    item.Item().PaddingTop(2).Text(row.Note).FontSize(10).LineHeight(1.6f).FontColor(c.Palette.Ink);
                });
            }
        }
    }

    private static bool TryGetSvg(ReportExportRequest r, int index, out string svg)
    {
        var svgs = r.ChartSvgs;
        // Returns false when the list is null, too short for the index or holds a blank string at
        // that index. Indexes used: 0 board, 1 gauge, 2 calendar, 3 compatibility, 4 cycle.
        if (svgs is not null && svgs.Count > index && !string.IsNullOrWhiteSpace(svgs[index]))
        {
            svg = svgs[index];
            return true;
        }
        svg = string.Empty;
        return false;
    }

    private static void FigureBlock(ColumnDescriptor col, ReportExportRequest r, PdfReportContext c, int index, string title, float width)
    {
        var p = c.Palette;
        // The title and the figure, or its placeholder, are kept on one page together.
        col.Item().PaddingTop(12).ShowEntire().Column(inner =>
        {
            inner.Item().Text(title).FontSize(11).SemiBold().FontColor(p.Navy);
            if (TryGetSvg(r, index, out var svg))
            {
                // The width caps the SVG at the given size, and it is centred inside a
                // washi-coloured framed box.
                inner.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).AlignCenter().Width(width).Svg(svg);
                return;
            }
            // Without an SVG, a bordered notice takes the figure's place, so the page keeps its
            // layout.
            inner.Item().PaddingTop(6).Border(1).BorderColor(p.Line).Padding(10).Text("図版なし（画面から出力すると盤図が入ります）").FontSize(9.5f).FontColor(p.SubInk);
        });
    }

    /// <summary>総合所見・鑑定士メモ欄・免責事項（ご利用にあたっての注記を含む）の締めページ。</summary>
    private static void Closing(IDocumentContainer doc, PdfReportContext c, string name, string text, string summaryHeading)
    {
        var p = c.Palette;
        // Looks up the section by exact heading; a missing section leaves the extra notes empty.
        var notes = PdfReportComponents.SplitReadingText(text).TryGetValue("ご利用にあたって", out var n) ? n : "";
        doc.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, c);
            Header(page, c, name);
            page.Content().Column(col =>
            {
                PdfReportComponents.AddHeading(col, c, "総合所見・ご利用にあたって", null);
                // 総合所見
                col.Item().PaddingTop(12).ShowEntire()
                    .Background(p.Washi).Border(1f).BorderColor(p.Line).Padding(14)
                    .Text(PdfReportComponents.FirstParagraph(text, summaryHeading))
                    .FontSize(10.5f).LineHeight(1.6f);
                // 鑑定士メモ（手書き欄）
                col.Item().PaddingTop(16).Text("鑑定士メモ").FontSize(11f).SemiBold().FontColor(p.Navy);
                // An empty fixed-height box, left blank for handwritten notes on the printed copy.
                col.Item().PaddingTop(4).Border(1f).BorderColor(p.Line).Height(110).Padding(8).Text("").FontSize(10);
                // 免責事項（固定文＋ご利用にあたっての注記）
                col.Item().PaddingTop(18).Text("免責事項").FontSize(11f).SemiBold().FontColor(p.Enji);
                // The profile disclaimer comes first, then the notes on their own line when
                // present, then a fixed sentence asking readers not to copy or reprint the report.
                col.Item().PaddingTop(4).Text(c.Profile.Disclaimer
                    + (string.IsNullOrWhiteSpace(notes) ? "" : "\n" + notes)
                    + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, c);
        });
    }

    /// <summary>表の列。幅が正なら固定幅、0なら相対幅1、負ならその絶対値の相対幅。</summary>
    private readonly record struct Col(string Title, float Width);

    /// <summary>章のキーと、その章のページを組み立てる処理。</summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);
}
