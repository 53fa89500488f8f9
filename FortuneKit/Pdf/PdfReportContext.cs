/*
 * Carries the settings that one PDF report shares across its pages: the practitioner profile, the
 * trial flag with its watermark and footer note, the body font and the design theme. Palette and
 * PremiumInnerPages read straight through to Design, so they always match the chosen theme.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

/// <summary>1 冊の PDF に共通の鑑定者表記・体験版の別・本文フォント・デザインテーマ。</summary>
public sealed class PdfReportContext(
    PractitionerProfile profile,
    bool isTrial,
    string fontName,
    ReportDesignTheme design,
    string trialWatermark,
    string trialNoteText)
{
    public PractitionerProfile Profile { get; } = profile;
    public bool IsTrial { get; } = isTrial;
    public string FontName { get; } = fontName;
    public ReportDesignTheme Design { get; } = design;
    /// <summary>体験版で各ページに斜めに重ねる文字。</summary>
    public string TrialWatermark { get; } = trialWatermark;
    /// <summary>体験版でフッターの頭に付ける注記。</summary>
    public string TrialNoteText { get; } = trialNoteText;
    public PdfPalette Palette => Design.Palette;
    /// <summary>プレミアムテーマの本文ページ（表の縞など）。</summary>
    public bool PremiumInnerPages => Design.Premium;
}
