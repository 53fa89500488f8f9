using System.Diagnostics;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RenreTix.Tests.Pdf;

/// <summary>The QuestPDF stand-in, driven as the 004 exporters drive it, gives a PDF whose Japanese text reads back, and page images.</summary>
public class QuestPdfStandInTests
{
    [Fact]
    public void ReportLayoutRendersJapaneseTextAndPageImages()
    {
        // The bundled Shippori files are not shipped: the family falls back to IPAex.
        PdfFonts.EnsureRegistered("BramerelMincho", Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), ["ShipporiMincho-Medium.ttf"]);
        var ctx = new PdfReportContext(new PractitionerProfile("断易プロ鑑定", "", "", "#1F2A30", "断", "参考情報です。"), true,
            "BramerelMincho", ReportDesignThemes.Resolve(null), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
        var p = ctx.Palette;
        var longText = string.Concat(Enumerable.Repeat("用神は月建から生を受けて旺じ、「日辰」の冲を受けても散じない。", 12));
        const string svg = "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 300 80'>"
            + "<rect x='0' y='0' width='300' height='80' fill='#FFFFFF' stroke='#555555' stroke-dasharray='5 3'/>"
            + "<line x1='10' y1='60' x2='200' y2='60' stroke='#1F2A30'/><circle cx='250' cy='40' r='10' fill='none' stroke='#1F2A30'/>"
            + "<path d='M 10 70 L 20 75 L 10 80' fill='none' stroke='#000000'/><polygon points='280,70 270,65 270,75' fill='#8B2E2E'/>"
            + "<text x='150' y='30' font-size='14' text-anchor='middle' font-weight='bold'>六爻盤 天風姤</text></svg>";
        var document = Document.Create(container =>
        {
            PdfReportComponents.AddClassicCoverPage(container, ctx, "山田 花子", "仕事・転職", "標準流派",
                new PdfReportComponents.ClassicCoverContent("断易鑑定書", "副題", "断", "標準版", "信条"));
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Header().PaddingBottom(8).Row(row =>
                {
                    row.RelativeItem().Text("山田 花子 様").FontSize(8.5f);
                    row.RelativeItem().AlignRight().Text(ctx.Profile.Brand).FontSize(8.5f);
                });
                page.Content().Column(col =>
                {
                    PdfReportComponents.AddHeading(col, ctx, "六爻表", "爻位と六親");
                    col.Item().PaddingTop(6).Element(e => e.Table(t =>
                    {
                        t.ColumnsDefinition(cd => { cd.ConstantColumn(60); cd.RelativeColumn(); cd.RelativeColumn(2); });
                        t.Header(h =>
                        {
                            foreach (var title in new[] { "爻位", "六親", "事実" })
                                h.Cell().Background(p.Navy).Padding(3).AlignMiddle().AlignCenter().Text(title).FontSize(8).SemiBold().FontColor(Colors.White);
                        });
                        for (var i = 1; i <= 60; i++)
                        {
                            t.Cell().Background(i % 2 == 0 ? p.Washi : "#FFFFFF").Border(0.5f).BorderColor(p.Line).Padding(3).AlignCenter().Text($"第{i}行").FontSize(8.5f);
                            t.Cell().Border(0.5f).BorderColor(p.Line).Padding(3).Text("妻財").FontSize(8.5f).Bold();
                            t.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(3).Text("旬空").FontSize(8.5f).FontColor(p.Navy);
                        }
                        t.Cell().ColumnSpan(3).Border(0.5f).BorderColor(p.Line).Padding(6).Text("該当データなし").FontSize(9);
                    }));
                    col.Item().PaddingTop(12).ShowEntire().Column(inner =>
                    {
                        inner.Item().Element(e => PdfReportComponents.SectionHeading(e, ctx, "六爻盤"));
                        inner.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).AlignCenter().Width(300).Svg(svg);
                    });
                    col.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.6f)).Text(longText).FontSize(10.5f);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Size(PageSizes.A4.Landscape());
                page.Content().Column(col => PdfReportComponents.AddHeading(col, ctx, "家族相性マトリクス"));
                PdfReportComponents.AddFooter(page, ctx);
            });
        });
        var path = Path.Combine(Path.GetTempPath(), $"standin_{Guid.NewGuid():N}.pdf");
        try
        {
            document.GeneratePdf(path);
            var pages = PdfText(path).Split('\f')[..^1].Select(t => t.Replace("\n", "").Replace(" ", "")).ToList();  // spacing as pdftotext guesses it
            var tablePages = pages.Where(t => t.Contains("第")).ToList();

            Assert.True(tablePages.Count >= 2);
            Assert.All(tablePages, t => Assert.Contains("爻位六親事実", t));   // header row repeats
            Assert.All(tablePages, t => Assert.Contains("山田花子様", t));                  // page header repeats
            Assert.Contains("第60行", string.Concat(pages));
            Assert.Contains("該当データなし", string.Concat(pages));
            Assert.Contains("六爻盤天風姤", string.Concat(pages));                           // SVG text stays text
            Assert.Contains(longText, string.Concat(pages));                                  // wrapped without losing a character
            Assert.Contains("ご相談者", pages[0]);
            Assert.Contains("家族相性マトリクス", pages[^1]);
            Assert.All(pages, t => Assert.Contains("体験版", t));
            Assert.Contains($"{pages.Count}/{pages.Count}", pages[^1]);

            var images = document.GenerateImages(new ImageGenerationSettings
            {
                RasterDpi = 150, ImageFormat = ImageFormat.Png, ImageCompressionQuality = ImageCompressionQuality.High,
            }).ToList();
            static (int W, int H) Size(byte[] png) => ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
            Assert.Equal(pages.Count, images.Count);
            Assert.All(images, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]));
            Assert.Equal(1240, Size(images[0]).W, 1d);                                         // A4 portrait at 150 dpi
            Assert.True(Size(images[^1]).W > Size(images[^1]).H);                              // landscape page
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-raw", path, "-"])
        {
            RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8,
        })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
