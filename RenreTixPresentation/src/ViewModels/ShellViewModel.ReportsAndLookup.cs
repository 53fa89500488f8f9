/*
 * Drives the report screens: it previews report pages, exports them as PDF, polishes the reading
 * text and shows calendar pillars for a chosen date and time. Preview and export both start from
 * BuildPreviewRequest and differ only in output folder and in which service takes the request.
 * Progress and failure are reported through status strings rather than thrown. Theme changes
 * re-run the preview through OnDesignThemeChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Presentation.ViewModels;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Navigation;
using RenreTix.Presentation.Models;
using FortuneKit.Domain;

namespace RenreTix.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    // ----------------------------------------------------------- プレビュー
    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // A call made while a render is running returns here without doing anything; a theme
        // chosen meanwhile is rendered once the running render ends (see the end of this method).
        if (IsPreviewBusy) return;
        // A null or blank kind keeps the last kind, so a theme-triggered refresh re-renders the
        // same report; for example, after a "compat" preview, a null argument still renders
        // "compat".
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind!;

        // The temp folder is passed as the output folder. A null request means nothing has been
        // computed yet; when error is also null the generic hint is shown.
        var request = BuildPreviewRequest(_previewKind, Path.GetTempPath(), out var error);
        if (request is null)
        {
            PreviewStatus = error ?? "プレビューは鑑定実行-相性計算のいずれか後に表示できます。";
            return;
        }

        // The flag is set before the await so the guard above sees it, and the finally block
        // clears it even when rendering throws.
        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        var theme = SelectedDesignThemeId;
        try
        {
            // 出力と同じ実ページをオフスクリーン描画
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            // On failure this line is never reached, so the previous pages stay visible beside the
            // error status.
            PreviewPages.Clear();
            foreach (var p in pages) PreviewPages.Add(p);
            // If the selected theme id is not among DesignThemeOptions, the name "既定" is shown.
            var themeName = DesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ - デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception ex)
        {
            PreviewStatus = $"プレビュー生成でエラー: {ex.Message}";
        }
        finally
        {
            IsPreviewBusy = false;
        }
        if (theme != SelectedDesignThemeId) await RefreshPreviewAsync(_previewKind);
    }

    // -------------------------------------------------------- PDF 出力
    protected override void OnDesignThemeChanged()
    {
        // プレビュー済み/生成済みなら、選び直した結果を即座に反映
        if (PreviewPages.Count > 0 || IsPreviewBusy) _ = RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// The folder is remembered in PdfSaveFolder and AppState only after a request is built, so a
    /// cancelled picker or missing reading leaves the saved folder unchanged; a later export
    /// failure does not undo it.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        var folder = PdfSaveFolderDisplay;
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", folder);
            if (picked is null) { PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。"; return; }
            folder = picked;
        }

        // Unlike the preview, a null kind is passed through here as is and does not fall back to
        // _previewKind.
        var request = BuildPreviewRequest(kind, folder, out var error);
        if (request is null) { PdfStatusMessage = error ?? "PDFは鑑定実行後に作成できます。"; return; }

        PdfSaveFolder = folder;
        AppState.SetLastPdfFolder(folder);
        try
        {
            var result = await _exportPdf.ExecuteAsync(request);
            PdfStatusMessage = $"{result.Message}\n{result.OutputPath}";
            StatusMessage = result.Message;
        }
        catch (Exception ex) { PdfStatusMessage = $"PDF作成でエラーが発生しました: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // Editor text wins whenever it is non-null; an empty editor string is not replaced by
        // PreviewText and stops at the blank check.
        var text = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(text)) { StatusMessage = "仕上げ対象の鑑定文がありません。"; return; }
        // The polished text overwrites the editor, and the result's Mode becomes the status.
        var result = await _polishText.ExecuteAsync(text);
        ReadingEditorText = result.Text;
        StatusMessage = result.Mode;
    }

    /// <summary>
    /// These get-only properties can be assigned only during construction.
    /// </summary>
    public IReadOnlyList<GlossaryRow> GlossaryAll { get; }

    public IReadOnlyList<NajiaRow> NajiaRows { get; }
    public IReadOnlyList<XunKongRow> XunKongRows { get; }
    public IReadOnlyList<YongTableRow> YongTableRows { get; }
    public IReadOnlyList<MasterRow> RelativeRows { get; }
    public IReadOnlyList<MasterRow> BeastRows { get; }
    public IReadOnlyList<WangShuaiTableRow> WangShuaiTableRows { get; }

    // ----------------------------------------------------------- 暦ツール
    private void RefreshToolLookup()
    {
        // Rows are cleared first, so invalid input leaves an empty table beside the message.
        LookupRows.Clear();
        // DateOnly.TryParse follows the current culture; null input is treated as empty and fails.
        if (!DateOnly.TryParse((LookupDateText ?? "").Trim(), out var date))
        {
            LookupStatus = "日付は yyyy/MM/dd 形式で入力してください。";
            return;
        }
        // A missing or unparsable time falls back to noon, for example "2024/02/04" alone becomes
        // 12:00.
        var time = TimeOnly.TryParse((LookupTimeText ?? "").Trim(), out var parsed) ? parsed : new TimeOnly(12, 0);
        // An Unspecified kind keeps the entered wall-clock time unshifted; JstOffset is attached
        // below for EffectiveAt.
        var when = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);

        try
        {
            // A placeholder reading with a fixed cast of six Young lines is composed only to
            // obtain its Header. The pillars come from the time and the selected profile.
            var header = _readingComposer.Compose(new BramerelReadingRequest(
                DisplayName: "暦の確認", CustomerId: null, Gender: Gender.Unknown,
                Question: "", Purpose: Purpose.Fortune, MomentJst: when,
                Profile: CurrentSelectedProfile(),
                CastRequest: new CastRequest(CastMethod.Manual,
                    ManualLines: Enumerable.Repeat(LineValue.YoungYang, 6).ToArray(),
                    CastAt: new DateTimeOffset(when, JstOffset)))).Header;

            LookupRows.Add(new LookupRow("日時", $"{when:yyyy年M月d日 H時mm分}（日本時間）"));
            LookupRows.Add(new LookupRow("年柱", $"{header.YearPillar}（立春で切替）"));
            LookupRows.Add(new LookupRow("月柱", $"{header.MonthPillar}　月建は{header.MonthBranch}"));
            // EffectiveDate can differ from the entered date under the profile's day boundary, so
            // it is shown separately.
            LookupRows.Add(new LookupRow("日柱", $"{header.DayPillar}　日辰は{header.DayBranch}（{header.EffectiveDate:M月d日}扱い）"));
            LookupRows.Add(new LookupRow("時柱", header.HourPillar));
            LookupRows.Add(new LookupRow("旬空", $"{header.XunKong}（日柱{header.DayPillar}の旬）"));
            LookupRows.Add(new LookupRow("節入り", $"{header.SetsuName}　{header.SetsuAt:M月d日 H:mm}"));
            LookupRows.Add(new LookupRow("次の節入り", $"{header.NextSetsuName}　{header.NextSetsuAt:M月d日 H:mm}"));
            LookupRows.Add(new LookupRow("日界", header.DayBoundaryLabel));
            // The rule-set name is shown because the day boundary depends on the selected profile.
            LookupStatus = $"{SelectedRuleSetName}の日界で表示しています。";
        }
        catch (Exception ex)
        {
            LookupStatus = $"暦を計算できませんでした: {ex.Message}";
        }
    }

    /// <summary>
    /// Master rows depend on the selected profile and must be rebuilt when it changes.
    /// </summary>
    private void RebuildMasterRows()
        => MasterRows = MasterCatalog.BuildMasterRows(CurrentSelectedProfile(), _masters);
}
