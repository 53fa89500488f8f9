/*
 * Gathers the premium-only constants: the batch kinds, the ids and labels of the two premium
 * themes, and the refusal texts for free-edition callers. The SNS card color enum has only White,
 * Ink and Kinari. The premium themes are therefore never enum members; they are plain string ids
 * resolved through the existing registered theme catalog, so the exporter contract needs no new
 * value.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// プロ限定・既定 OFF の一括出力の種別。
    /// </summary>
    public enum PremiumBatchKind
    {
        /// <summary>年間手帳</summary>
        Techo = 0,
        /// <summary>リピーター差分レポート</summary>
        Diff = 1,
        /// <summary>月次深掘り（断易三本柱の 1 期間圧縮シート）</summary>
        Monthly = 2
    }

    /// <summary>
    /// プレミアム 2 テーマ（DokaKin 銅貨金／RokkoSumi 六爻墨）の ID・表示名カタログ。
    /// ID は断易で確定済み（変更しない）。<see cref="ISnsCardImageExporter"/> は
    /// SnsCardColorThemeKind の 3 値のみのため、プレミアム 2 テーマは既存カタログの登録 ID を介して解決する。
    /// </summary>
    public static class BramerelPremiumDesignThemeCatalog
    {
        /// <summary>銅貨金テーマ（断易専用・プレミアム限定）の登録 ID。</summary>
        public const string DokaKinId = "bramerel-doka-kin";

        /// <summary>銅貨金の既定表示名。</summary>
        public const string DokaKinDisplayName = "銅貨金（断易・プレミアム限定）";

        /// <summary>六爻墨テーマ（断易専用・プレミアム限定）の登録 ID。</summary>
        public const string RokkoSumiId = "bramerel-rokko-sumi";

        /// <summary>六爻墨の既定表示名。</summary>
        public const string RokkoSumiDisplayName = "六爻墨（断易・プレミアム限定）";

        /// <summary>有効期間の注記文言（銅貨金・六爻墨選択時に表示する）。</summary>
        public const string SessionOnlyNote = "※ プレミアム限定テーマの選択は、アプリを終了すると既定に戻ります（このセッションのみ有効）。";
    }

    /// <summary>
    /// プロ限定機能を無料版で呼び出したときに返す案内文言を一元化する。
    /// </summary>
    public static class RenreTixToolMessages
    {
        /// <summary>
        /// All four refusal texts end with the same closing sentence, and only the leading feature
        /// name differs. Being const, they are compiled into every caller that shows them.
        /// </summary>
        public const string CalendarRefused = "断易暦PDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
        public const string TakujitsuRefused = "目的別択日レポートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
        public const string TechoRefused = "年間手帳PDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
        public const string DiffRefused = "リピーター差分レポートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    }
}
