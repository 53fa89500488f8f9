/*
 * Fixed section titles for the divination PDF. Being const, their text is compiled into each
 * caller, so callers must be rebuilt after an edit.
 */
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 断易 PDF の見出し文言を一元化する。
    /// </summary>
    public static class BramerelPdfHeadings
    {
        public const string Purpose = "占的別の鑑定";
        public const string Movement = "動変の読み";
        public const string Shape = "卦の形の読み";
        public const string Timing = "応期の見方";
        public const string Summary = "総合所見";
    }
}
