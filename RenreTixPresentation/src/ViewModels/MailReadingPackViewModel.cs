/*
 * Gathers a reading document, shapes it into a mail draft of a chosen length and category, and
 * exports that draft to PDF with filled templates, gating every action on the premium edition
 * flag. SetDocument must run first: it stores the document, or null on the free edition, and
 * discards any draft when the subject identity changes. GenerateDraft may recompose the reading
 * for the category's purpose before building the narrative. The editable template properties are
 * loaded once at construction, saved on demand, and filled with the addressee name and category
 * label only at export.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using FortuneKit.Application.Operations;

namespace RenreTix.Presentation.ViewModels;

/// <summary>
/// メール鑑定パック（プロ版・Pro+限定）のドラフト・定型文・PDF操作を束ねるViewModel。
/// 実行結果の文章からメール向け800〜3000字のドラフトを機械整形で組み、
/// 挨拶・結び・免責を定型文テンプレートで補ってPDF（挨拶+メール文+署名）に書き出す。
/// </summary>
public sealed partial class MailReadingPackViewModel : ObservableObject
{
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _pdfExporter;
    private readonly IPractitionerProfileStore _profileStore;
    private readonly BramerelReadingComposer _composer;
    private BramerelReadingDocument? _document;

    /// <summary>
    /// The default is the first category in the builder's list, so that list must not be empty.
    /// </summary>
    [ObservableProperty] private string _selectedCategoryId = MailDraftBuilder.Categories[0].Id;
    [ObservableProperty] private int _targetChars = 1600;
    [ObservableProperty] private string _addressee = "";
    [ObservableProperty] private string _draftText = "";
    [ObservableProperty] private int _charCount;
    [ObservableProperty] private string _greetingTemplate;
    [ObservableProperty] private string _closingTemplate;
    [ObservableProperty] private string _disclaimerTemplate;
    [ObservableProperty] private string _status = "対象者を選び、鑑定を実行してから「ドラフトを生成」を押してください。";
    [ObservableProperty] private string _templateStatus = "";

    /// <summary>
    /// Remembers the name SetDocument last wrote into Addressee, so a later document can replace it
    /// while a name the user typed is kept.
    /// </summary>
    private string? _autoFilledAddressee;
    /// <summary>ドラフト生成時の対象者識別。変わったら古いドラフトを捨てる（文が面談・別人のものにならない）。</summary>
    private string _subjectIdentity = "";

    public MailReadingPackViewModel(
        IMailTemplateStore templateStore,
        IMailReadingPdfExporter pdfExporter,
        IPractitionerProfileStore profileStore,
        BramerelReadingComposer composer)
    {
        _templateStore = templateStore;
        _pdfExporter = pdfExporter;
        _profileStore = profileStore;
        _composer = composer;
        // The free edition never reads saved templates and starts from the defaults.
        var templates = Navigation.AppEdition.IsPremium ? _templateStore.Load() : MailTemplateSet.Default;
        _greetingTemplate = templates.Greeting;
        _closingTemplate = templates.Closing;
        _disclaimerTemplate = templates.Disclaimer;
    }

    public IReadOnlyList<MailDraftBuilder.CategoryOption> Categories => MailDraftBuilder.Categories;
    public IReadOnlyList<int> TargetCharOptions { get; } = [800, 1200, 1600, 2000, 2500, 3000];
    public bool HasChart => _document is not null;

    public void SetDocument(BramerelReadingDocument document)
    {
        // 無料版は無効化：古い文章からドラフトを組む経路を塞ぐ。
        _document = Navigation.AppEdition.IsPremium ? document : null;
        OnPropertyChanged(nameof(HasChart));
        // Joins the customer id ("-" when null), display name and subject key with "|", so a null
        // id, name "A" and key "K" give "-|A|K". A null document gives "", which also counts as a
        // change.
        var subjectIdentity = _document is null
            ? ""
            : $"{_document.Subject.CustomerId ?? "-"}|{_document.Subject.DisplayName}|{_document.Subject.SubjectKey}";
        if (!string.Equals(_subjectIdentity, subjectIdentity, System.StringComparison.Ordinal))
        {
            // 対象者または卦が切り替わった。古いドラフトは別人のもの
            // （しかもPDFに文章が入るので「出し物メールが別人の文になる」事故になる）ので捨てる。
            if (DraftText.Length > 0) { DraftText = ""; CharCount = 0; Status = "対象者または卦が切り替わりました。「ドラフトを生成」を押してから出力してください。"; }
            // The identity is updated even when no draft existed, so the next call compares
            // against the current subject.
            _subjectIdentity = subjectIdentity;
        }
        if (_document is null) return;
        // Replaces the addressee only when it is blank or still equals the auto-filled name.
        if (string.IsNullOrWhiteSpace(Addressee) || Addressee == _autoFilledAddressee)
        {
            Addressee = _document.Subject.DisplayName;
            _autoFilledAddressee = _document.Subject.DisplayName;
        }
    }

    /// <summary>カテゴリの卦でまだ組んでいなければ、対象者の文脈で別卦を組み直す（取り直しは生成が1回余計に走る）。</summary>
    public static BramerelReadingDocument ResolveSource(
        BramerelReadingDocument document, MailDraftBuilder.CategoryOption category, BramerelReadingComposer composer)
    {
        // A category with no purpose, or with the chart's own purpose, returns the document
        // unchanged. Otherwise the request copies subject, gender, question, moment, profile and
        // cast, and only the purpose is replaced.
        if (category.Purpose is { } purpose && purpose != document.Chart.Purpose)
        {
            var subject = document.Subject;
            return composer.Compose(new BramerelReadingRequest(
                subject.DisplayName, subject.CustomerId, document.Chart.Gender, subject.Question, purpose,
                subject.MomentJst, document.Chart.Profile, document.Cast));
        }
        return document;
    }

    [RelayCommand]
    private void GenerateDraft()
    {
        if (!Navigation.AppEdition.IsPremium) { Status = "メール鑑定パックはプロプレミアム版限定の機能です。"; return; }
        if (_document is null) { Status = "鑑定実行後にドラフトを生成できます。"; return; }
        var category = MailDraftBuilder.ResolveCategory(SelectedCategoryId);
        try
        {
            // The narrative is built with the deep dive included and shaped toward TargetChars.
            var result = MailDraftBuilder.Build(ShellViewModel.BuildReadingNarrative(ResolveSource(_document, category, _composer), includeDeepDive: true), category.Id, TargetChars);
            DraftText = result.Text;
            CharCount = result.CharCount;
            // The wording reads WithinBounds as ±15% of the target, so a target of 1600 means 1360
            // to 1840 characters.
            Status = $"「{category.Label}」のドラフトを生成しました（本文 {result.CharCount}字・目標 {TargetChars}字の{(result.WithinBounds ? "±15%の範囲内" : "範囲外（元の鑑定文が短いため）")}・見出し {result.UsedHeadings.Count}件）。";
        }
        catch (System.Exception ex) { Status = "ドラフトの生成に失敗しました: " + ex.Message; }
    }

    [RelayCommand]
    private void SaveTemplates()
    {
        if (!Navigation.AppEdition.IsPremium) { TemplateStatus = "メール鑑定パックはプロプレミアム版限定の機能です。"; return; }
        // Saved templates are read back only in the constructor. Export always uses the current
        // property values.
        _templateStore.Save(new MailTemplateSet(GreetingTemplate, ClosingTemplate, DisclaimerTemplate));
        TemplateStatus = "定型文テンプレートを保存しました。次回以降のドラフト生成から使えます。";
    }

    [RelayCommand]
    private void ExportPdf()
    {
        if (!Navigation.AppEdition.IsPremium) { Status = "メール鑑定パックはプロプレミアム版限定の機能です。"; return; }
        if (string.IsNullOrWhiteSpace(DraftText)) { Status = "先に「ドラフトを生成」してください。"; return; }
        var category = MailDraftBuilder.ResolveCategory(SelectedCategoryId);
        // Uses the trimmed addressee, otherwise the document's display name, otherwise "お客様".
        var name = string.IsNullOrWhiteSpace(Addressee) ? _document?.Subject.DisplayName ?? "お客様" : Addressee.Trim();
        // Treats a null template as empty and replaces every literal placeholder occurrence.
        string Fill(string template) => (template ?? "").Replace("{customerName}", name).Replace("{category}", category.Label);

        try
        {
            // Writes under the user's Documents folder, in RenreTix/Exports/メール鑑定パック.
            var outputDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "RenreTix", "Exports", "メール鑑定パック");
            var profile = _profileStore.Load();
            var result = _pdfExporter.Export(new MailReadingPdfRequest(
                name, category.Label, TargetChars, DraftText,
                Fill(GreetingTemplate), Fill(ClosingTemplate), Fill(DisclaimerTemplate),
                outputDir, profile, Rasterize: false));
            // With no output path only the message is shown. Otherwise the path follows on a new
            // line.
            Status = string.IsNullOrEmpty(result.OutputPath) ? result.Message : result.Message + "\n" + result.OutputPath;
        }
        catch (System.Exception ex) { Status = "PDF作成でエラーが発生しました: " + ex.Message; }
    }
}
