/*
 * Refusal notices for premium-only features. Each is a const string that names its feature and
 * then repeats the same two sentences: the feature is limited to the Pro Premium edition, and it
 * can be used there.
 */
namespace RenreTix.Application.Operations;

public static class BramerelBusinessMessages
{
    /// <summary>
    /// Because these are consts, each text is copied into calling assemblies when they compile, so
    /// an edited message reaches those callers only after they are rebuilt.
    /// </summary>
    public const string RulesetRefused = "流派比較PDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string FamilyRefused = "家族相性マトリクスPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string MailRefused = "メール鑑定パックはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string LecturerRefused = "講師キットPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string FollowUpRefused = "フォローセンターPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string PrepSheetRefused = "鑑定準備シートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string MonthlyRefused = "月運深掘りレポートPDFはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string SnsRefused = "SNS素材スタジオはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string TextRefused = "テキスト/RTF書き出しはプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string IcsRefused = "予約のカレンダー書き出し（.ics）はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
    public const string BatchRefused = "一括量産はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。";
}
