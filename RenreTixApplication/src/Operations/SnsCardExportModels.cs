/*
 * Builds the PNG name for an exported social-media card from its template, date, size and colour
 * theme, and declares the record that reports the written image's path, pixel size, byte count and
 * message.
 */
using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

public sealed record SnsCardExportRequest(
    DateOnly Date,
    SnsCardTemplateKind Template,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    string OutputDirectory,
    PractitionerProfile? Profile = null);

public sealed record SnsCardExportResult(
    string OutputPath,
    int Width,
    int Height,
    long FileSizeBytes,
    string Message);

/// <summary>SNSカード画像の出力ファイル名（<c>sns_{種別}_{yyyyMMdd}_{サイズ}_{カラー}.png</c>）。</summary>
public static class SnsCardFileNaming
{
    public static string BuildFileName(
        SnsCardTemplateKind template,
        DateOnly date,
        SnsCardSizeKind size,
        SnsCardColorThemeKind colorTheme,
        bool weekVariant = false)
    {
        // weekVariant matters only for templates other than the two named ones, where it chooses
        // week-day over today-day.
        string kind = template switch
        {
            SnsCardTemplateKind.TodayHexagram => "today-hexagram",
            SnsCardTemplateKind.TodayYong => "today-yong",
            _ => weekVariant ? "week-day" : "today-day",
        };
        string sizeText = size == SnsCardSizeKind.Portrait ? "portrait" : "square";
        string colorText = colorTheme switch
        {
            SnsCardColorThemeKind.Ink => "ink",
            SnsCardColorThemeKind.Kinari => "kinari",
            _ => "white",
        };
        return $"sns_{kind}_{date:yyyyMMdd}_{sizeText}_{colorText}.png";
    }
}
