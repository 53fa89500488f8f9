namespace FortuneKit.Application.Operations;

/// <summary>鑑定者の表記（ブランド名、連絡先・資格の行、アクセント色、印、免責文）。PDF や SNS カードに載る。</summary>
public sealed record PractitionerProfile(
    string Brand,
    string ContactLine,
    string LicenseLine,
    string AccentColorHex,
    string SealText,
    string Disclaimer,
    string? PractitionerName = null);
