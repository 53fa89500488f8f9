
namespace RenreTix.Application.Operations
{
    /// <summary>
    /// SNS カード（インスタ+日めくり型 3 種）のテンプレート ID。
    /// 意味構造は変えず、外見要素（レイアウト・色・文字・サイズ）のみ自由。
    /// </summary>
    public enum SnsCardTemplateKind
    {
        /// <summary>日めくり型（日を主役にしたカード）。</summary>
        TodayDay = 1,

        /// <summary>日めくり型（卦を主役にしたカード）。</summary>
        TodayHexagram = 2,

        /// <summary>日めくり型（用神を主役にしたカード）。</summary>
        TodayYong = 3
    }

    /// <summary>色テーマ種別（白・墨・生成り）。</summary>
    public enum SnsCardColorThemeKind
    {
        /// <summary>白紙。</summary>
        White = 0,

        /// <summary>墨色。</summary>
        Ink = 1,

        /// <summary>生成り（温かみ・読みやすさ優先）。</summary>
        Kinari = 2
    }

    /// <summary>レイアウトサイズ種別（正方形 1080×1080／縦長 1080×1350）。</summary>
    public enum SnsCardSizeKind
    {
        /// <summary>正方形 1080×1080。</summary>
        Square = 0,

        /// <summary>縦長 1080×1350。</summary>
        Portrait = 1
    }
}
