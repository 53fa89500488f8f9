/*
 * Writes SNS cards as PNG files. The card's text comes from BramerelSnsContentBuilder for the
 * request's template and date, SnsCardElementBuilder lays it out at the request's size, and the
 * element is drawn with RenderTargetBitmap into the output folder under SnsCardFileNaming's name.
 * ExportWeek writes the seven days from the request's date; for the day template it adds the
 * week's overview card, named as the week variant. WPF draws on the calling thread, which must be
 * an STA thread such as the program's own.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;

namespace RenreTix.Desktop.Rendering;

public sealed class SnsCardImageExporter(IBramerelCalendar calendar, BramerelMasters masters, BramerelReadingComposer composer) : ISnsCardImageExporter
{
    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        var content = request.Template switch
        {
            SnsCardTemplateKind.TodayHexagram => BramerelSnsContentBuilder.BuildTodayHexagram(request.Date, composer),
            SnsCardTemplateKind.TodayYong => BramerelSnsContentBuilder.BuildTodayYong(request.Date, composer),
            _ => BramerelSnsContentBuilder.BuildTodayDay(request.Date, calendar, masters),
        };
        return Write(request, content, weekVariant: false);
    }

    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request)
    {
        var results = Enumerable.Range(0, 7).Select(i => Export(request with { Date = request.Date.AddDays(i) })).ToList();
        if (request.Template == SnsCardTemplateKind.TodayDay)
            results.Add(Write(request, BramerelSnsContentBuilder.BuildWeekDay(request.Date, calendar, masters), weekVariant: true));
        return results;
    }

    private static SnsCardExportResult Write(SnsCardExportRequest request, SnsCardContent content, bool weekVariant)
    {
        // 正方形 1080×1080／縦長 1080×1350。
        var (width, height) = request.Size == SnsCardSizeKind.Portrait ? (1080, 1350) : (1080, 1080);
        var card = SnsCardElementBuilder.Build(content, request.Template, request.ColorTheme,
            request.Profile ?? BramerelAppPlatform.DefaultProfile, width, height);
        card.Measure(new Size(width, height));
        card.Arrange(new Rect(0, 0, width, height));
        card.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(card);

        Directory.CreateDirectory(request.OutputDirectory);
        var path = Path.Combine(request.OutputDirectory,
            SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme, weekVariant));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        return new SnsCardExportResult(path, width, height, new FileInfo(path).Length, "SNSカード画像を書き出しました。");
    }
}
