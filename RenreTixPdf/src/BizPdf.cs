/*
 * Shared parts of the office PDFs: Save writes a document under a safe file name and reads back its
 * size and page count (through BramerelToolPdf.CountPages), Stamp is the file-name timestamp,
 * KeyValueTable and Note are the cover table and the boxed note.
 */
using FortuneKit.Pdf;
using QuestPDF.Infrastructure;

namespace RenreTix.Pdf;

internal static class BizPdf
{
    /// <summary>ファイル名に付ける作成時刻（秒まで）。</summary>
    public static string Stamp => DateTime.Now.ToString("yyyyMMdd_HHmmss");

    /// <summary>出力先に PDF を書き、そのパス・バイト数・ページ数を返す。</summary>
    public static (string Path, long Bytes, int Pages) Save(IDocument document, string outputDirectory, string fileName)
    {
        Directory.CreateDirectory(outputDirectory);
        var path = System.IO.Path.Combine(outputDirectory, PdfReportComponents.MakeSafeFileName(fileName));
        document.GeneratePdf(path);
        return (path, new FileInfo(path).Length, BramerelToolPdf.CountPages(path));
    }

    /// <summary>「項目｜値」の 2 列の表。</summary>
    public static void KeyValueTable(IContainer container, PdfReportContext ctx, IReadOnlyList<(string Label, string Value)> rows)
        => container.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(110);
                cols.RelativeColumn();
            });
            foreach (var (label, value) in rows)
                PdfReportComponents.AddKeyValueRow(table, ctx, label, value);
        });

    /// <summary>和紙色の枠に入れた案内文。</summary>
    public static void Note(ColumnDescriptor column, PdfPalette p, string text, float paddingTop)
        => column.Item().PaddingTop(paddingTop).Background(p.Washi).Border(0.6f).BorderColor(p.Line).Padding(10)
            .Text(text).FontSize(9.5f).LineHeight(1.6f).FontColor(p.SubInk);
}
