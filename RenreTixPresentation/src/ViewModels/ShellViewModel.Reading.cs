/*
 * Drives the reading workflow of the main window. It turns the intake fields into a reading
 * request, has the composer build a reading document, and pushes that document into the narrative
 * text, the charts and the premium panels. ExecuteReading and CastNow always cast anew.
 * RecomputeChart instead reuses the random cast kept in _currentCast, so editing fields after a
 * reading redraws without recasting. _suppressRecompute makes RecomputeChart return early while a
 * batch of fields is being set. Exports are gated on the premium edition outside trial mode, and
 * PDF requests are refused unless the current input still yields the subject key of the shown
 * reading.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Pdf;
using RenreTix.Presentation.Models;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;

namespace RenreTix.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Writes the shown reading as text or RTF under Documents/RenreTix/Exports. Every outcome,
    /// including an exception, is reported through OfficeTextExportStatus instead of being thrown.
    /// </summary>
    [RelayCommand]
    private void ExportOfficeText(string format)
    {
        if (!RenreTix.Presentation.Navigation.AppEdition.IsPremium || IsTrial) {
            OfficeTextExportStatus = "テキスト/RTF書き出しはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
            return;
        }
        var doc = LastDocument;
        // A reading must have run first: the exporter must be present, LastDocument set and
        // PreviewText non-blank.
        if (_textReportExporter is null || doc is null || string.IsNullOrWhiteSpace(PreviewText)) {
            OfficeTextExportStatus = "テキスト/RTF書き出しは鑑定実行後に行えます。";
            return;
        }
        try {
            // Only "rtf" in any letter case selects RTF; any other value, null included, writes
            // plain text.
            bool asRtf = string.Equals(format, "rtf", StringComparison.OrdinalIgnoreCase);
            var outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RenreTix", "Exports");
            // The editor text is preferred so the reader's edits reach the file; only a null
            // editor falls back to PreviewText, and an empty editor string is passed on as it is.
            var request = new TextReportExportRequest(
                doc.Subject.DisplayName,
                doc.YongShen.PurposeLabel,
                SelectedRuleSetName,
                ReadingEditorText ?? PreviewText ?? "",
                BramerelTextReportSummary.Build(doc),
                outDir,
                asRtf ? TextReportFormat.Rtf : TextReportFormat.Txt,
                CurrentProfile());
            var result = _textReportExporter.Export(request);
            // The output path is added on a second line only when the exporter reports one, while
            // StatusMessage below gets the message alone.
            OfficeTextExportStatus = string.IsNullOrEmpty(result.OutputPath)
                ? result.Message
                : result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception ex) {
            OfficeTextExportStatus = "書き出しに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Exports appointments starting at a given date over a span of days as an .ics file in the
    /// same exports folder.
    /// </summary>
    [RelayCommand]
    private void ExportAppointmentsIcs()
    {
        if (!RenreTix.Presentation.Navigation.AppEdition.IsPremium || IsTrial) {
            IcsExportStatus = "予約のカレンダー書き出し（.ics）はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
            return;
        }
        if (_icsExporter is null) {
            IcsExportStatus = "書き出し機能を利用できません。";
            return;
        }
        // The start date has no default: an unparsable date stops the export, unlike the day count
        // below.
        if (!DateOnly.TryParse(IcsFromDateText, out var from)) {
            IcsExportStatus = "開始日は yyyy/MM/dd 形式で入力してください。";
            return;
        }
        // A missing, non-numeric, zero or negative count falls back to 30; e.g. "0" gives 30 and
        // "7" gives 7.
        int days = int.TryParse(IcsDaysText, out var d) && d >= 1 ? d : 30;
        try {
            var outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RenreTix", "Exports");
            // ToList hands the exporter a copy of the collection as it stands at this moment.
            var result = _icsExporter.Export(new IcsExportRequest(Appointments.ToList(), from, days, outDir));
            IcsExportStatus = string.IsNullOrEmpty(result.OutputPath)
                ? result.Message
                : result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception ex) {
            IcsExportStatus = "書き出しに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// RefreshYongCycle leaves the SVG empty outside premium non-trial mode or without a document,
    /// so this flag also tells the view whether the chart exists.
    /// </summary>
    public bool HasYongCycle => !string.IsNullOrEmpty(YongCycleSvg);

    /// <summary>立卦法の現在値。</summary>
    public CastMethod SelectedCastMethod => CastMethodCatalog.OfLabel(SelectedCastMethodLabel);

    /// <summary>立卦法のヒント。</summary>
    public string CastMethodHint => CastMethodCatalog.Hint(SelectedCastMethod);

    /// <summary>立卦法が手動入力なら true（手動入力欄カードを出す）。</summary>
    public bool UsesManualInput => SelectedCastMethod == CastMethod.Manual;

    /// <summary>立卦法が乱数なら true（再現用シード欄カードを出す）。</summary>
    public bool UsesCoinInput => SelectedCastMethod == CastMethod.Coin;

    /// <summary>選択中の占的のヒント。</summary>
    public string PurposeHint => PurposeCatalog.Hint(_masters, PurposeCatalog.OfLabel(SelectedPurposeLabel));

    /// <summary>立卦日時欄: 試算版は固定、現在使用のときは自動更新。</summary>
    public bool IsCastMomentEditable => !IsTrial && !IntakeUseNow;

    // 日本時間（JST）の現在時刻を分単位で返す。
    private static DateTime NowJst()
    {
        // Converts the UTC clock by JstOffset instead of reading the local clock, so the machine's
        // time zone does not move the cast moment.
        var jst = DateTimeOffset.UtcNow.ToOffset(JstOffset).DateTime;
        // Seconds are dropped and the kind set to Unspecified, matching the minute-level text
        // fields and the Unspecified moments built in BuildRequest.
        return new DateTime(jst.Year, jst.Month, jst.Day, jst.Hour, jst.Minute, 0, DateTimeKind.Unspecified);
    }

    /// <summary>手動入力欄に見本の6値を入れる。</summary>
    [RelayCommand]
    private void FillManualSample() => ManualLinesText = "7 8 9 7 8 6";

    /// <summary>
    /// Both fields are written with _suppressRecompute set, so RecomputeChart returns early instead
    /// of running on a date and time that are only half updated; finally clears the flag even if a
    /// setter throws.
    /// </summary>
    private void SetCastMomentToNow()
    {
        var now = NowJst();
        _suppressRecompute = true;
        try {
            IntakeCastDateText = now.ToString("yyyy/MM/dd");
            IntakeCastTimeText = now.ToString("HH:mm");
        } finally {
            _suppressRecompute = false;
        }
    }

    /// <summary>
    /// Only the two exact labels are recognised; anything else, 不明 and empty text included, becomes
    /// Unknown, which GenderLabel renders back as 不明.
    /// </summary>
    private static Gender ParseGenderLabel(string label) => label switch {
        "男" => Gender.Male,
        "女" => Gender.Female,
        _ => Gender.Unknown,
    };

    private static string GenderLabel(Gender gender) => gender switch {
        Gender.Male => "男",
        Gender.Female => "女",
        _ => "不明",
    };

    /// <summary>手動入力の読み取り。
    /// 数字を6つ（初爻→上爻）。区切りは問わない。
    /// 6=老陰 7=少陽 8=少陰 9=老陽。それ以外の数字は拒否する。</summary>
    private static bool TryParseManualLines(string? text, out IReadOnlyList<LineValue> lines, out string? error)
    {
        var list = new System.Collections.Generic.List<LineValue>();
        // Each Digit match is parsed and checked on its own and all other characters are skipped,
        // so separators of any kind, or none, are accepted.
        foreach (Match m in Digit.Matches(text ?? "")) {
            int digit = int.Parse(m.Value);
            // The first value outside 6 to 9 stops parsing at once with an empty list, so a bad
            // digit never produces the count message.
            if (digit is < 6 or > 9) {
                lines = Array.Empty<LineValue>();
                error = "手動入力は 6（老陰）・7（少陽）・8（少陰）・9（老陽）の数字だけを使ってください。";
                return false;
            }
            list.Add((LineValue)digit);
        }
        // lines is assigned before the count check, so a wrong count still returns the parsed
        // values with the error; e.g. five digits give a message naming 5.
        lines = list;
        if (list.Count != 6) {
            error = $"手動入力は初爻から上爻まで6つの数字が必要です（いま {list.Count} 個）。";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>氏名の前後の空白を除く。</summary>
    private static string NormalizeName(string? s) => (s ?? "").Trim();

    /// <summary>
    /// Returns null with an error when input is unusable. With forceNewCast false and a non-manual
    /// method it reuses _currentCast, and it returns null with error still null when there is no
    /// random cast to reuse.
    /// </summary>
    private BramerelReadingRequest? BuildRequest(out string? error, bool forceNewCast = false, DateTime? fixedMoment = null, long? seedOverride = null)
    {
        error = null;
        // Trial mode ignores the typed name and also fixes the moment and purpose below, so every
        // trial reading is of the sample.
        var name = IsTrial ? TrialSampleName : NormalizeName(IntakeDisplayName);
        if (name.Length == 0) {
            error = "氏名を入力してください。";
            return null;
        }
        DateTime moment;
        // Precedence for the moment: trial moment first, then the caller's fixedMoment, then the
        // date and time fields.
        if (IsTrial) {
            moment = TrialFixedMoment;
        } else if (fixedMoment is { } boundMoment) {
            // 指定された立卦時刻をそのまま使う。
            moment = boundMoment;
        } else if (!DateOnly.TryParse(IntakeCastDateText, out var d)) {
            error = "立卦日時の日付は yyyy/MM/dd 形式で入力してください。";
            return null;
        } else {
            // An empty or unparsable time defaults to 12:00, whereas an unparsable date is an
            // error.
            var t = TimeOnly.TryParse(IntakeCastTimeText, out var tp) ? tp : new TimeOnly(12, 0);
            moment = DateTime.SpecifyKind(d.ToDateTime(t), DateTimeKind.Unspecified);
        }
        var purpose = IsTrial ? Purpose.Fortune : PurposeCatalog.OfLabel(SelectedPurposeLabel);
        var question = (IntakeQuestion ?? "").Trim();
        // The moment is read as JST wall time by pairing it with JstOffset.
        var offset = new DateTimeOffset(moment, JstOffset);
        // 選択中の顧客と氏名が一致するときだけ顧客IDを結び付ける。
        var record = SelectedCustomer;
        // Compared exactly with the trimmed name, so a differently spelled name, or the trial
        // sample name, leaves the reading unlinked from the customer.
        string? customerId = record is not null && record.DisplayName == name ? record.CustomerId : null;

        CastResult? existing = null;
        CastRequest? castRequest = null;
        // Manual casting recasts from the six typed values even when forceNewCast is false, so
        // edits to them change the chart on the next recompute.
        if (SelectedCastMethod == CastMethod.Manual) {
            if (!TryParseManualLines(ManualLinesText, out var manualLines, out error)) return null;
            // 手動入力は入力欄の6値から毎回立卦する。
            castRequest = new CastRequest(
                CastMethod.Manual,
                Question: question.Length == 0 ? null : question,
                ManualLines: manualLines,
                CastAt: offset);
        } else if (forceNewCast) {
            // seedOverride wins; otherwise the trimmed seed text is used when it parses as a long,
            // and blank or invalid text gives a null seed.
            var seed = seedOverride ?? (long.TryParse((CoinSeedText ?? "").Trim(), out var s) ? (long?)s : null);
            // シードを指定すると同じ卦を再現できる。
            castRequest = new CastRequest(
                CastMethod.Coin,
                Question: question.Length == 0 ? null : question,
                Seed: seed,
                CastAt: offset);
        } else {
            var current = _currentCast;
            // Only a random cast is reused; with no cast, or a cast of another method, no request
            // can be built.
            if (current is { Method: CastMethod.Coin }) {
                existing = current;
            } else {
                return null;
            }
        }
        return new BramerelReadingRequest(
            name, customerId, ParseGenderLabel(IntakeGenderText),
            question, purpose, moment, CurrentSelectedProfile(),
            Cast: existing, CastRequest: castRequest);
    }

    /// <summary>
    /// Builds with a fresh cast, composes, displays, records a snapshot and saves a session. The
    /// snapshot and session steps catch their own failures, so only building, composing or
    /// displaying can produce the error message.
    /// </summary>
    [RelayCommand]
    private void ExecuteReading()
    {
        if (IntakeUseNow && !IsTrial) SetCastMomentToNow();
        var request = BuildRequest(out var error, forceNewCast: true);
        if (request is null) {
            StatusMessage = error ?? "鑑定を実行できませんでした。";
            return;
        }
        try {
            var document = _readingComposer.Compose(request);
            // Kept so that later RecomputeChart calls rebuild from this cast instead of returning
            // null.
            _currentCast = document.Cast; // 計算量削減: 以後のリビルドで装卦を再利用する
            ApplyDocument(document, request);
            RecordReadingSnapshot(document, request);
            try { _ = SaveReadingSessionAsync(request); } catch { /* 永続化失敗でも鑑定表示は成功 */ }
            StatusMessage = "鑑定を実行しました。";
            // The chart screen is shown only after a successful reading.
            SelectedScreen = Navigation.AppScreen.Chart;
        }
        catch (Exception ex)
        {
            StatusMessage = "鑑定実行でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// The method and IntakeUseNow are changed under _suppressRecompute, so those changes cannot
    /// recompute against the old cast before the new one is made.
    /// </summary>
    [RelayCommand]
    private void CastNow()
    {
        _suppressRecompute = true;
        try {
            // 既定の立卦法に戻し、現在時刻で鑑定する。
            SelectedCastMethodLabel = CastMethodCatalog.Labels[0];
            if (!IsTrial) IntakeUseNow = true;
        } finally {
            _suppressRecompute = false;
        }
        // Called only after the flag is cleared, because ExecuteReading sets the flag itself
        // through SetCastMomentToNow, and its finally would clear the flag early if the calls were
        // nested.
        ExecuteReading();
    }

    /// <summary>起動時に見本シードで初期の鑑定を作る。</summary>
    private void ComposeInitialSample()
    {
        try {
            // SampleCoinSeed makes the startup reading the same on every launch; nothing is
            // recorded or saved, and errors are discarded.
            var request = BuildRequest(out _, forceNewCast: true, seedOverride: SampleCoinSeed);
            if (request is null) return;
            var document = _readingComposer.Compose(request);
            _currentCast = document.Cast;   // 計算量削減: 以後のリビルドで装卦を再利用する
            ApplyDocument(document, request);
        } catch {
            // 起動時に落とさない。
        }
    }

    private void RecordReadingSnapshot(BramerelReadingDocument document, BramerelReadingRequest request)
    {
        // Only premium non-trial readings linked to a customer are stored; an unlinked reading
        // leaves no snapshot.
        if (!Navigation.AppEdition.IsPremium || IsTrial || string.IsNullOrWhiteSpace(request.CustomerId)) return;
        try {
            _snapshotStore.Append(request.CustomerId, ReadingSnapshotFactory.From(document, DateTimeOffset.Now));
        } catch {
            /* 鑑定書記録の保存は補助的。失敗してもユーザーの鑑定を止めない */
        }
    }

private async Task SaveReadingSessionAsync(BramerelReadingRequest request)
    {
        // Saves only when the request is linked to the customer still selected; an unlinked
        // request has a null CustomerId and never matches.
        if (SelectedCustomer is null || request.CustomerId != SelectedCustomer.CustomerId) return;
        try {
            var label = PurposeCatalog.LabelOf(request.Purpose);
            // The session name is the purpose label plus the question cut to 20 characters; e.g. a
            // 25-character question keeps its first 20 and gains "…".
            var name = request.Question.Length == 0 ? label : label + "：" + Truncate(request.Question, 20);
            await _createReadingSession.ExecuteAsync(
                new CreateReadingSessionRequest(SelectedCustomer.CustomerId, request.Profile.Id, name, "", "", "", "", ""), default);
        }
        catch { /* 永続化失敗は鑑定実行を止めない */ }
    }

    private static string Truncate(string s, int max) => s.Length > max ? s.Substring(0, max) + "…" : s;

    /// <summary>
    /// Redraws from the current fields with the kept cast. It returns quietly while suppressed or
    /// when BuildRequest fails, leaving the previous reading shown, and unlike ExecuteReading it
    /// neither replaces _currentCast nor records or saves anything.
    /// </summary>
    public void RecomputeChart()
    {
        if (_suppressRecompute) return;
        var request = BuildRequest(out _, forceNewCast: false);
        if (request is null) return;
        try {
            var document = _readingComposer.Compose(request);
            ApplyDocument(document, request);
        } catch {
            /* 変更途中の値が計算不能になっても鑑定済みの表示を壊さない */
        }
    }

    private void ApplyDocument(BramerelReadingDocument document, BramerelReadingRequest request)
    {
        // In trial mode the narrative omits the deep-dive chapters and carries the trial footer.
        var auto = ApplyTrialTextCap(BuildReadingNarrative(document, includeDeepDive: !IsTrial));
        _defaultNarrative = auto;
        PreviewText = auto;
        var subjectKey = document.Subject.SubjectKey;
        // The editor is overwritten only when it is empty or the subject changed, so the reader's
        // edits survive recomputes of the same subject but are replaced for a new one.
        if (string.IsNullOrEmpty(ReadingEditorText) || subjectKey != _readingSubjectKey)
            ReadingEditorText = auto;
        _readingSubjectKey = subjectKey;
        _lastRequest = request;
        // Assigned last, so _lastRequest and the narrative fields are already in place when its
        // setter runs the refresh chain.
        LastDocument = document;
    }

    public BramerelReadingDocument? LastDocument
    {
        get => _lastDocument;
        private set
        {
            // SetProperty returns false when the value equals the current one, and the library and
            // chart refresh are then skipped.
            if (SetProperty(ref _lastDocument, value))
            {
                Library.SetDocument(value); // 法ライブラリに現在の卦を接続
                RefreshPresenter(); // CastSummary/BoardSvg/GaugeSvg/YongCycleSvg/TimingSvg もここで更新
            }
        }
    }

    private void RefreshPresenter()
    {
        Presenter = _lastDocument is null ? null : new ChartPresenter(_lastDocument);
        if (Presenter is { } p)
        {
            // E.g. header｜primary → changed｜yong line, or header｜primary（静卦）｜yong line when
            // nothing changes.
            CastSummary = p.HeaderLine + "｜" + p.Hexagram.PrimaryName
                + (p.Hexagram.ChangedName is null ? "（静卦）" : " → " + p.Hexagram.ChangedName) + "｜" + p.YongLine;
            BoardSvg = BramerelChartSvgBuilder.SixLinesBoardSvg(p);
            GaugeSvg = BramerelChartSvgBuilder.YongShenGaugeSvg(p);
            TimingSvg = BramerelChartSvgBuilder.TimingCalendarSvg(p);
        }
        else
        {
            BoardSvg = GaugeSvg = TimingSvg = "";
        }
        RefreshYongCycle();
        RefreshLiveCockpit();
        // Preselects the first calendar cell that has marks, else the first cell, else null when
        // there is no presenter.
        SelectedTimingCell = Presenter?.CalendarCells.FirstOrDefault(c => c.Marks.Length > 0) ?? Presenter?.CalendarCells.FirstOrDefault();
        RefreshFortune();
        RebuildRuleSetComparison();
    }

    private void RefreshYongCycle()
    {
        if (!Navigation.AppEdition.IsPremium || IsTrial || _lastDocument is null) { YongCycleSvg = ""; return; }
        YongCycleSvg = BramerelChartSvgBuilder.YongCycleSvg(BramerelYongCycle.Build(_lastDocument, _masters));
    }

    /// <summary>現在の鑑定をライブ表示・メール鑑定・プレゼンテーションに渡す（プレミアム版のみ）。</summary>
    private void RefreshLiveCockpit()
    {
        // The live cockpit gets the full narrative, deep dive included and without the trial
        // footer, only in premium non-trial mode; otherwise it gets null and empty text.
        var auto = Navigation.AppEdition.IsPremium && !IsTrial && _lastDocument is not null
            ? BuildReadingNarrative(_lastDocument)
            : "";
        LiveCockpit.SetDocument(Navigation.AppEdition.IsPremium && !IsTrial ? _lastDocument : null, auto);
        var premiumDoc = Navigation.AppEdition.IsPremium && !IsTrial ? _lastDocument : null;
        // MailReadingPack may be null, so it is called conditionally, unlike Presentation.
        MailReadingPack?.SetDocument(premiumDoc);
        Presentation.SetDocument(premiumDoc);
    }

    public string SelectedTimingDetail
    {
        get
        {
            if (SelectedTimingCell is { } cell)
            {
                // A cell without marks is not a candidate, so no detail is shown for it.
                return cell.Marks.Length > 0
                    ? $"{cell.DateLabel}（{cell.Pillar}日）：{cell.Detail}"
                    : cell.DateLabel + "（" + cell.Pillar + "日）は候補ではありません。";
            }
            return "カレンダーの日を選ぶと、候補の根拠を表示します。";
        }
    }

    /// <summary>試算版では鑑定文の末尾に試算版の表示を付ける。</summary>
    private string ApplyTrialTextCap(string text)
    {
        if (!IsTrial) return text;
        return text + TrialTextFooterNotice;
    }

    /// <summary>卦から組み立てる既定の鑑定文（占的別の鑑定→動変→卦の形→詳解→応期→総合所見→注意書き）。
    /// includeDeepDive: 詳解の章を本文に入れる（試算版では入れない）。
    /// テストから呼べるよう公開（純粋関数）。</summary>
    public static string BuildReadingNarrative(BramerelReadingDocument doc, bool includeDeepDive = true)
    {
        var sb = new StringBuilder();
        // Hd skips blank bodies entirely, so a section with no content leaves no heading; each
        // body is trimmed and followed by a blank line.
        void Hd(string heading, string body) { if (!string.IsNullOrWhiteSpace(body)) sb.Append('【').Append(heading).Append("】\n").Append(body.Trim()).Append("\n\n"); }
        var h = doc.Hexagram; var p = doc.Purpose;
        Hd("占的別の鑑定", "占的：" + p.PurposeLabel + "（" + p.ThemeLabel + "）\u3000用神の状態：" + p.StateLabel + "\n" + p.MainText
            + (string.IsNullOrWhiteSpace(p.ShiText) ? "" : "\n" + p.ShiText));
        // One line per meaning text of each moving line, prefixed with that line's position label.
        Hd("動変の読み", string.Join("\n", doc.Movement.SelectMany(m => m.MeaningTexts.Select(t => m.PosLabel + "：" + t))));
        Hd("卦の形の読み", string.Join("\n", doc.Shape.Select(s => s.Name + "：" + s.Text)));
        if (includeDeepDive) {
            foreach (var (heading, body) in BramerelDeepDive.ToReadingBlocks(doc.DeepDive, BramerelDeepDive.ReadingSections)) {
                Hd(heading, body);
            }
        }
        // Both branches are non-blank, so this section is always written.
        Hd("応期の見方", doc.Timing.Count == 0 ? "応期の候補は見つかりませんでした。"
            : "応期は、用神や動爻が力を得る日・月を候補として挙げたものです。特定の日に出来事が起こることを示すものではありません。");
        // E.g. primary（palace・generation）から changed へ変じる卦です。, followed by the purpose's main text
        // again.
        Hd("総合所見", h.PrimaryName + "（" + h.PalaceName + "・" + h.GenerationLabel + "）"
            + (h.ChangedName is null ? "の静卦です。" : "から" + h.ChangedName + "へ変じる卦です。") + "\n" + p.MainText);
        Hd("ご利用にあたって", string.Join("\n", doc.Disclaimer));
        return sb.ToString();
    }

    /// <summary>
    /// Null or unrecognised kinds fall back to StandardReport; "complete" maps to ChartDetailReport
    /// and is told apart from it by IsCompleteKind.
    /// </summary>
    private static ReportExportKind MapPreviewKind(string kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" or "要約" => ReportExportKind.SummaryReport,
        "相性" or "compatibility" => ReportExportKind.CompatibilityReport,
        "cast-detail" or "castdetail" or "auxiliary" or "装卦詳解" => ReportExportKind.ChartDetailReport,
        "完全" or "complete" => ReportExportKind.ChartDetailReport,
        _ => ReportExportKind.StandardReport,
    };

    /// <summary>完全鑑定書かどうか。装卦詳解と区別する（試算版は提供しない）。</summary>
    private static bool IsCompleteKind(string kind) => (kind ?? "").Trim().ToLowerInvariant() is "complete" or "完全";

    /// <summary>
    /// Returns null with an error when the report cannot be made. Only InvalidOperationException is
    /// turned into an error here; other exceptions reach the caller.
    /// </summary>
    private ReportExportRequest? BuildPreviewRequest(string kind, string outputDirectory, out string? error)
    {
        error = null;
        var reportKind = MapPreviewKind(kind);
        // 完全鑑定書はプレミアム版以外・試算版では提供しない。
        var isComplete = IsCompleteKind(kind);
        if (isComplete && (!Navigation.AppEdition.IsPremium || IsTrial)) {
            error = CompleteRefusedMessage;
            return null;
        }
        try
        {
            // A compatibility report depends only on the last compatibility result, not on a
            // reading.
            if (reportKind == ReportExportKind.CompatibilityReport)
            {
                var compatibility = LastCompatibility;
                if (compatibility is null)
                {
                    error = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。";
                    return null;
                }
                var expectedKey = ExpectedCompatibilityKey(compatibility);
                var compatibilityLines = new List<string> { "", "", "", BramerelChartSvgBuilder.CompatibilitySvg(compatibility) };
                return BramerelPdfRequestFactory.FromCompatibility(compatibility, expectedKey, outputDirectory, compatibilityLines, IsTrial, CurrentProfile(), SelectedDesignThemeId);
            }

            var doc = _lastDocument;
            if (doc is null || Presenter is null || _lastRequest is null)
            {
                error = isComplete
                    ? "完全鑑定書は、鑑定実行後に作成できます。"
                    : reportKind == ReportExportKind.ChartDetailReport
                        ? "装卦詳解の鑑定書は、鑑定実行後に作成できます。"
                        : "PDFは鑑定実行後に作成できます。";
                return null;
            }
            // Rebuilt at the moment of the shown reading, so edited date fields alone are not a
            // mismatch, while a changed name, customer, gender, purpose or missing cast is.
            var currentRequest = BuildRequest(out var bindError, forceNewCast: false, fixedMoment: _lastRequest.MomentJst);
            if (currentRequest is null)
            {
                error = "入力内容が鑑定時から変わっています。人物取り違え防止のため、鑑定を実行し直してからPDFを作成してください。";
                return null;
            }
            // Composing again and comparing subject keys means a PDF is produced only when the
            // current input still describes the person shown.
            var expected = _readingComposer.Compose(currentRequest).Subject.SubjectKey;
            if (expected != doc.Subject.SubjectKey)
            {
                error = "入力内容が鑑定時から変わっています。人物取り違え防止のため、鑑定を実行し直してからPDFを作成してください。";
                return null;
            }
            var fortuneDoc = _fortuneDocument;
            // A cached fortune document is used only for the same subject; the complete report
            // otherwise composes a new one from doc.
            BramerelFortuneDocument? fortune = fortuneDoc is not null && fortuneDoc.Subject.SubjectKey == expected ? fortuneDoc : null;
            var lines = BramerelChartSvgBuilder.Build(Presenter, null);
            var request = isComplete
                ? BramerelPdfRequestFactory.FromReadingComplete(doc, expected, _text, outputDirectory, lines, fortune ?? _readingComposer.ComposeFortune(doc), IsTrial, CurrentProfile(), SelectedDesignThemeId)
                : BramerelPdfRequestFactory.FromReading(doc, expected, reportKind, outputDirectory, lines, IsTrial, CurrentProfile(), SelectedDesignThemeId, fortune);
            // Premium chapters and the yong cycle chart are added only to full and complete
            // reports.
            if (Navigation.AppEdition.IsPremium && !IsTrial && (reportKind == ReportExportKind.StandardReport || isComplete))
            {
                request = BramerelPdfRequestFactory.WithPremiumChapters(request, BuildPremiumChapterRows(doc), BramerelChartSvgBuilder.YongCycleSvg(BramerelYongCycle.Build(doc, _masters)));
            }
            // UI で編集した鑑定文を PDF の本文に反映する。
            if (!string.IsNullOrWhiteSpace(ReadingEditorText) && ReadingEditorText != _defaultNarrative)
                request = request with { ReadingText = ReadingEditorText };
            return request;
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>本文のあとに付くプレミアム章（用神の巡り・占的別の読み・完全ガイド）。試算版では空。</summary>
    private IReadOnlyList<BramerelPremiumChapterRow> BuildPremiumChapterRows(BramerelReadingDocument doc)
    {
        // Returns an empty list outside premium non-trial mode, so callers can append it without
        // checking.
        if (!Navigation.AppEdition.IsPremium || IsTrial) return Array.Empty<BramerelPremiumChapterRow>();
        var rows = new List<BramerelPremiumChapterRow>();
        rows.AddRange(BramerelYongCycle.BuildRows(BramerelYongCycle.Build(doc, _masters)));
        // The domain reading asks the composer for a chart for each purpose it needs, based on the
        // same document.
        rows.AddRange(BramerelPremiumChapters.BuildDomainReading(
            doc, _text, p => _readingComposer.BuildChartForPurpose(doc, p)));
        rows.AddRange(BramerelPremiumChapters.BuildCompleteGuide(doc, _text, _masters));
        return rows;
    }
}
