
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// TXT / RTF レポートの物理形式。
    /// </summary>
    public enum TextReportFormat
    {
        /// <summary>プレーンテキスト（.txt）。</summary>
        Txt = 0,

        /// <summary>リッチテキスト（.rtf）。</summary>
        Rtf = 1
    }
}
