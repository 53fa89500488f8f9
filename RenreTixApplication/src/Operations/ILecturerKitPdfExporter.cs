/*
 * The lecture-kit exporter contract comes with its level enum. The levels carry the explicit
 * values 0 and 1, so each level keeps its number even if the members are reordered.
 */
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// レクチャー教材 PDF エクスポートの抽象。
    /// 生成は Infrastructure.PdfSharp（BramerelLecturerKitPdfExporter）が担う。
    /// </summary>
    public interface ILecturerKitPdfExporter
    {
        LecturerKitPdfResult Export(LecturerKitPdfRequest request);
    }

    /// <summary>用意されるレベル。初級・中級の 2 段階。</summary>
    public enum LecturerKitLevel
    {
        /// <summary>初級。</summary>
        Beginner = 0,

        /// <summary>中級。</summary>
        Intermediate = 1
    }
}
