/*
 * A mail-reading request goes in and a MailReadingPdfResult comes back, so no PDF code lives in
 * this layer.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// メール読み PDF エクスポートの抽象。
    /// 実装は Infrastructure.PdfSharp の BramerelMailReadingPdfExporter。
    /// </summary>
    public interface IMailReadingPdfExporter
    {
        MailReadingPdfResult Export(MailReadingPdfRequest request);
    }
}
