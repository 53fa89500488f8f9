using System.Collections.Generic;

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// SNS カード（インスタ+日めくり型 3 種）の生成抽象。
    /// 意味構造は変えず、外見要素（レイアウト・色・文字・サイズ）のみ自由。
    /// </summary>
    public interface ISnsCardImageExporter
    {
        /// <summary>
        /// 単一の SNS カードを生成する。
        /// </summary>
        SnsCardExportResult Export(SnsCardExportRequest request);

        /// <summary>
        /// 7 日分の SNS カードを生成する。
        /// </summary>
        IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
    }
}
