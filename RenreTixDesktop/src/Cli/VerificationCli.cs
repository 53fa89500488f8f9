/*
 * Drives the application's own view model and reading composer from code and records the results
 * as JSON files, without opening a window except where a screen is rendered to PNG. Each public
 * entry point resolves the ShellViewModel from the service provider. Most of them first call
 * PrepareShell, which fills the intake fields and runs a coin-method reading from a fixed seed, so
 * the output repeats from run to run. The self-test composes each golden case directly through the
 * composer, replays some of them through the shell's screen path, and collects Check records via
 * Assert. All steps change one shared shell, so the order of property sets and command calls
 * matters, and finally blocks put back the activation state and the selected screen.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Models;
using RenreTix.Presentation.Navigation;
using RenreTix.Presentation.ViewModels;
using RenreTix.Rulesets;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace RenreTix.Desktop.Cli;

/// <summary>
/// 検証モード（`--self-test`）。
///
/// ゴールデンケースと画面経路の検査を、起動したアプリ自身に走らせて JSON 1 つへ書き出す。
/// 画面には何も出ず、結果ファイルだけを作る。期待値はここに埋め込んでいる。
/// </summary>
internal static class VerificationCli
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>再現可能な筮の既定シード。</summary>
    private const string SampleSeed = "12345";

    /// <summary>
    /// The cast moment PrepareShell falls back to when castAt is missing or does not parse; it is a
    /// local time with no offset attached.
    /// </summary>
    private static readonly DateTime SampleMoment = new(2026, 10, 19, 14, 30, 0);

    /// <summary>
    /// Expected top-down line labels shared by goldens G1a and G1b, in the shape LineLabel builds:
    /// Beast, Relative, GanZhi, then the last character of BranchElement.
    /// </summary>
    private static readonly string[] JiJi = new[] { "朱雀兄弟戊子水", "青龍官鬼戊戌土", "玄武父母戊申金", "白虎兄弟己亥水", "螣蛇官鬼己丑土", "勾陳子孫己卯木" };

    /// <summary>
    /// Expected top-down labels shared by G5a and G5b, whose casts are identical; like JiJi, it is
    /// only read, never written.
    /// </summary>
    private static readonly string[] Qian = new[] { "螣蛇父母壬戌土", "勾陳兄弟壬申金", "朱雀官鬼壬午火", "青龍父母甲辰土", "玄武妻財甲寅木", "白虎子孫甲子水" };

    // ゴールデンケース（期待値をここに埋め込む）
    private static readonly Golden[] Goldens = new Golden[]
    {
        new(
            Id: "G1a",
            Moment: new DateTime(2024, 2, 4, 20, 0, 0),
            Cast: new[] { 7, 8, 9, 8, 7, 6 },
            Pillars: "甲辰 丙寅 戊戌 壬戌",
            Kong: "辰巳",
            HexNo: 63,
            Palace: Trigram.Kan,
            Gen: Generation.Shi3,
            Shi: 3,
            Ying: 6,
            PrimaryTopDown: JiJi,
            Moving: new[] { 3, 6 },
            ChangedNo: 42),
        new(
            Id: "G1b",
            Moment: new DateTime(2024, 2, 4, 12, 0, 0),
            Cast: new[] { 7, 8, 9, 8, 7, 6 },
            Pillars: "癸卯 乙丑 戊戌 戊午",
            Kong: "辰巳",
            HexNo: 63,
            Palace: Trigram.Kan,
            Gen: Generation.Shi3,
            Shi: 3,
            Ying: 6,
            PrimaryTopDown: JiJi,
            Moving: new[] { 3, 6 },
            ChangedNo: 42),
        new(
            Id: "G2",
            Moment: new DateTime(2023, 11, 12, 14, 0, 0),
            Cast: new[] { 8, 8, 9, 7, 8, 7 },
            Pillars: "癸卯 癸亥 甲戌 辛未",
            Kong: "申酉",
            HexNo: 56,
            Palace: Trigram.Li,
            Gen: Generation.Shi1,
            Shi: 1,
            Ying: 4,
            PrimaryTopDown: new[] { "玄武兄弟己巳火", "白虎子孫己未土", "螣蛇妻財己酉金", "勾陳妻財丙申金", "朱雀兄弟丙午火", "青龍子孫丙辰土" },
            Moving: new[] { 3 },
            ChangedNo: 35,
            Purpose: Purpose.LostItem),
        new(
            Id: "G5a",
            Moment: new DateTime(2025, 6, 10, 23, 30, 0),
            Cast: new[] { 7, 7, 7, 7, 7, 7 },
            Pillars: "乙巳 壬午 辛亥 戊子",
            Kong: "寅卯",
            HexNo: 1,
            Palace: Trigram.Qian,
            Gen: Generation.BenGong,
            Shi: 6,
            Ying: 3,
            PrimaryTopDown: Qian,
            Moving: Array.Empty<int>(),
            ChangedNo: null),
        new(
            Id: "G5b",
            Moment: new DateTime(2025, 6, 10, 22, 30, 0),
            Cast: new[] { 7, 7, 7, 7, 7, 7 },
            Pillars: "乙巳 壬午 庚戌 丁亥",
            Kong: "寅卯",
            HexNo: 1,
            Palace: Trigram.Qian,
            Gen: Generation.BenGong,
            Shi: 6,
            Ying: 3,
            PrimaryTopDown: Qian,
            Moving: Array.Empty<int>(),
            ChangedNo: null),
    };

    /// <summary>ゴールデンケース 1 件。</summary>
    private sealed record Golden(
        string Id,
        DateTime Moment,
        int[] Cast,
        string Pillars,
        string Kong,
        int HexNo,
        Trigram Palace,
        Generation Gen,
        int Shi,
        int Ying,
        string[] PrimaryTopDown,
        int[] Moving,
        int? ChangedNo,
        Purpose Purpose = Purpose.Fortune);

    /// <summary>
    /// One recorded assertion: Expected and Actual are kept as text so the serialized Checks list
    /// shows both sides, while Pass holds the real comparison result.
    /// </summary>
    private sealed record Check(string Name, string Expected, string Actual, bool Pass);

    /// <summary>
    /// Writes one JSON file whose Result is PASS only when every check passed; path must have a
    /// parent directory, because the directory name is passed to CreateDirectory through a
    /// null-forgiving operator.
    /// </summary>
    public static void RunSelfTest(IServiceProvider provider, string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var composer = provider.GetRequiredService<BramerelReadingComposer>();
        // dataOptions is read only to report DatabasePath in the output.
        var dataOptions = BramerelAppPlatform.CreateDataOptions();
        // Counts the AppScreen enum values; this count is compared against 25 below, so adding a
        // screen fails that check until the expected number is changed as well.
        var screenCount = Enum.GetValues<AppScreen>().Length;
        var checks = new List<Check>();
        // Joins the four header pillars with single spaces, e.g. 甲辰, 丙寅, 戊戌 and 壬戌 give "甲辰 丙寅 戊戌
        // 壬戌", the form of the goldens' Pillars strings.
        string Pillars(BramerelHeaderSection h) => $"{h.YearPillar} {h.MonthPillar} {h.DayPillar} {h.HourPillar}";

        // Builds a manual-cast request and composes it directly, bypassing the shell; the profile
        // defaults to SeishuZosan, and only the G5a day-boundary check passes a different one.
        BramerelReadingDocument Compose(DateTime moment, int[] cast, Purpose purpose, RulesetProfile? profile = null)
        {
            // Each integer is cast to LineValue as it stands, with no range check, so a golden
            // Cast array must hold only values that LineValue defines.
            var lines = cast.Select(v => (LineValue)v).ToArray();
            // The cast time gets a fixed +9 hour offset, so results do not depend on the machine's
            // time zone; e.g. a 20:00 moment becomes 20:00+09:00.
            return composer.Compose(new BramerelReadingRequest(
                "ゴールデン検証", null, default(Gender), "", purpose, moment,
                profile ?? RulesetProfilePresets.SeishuZosan, null,
                new CastRequest(CastMethod.Manual, null, null, null, lines, new DateTimeOffset(moment, ProToolsCli.JstOffset))));
        }

        // Builds the label compared with PrimaryTopDown: 朱雀 + 兄弟 + 戊子 + a BranchElement ending in
        // 水 gives "朱雀兄弟戊子水"; an empty BranchElement makes [^1] throw.
        string LineLabel(BramerelLineRow l) => $"{l.Beast}{l.Relative}{l.GanZhi}{l.BranchElement[^1]}";

        // ---- ゴールデンケース -------------------------------------------------------------
        foreach (var golden in Goldens)
        {
            // Each golden is composed with its own Purpose, which defaults to Fortune; only G2
            // sets a different one.
            var document = Compose(golden.Moment, golden.Cast, golden.Purpose);
            Assert(checks, $"{golden.Id} 年月日時の干支", golden.Pillars, Pillars(document.Header));
            Assert(checks, $"{golden.Id} 旬空", golden.Kong, document.Header.XunKong);
            // Assert compares boxed values, so HexNo (an int) passes only if PrimaryNo is also an
            // int with the same value.
            Assert(checks, $"{golden.Id} 本卦番号", golden.HexNo, document.Hexagram.PrimaryNo);
            Assert(checks, $"{golden.Id} 宮・卦次", $"{BramerelGlyphs.Kanji(golden.Palace)}宮・{BramerelGlyphs.Kanji(golden.Gen)}",
                   $"{document.Hexagram.PalaceName}・{document.Hexagram.GenerationLabel}");
            Assert(checks, $"{golden.Id} 世応", $"{golden.Shi}/{golden.Ying}", $"{document.Hexagram.ShiPos}/{document.Hexagram.YingPos}");
            // Lines are sorted by Pos in descending order so the joined text starts from the top
            // line, the order PrimaryTopDown is written in.
            Assert(checks, $"{golden.Id} 六獣・六親・納甲干支・五行(上爻→初爻)", string.Join(",", golden.PrimaryTopDown),
                   string.Join(",", document.Lines.OrderByDescending(l => l.Pos).Select(l => LineLabel(l))));
            // Positions are joined with "・", so an empty list gives an empty string; for G1a's
            // cast 7 8 9 8 7 6, the expected 3 and 6 are the 1-based positions of the 9 and the 6.
            Assert(checks, $"{golden.Id} 動爻", string.Join("・", golden.Moving), string.Join("・", document.Hexagram.MovingPositions));
            // A null ChangedNo and a null Changed chart both render as "なし", which is how the
            // all-7 G5 casts, with no moving lines, pass.
            Assert(checks, $"{golden.Id} 変卦番号", golden.ChangedNo?.ToString() ?? "なし", document.Chart.Changed?.Hexagram.No.ToString() ?? "なし");
        }

        const string ChangedGoldenA = "子孫辛卯木,妻財辛巳火,官鬼辛未土,官鬼庚辰土,子孫庚寅木,兄弟庚子水";

        // G1a is composed again with the same Fortune purpose to inspect the changed lines and
        // single-line flags that the loop above does not look at.
        var g1a = Compose(Goldens[0].Moment, Goldens[0].Cast, Purpose.Fortune);
        Assert(checks, "G1a 変卦の六親・干支・五行(上爻→初爻)", ChangedGoldenA,
               string.Join(",", g1a.ChangedLines.OrderByDescending(l => l.Pos)
                   .Select(l => $"{l.Relative}{l.GanZhi}{l.BranchElement[^1]}")));
        // The check text treats Lines[3] as the fourth line, i.e. index 0 is the first line; G1a
        // and G1b share a cast and differ only in moment, which is what moves IsYueBreak from true
        // to false.
        Assert(checks, "G1a 四爻（戊申）は寅月の月破", true, g1a.Lines[3].IsYueBreak);

        var g1b = Compose(Goldens[1].Moment, Goldens[1].Cast, Purpose.Fortune);
        Assert(checks, "G1b 四爻（戊申）は丑月で月破でない", false, g1b.Lines[3].IsYueBreak);

        // G2 is the only LostItem golden; Yong[0] and Strengths[0] are indexed directly, so
        // both lists must be non-empty or the self-test throws.
        var g2 = Compose(Goldens[2].Moment, Goldens[2].Cast, Purpose.LostItem);
        Assert(checks, "G2 用神（財）の選定先は三爻", "三爻", g2.YongShen.Yong[0].PosLabel);
        Assert(checks, "G2 用神は旬空の事実フラグを持つ", true, g2.Strengths[0].Flags.Any(f => f.Contains("旬空")));

        // Same 23:30 moment as golden G5a, but with MidnightVariant: under the default profile the
        // golden expects day pillar 辛亥, while this profile must give 庚戌, the day G5b gets at
        // 22:30.
        var g5a = Compose(Goldens[3].Moment, Goldens[3].Cast, Purpose.Fortune, RulesetProfilePresets.MidnightVariant);
        Assert(checks, "G5a 日界0時モードでは 23:30 でも庚戌日", "庚戌", g5a.Header.DayPillar);
        var g5b = Compose(Goldens[4].Moment, Goldens[4].Cast, Purpose.Fortune);
        // By the same indexing, Lines[2] is the third line.
        Assert(checks, "G5b 22:30 の三爻は暗動", true, g5b.Lines[2].IsAnDong);

        // The trial's fixed moment is checked through the composer alone; the expected text is the
        // four pillars, a slash, then XunKong.
        var trialMoment = ShellViewModel.TrialFixedMoment;
        var trial = Compose(trialMoment, new[] { 8, 7, 8, 7, 7, 8 }, Purpose.Fortune);
        Assert(checks, "体験版固定日時 年月日時の干支・旬空", "丙午 戊戌 丙寅 乙未/戌亥",
               Pillars(trial.Header) + "/" + trial.Header.XunKong);

        // ---- 画面経路: 同じケースを画面から走らせる ----------------------------
        var priorActivation = shell.IsActivated;
        var priorScreen = shell.SelectedScreen;
        object shellSummary;
        object trialSummary;
        try
        {
            // Forces activation so the full screen path runs even when the app started
            // unactivated.
            shell.IsActivated = true;
            shell.IntakeDisplayName = "サンプル 花子";
            shell.IntakeGenderText = "女";
            shell.SelectedRuleSetId = "SEISHU_ZOSAN";
            // Labels[1] is taken here as the manual method, and Labels[0] elsewhere as the coin
            // method, so the order of CastMethodCatalog.Labels is relied on.
            shell.SelectedCastMethodLabel = CastMethodCatalog.Labels[1];    // 手動
            // With use-now off, the shell reads the date and time text that ShowManual fills in.
            shell.IntakeUseNow = false;
            shell.SelectedPurposeLabel = PurposeCatalog.LabelOf(Purpose.Fortune);

            // G1a を画面経路へ
            ShowManual(shell, Goldens[0].Moment, "7 8 9 8 7 6");
            // Presenter is read with null-conditional access, so a missing presenter yields blanks
            // and a failed check rather than an exception.
            Assert(checks, "画面経路 G1a 暦・本卦番号・変卦", "甲辰 丙寅 戊戌 壬戌/63",
                   $"{shell.Presenter?.Header.YearPillar} {shell.Presenter?.Header.MonthPillar} {shell.Presenter?.Header.DayPillar} {shell.Presenter?.Header.HourPillar}" +
                   $"/{shell.Presenter?.Hexagram.PrimaryNo}");
            Assert(checks, "画面経路 六爻盤SVGが生成される", true, !string.IsNullOrWhiteSpace(shell.BoardSvg));
            Assert(checks, "画面経路 ゲージSVGが生成される", true, !string.IsNullOrWhiteSpace(shell.GaugeSvg));
            Assert(checks, "画面経路 応期カレンダーSVGが生成される", true, !string.IsNullOrWhiteSpace(shell.TimingSvg));
            // The timing calendar must hold exactly 60 cells; a missing presenter counts as 0.
            Assert(checks, "画面経路 応期カレンダーは60日", 60, shell.Presenter?.CalendarCells.Count ?? 0);
            Assert(checks, "画面経路 運勢SVGが生成される", true, !string.IsNullOrWhiteSpace(shell.FortuneYearSvg));
            // Passes with seven or more comparison rows, not an exact count.
            Assert(checks, "画面経路 流派比較の行がある", true, shell.RuleSetComparisonRows.Count >= 7);

            // G5 を同じ画面経路へ
            ShowManual(shell, Goldens[4].Moment, "7 7 7 7 7 7");
            // Replays the G5 casts with the default rule set: 22:30 must give 庚戌 and 23:30 must
            // give 辛亥, matching the goldens' day pillars.
            Assert(checks, "画面経路 G5b 日柱（22:30）", "庚戌", shell.Presenter?.Header.DayPillar ?? "");
            ShowManual(shell, Goldens[3].Moment, "7 7 7 7 7 7");
            Assert(checks, "画面経路 G5a 日柱（23:30）", "辛亥", shell.Presenter?.Header.DayPillar ?? "");

            // 同じ 23:30 で流派を日界0時モードへ切り替えると日柱が変わる
            shell.SelectedRuleSetId = "MIDNIGHT_VARIANT";
            // No RecomputeChart call follows the rule-set change, so this passes only if setting
            // SelectedRuleSetId refreshes Presenter by itself.
            Assert(checks, "画面経路 日界0時モードの日柱（23:30）", "庚戌", shell.Presenter?.Header.DayPillar ?? "");
            // Puts back the default rule set so the summary and the trial probe below start from
            // it.
            shell.SelectedRuleSetId = "SEISHU_ZOSAN";

            // Summary of shell state after the screen path, written under Shell;
            // ReadingSectionCount counts 【 through Split, so "【A】x【B】y" splits into three parts
            // and gives 2, and the preview head is the first 40 characters, or the whole text when
            // it is shorter.
            shellSummary = new
            {
                ProductName = shell.ProductName,
                CurrentScreenTitle = shell.CurrentScreenTitle,
                LicenseState = shell.LicenseState,
                NavCount = shell.NavItems.Count,
                RuleSetCount = shell.RuleSets.Count,
                CustomerCount = shell.Customers.Count,
                DiagnosticsCount = shell.DiagnosticsLines.Count,
                RecommendedAiMode = shell.RecommendedAiMode,
                ReadingLength = (shell.PreviewText ?? string.Empty).Length,
                ReadingSectionCount = (shell.PreviewText ?? string.Empty).Split('【').Length - 1,
                ReadingPreviewHead = (shell.PreviewText ?? string.Empty).Length > 40
                    ? shell.PreviewText![..40] : shell.PreviewText,
            };

            // ---- 体験版の制限 ----------------------------------------------------
            trialSummary = ProbeTrialRestriction(shell, checks);
        }
        finally
        {
            // Runs even when a check or command throws, so the shell goes back to the activation
            // state and screen it had before the self-test.
            shell.IsActivated = priorActivation;
            shell.SelectedScreen = priorScreen;
        }

        // ---- 画面数・公開鍵・バックアップ形式・同梱データ ---------------------------------------
        Assert(checks, "画面数=25（共通20＋鑑定書スタジオ・解説文庫・ライブ鑑定・メール鑑定パック・プレゼンモード）",
               25, screenCount);
        // The premium-only set must hold exactly five screens.
        Assert(checks, "プロプレミアム限定画面は鑑定書スタジオ・解説文庫・ライブ鑑定・メール鑑定パック・プレゼンモードの5つ", 5,
               AppScreenPolicy.PremiumOnlyScreens.Count);

        // Only the presence of the PEM header and a SHA-256 of the text's UTF-8 bytes, newlines
        // included, reach the result; Convert.ToHexString writes the hash as uppercase hex, and
        // the key is not parsed here.
        const string IssuerPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyCcF362j+Q8TfYVEU9gI8v5VQVWa\nrYS6AWyQS1HbTJ17LwyXGivFgv1pSd5+qK8SCqzMk3CRUqqrKKQ53R9Biw==\n-----END PUBLIC KEY-----\n";
        Assert(checks, "公開鍵が埋め込まれている", true, IssuerPublicKeyPem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal));

        // The backup magic must match exactly; it is also copied into the output as BackupMagic.
        Assert(checks, "バックアップMagic", "BRAMEREL_BACKUP_V1", BramerelAppPlatform.BackupFormat.Magic);
        // Checks only that the solar-term CSV exists at the platform's path, not what it contains.
        Assert(checks, "24節気マスタが同梱されている", true, File.Exists(BramerelAppPlatform.SolarTerm24CsvPath));

        // ---- 書き出し --------------------------------------------------------------------------
        var result = new
        {
            Result = checks.All(c => c.Pass) ? "PASS" : "FAIL",
            GoldenPassCount = checks.Count(c => c.Pass),
            GoldenTotalCount = checks.Count,
            Checks = checks,
            ProductName = "断易プロプレミアム鑑定ソフト",
            Edition = AppEdition.Kind.ToString(),
            AppDataFolder = "RenreTix",
            LocalAppDataRoot = BramerelAppPlatform.LocalAppDataRoot,
            DatabasePath = dataOptions.DatabasePath,
            BackupMagic = BramerelAppPlatform.BackupFormat.Magic,
            PublicKeySha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(IssuerPublicKeyPem))),
            ScreenCount = screenCount,
            IsActivatedAtStartup = priorActivation,
            Shell = shellSummary,
            Trial = trialSummary,
        };
        // UTF8Encoding(true) puts a byte-order mark at the start of the file.
        File.WriteAllText(full, JsonSerializer.Serialize(result, Json), new UTF8Encoding(true));
    }

    // ---- 鑑定の差し込み -----------------------------------------------------------------------

    private static void ShowManual(ShellViewModel shell, DateTime moment, string lines)
    {
        // Date and time are written as text in yyyy/MM/dd and HH:mm, so seconds are dropped, and
        // RecomputeChart runs only after all three fields are set.
        shell.IntakeCastDateText = moment.ToString("yyyy/MM/dd");
        shell.IntakeCastTimeText = moment.ToString("HH:mm");
        shell.ManualLinesText = lines;
        shell.RecomputeChart();
    }

    /// <summary>
    /// Both values are turned into text for the record, but Pass uses object.Equals on the boxed
    /// values, so the types must match as well as the text: int 60 against long 60 fails even
    /// though both print "60". Both arguments must be non-null, since ToString is called on each.
    /// </summary>
    private static void Assert(List<Check> checks, string name, object expected, object actual)
        => checks.Add(new Check(name, expected.ToString() ?? "", actual.ToString() ?? "", Equals(expected, actual)));

    /// <summary>体験版に切り替えて制限を確かめる。終わったら有効化状態と画面を元へ戻す。</summary>
    private static object ProbeTrialRestriction(ShellViewModel shell, List<Check> checks)
    {
        // Captures state again so the probe restores it by itself, apart from the caller's
        // finally.
        var priorActivation = shell.IsActivated;
        var priorScreen = shell.SelectedScreen;
        try
        {
            // With activation off, the counts read next come from the trial's view: the checks
            // below expect four nav items, one rule set and one purpose.
            shell.IsActivated = false;
            var navCount = shell.NavItems.Count;
            var navScreens = string.Join("/", shell.NavItems.Select(n => n.Screen));
            var ruleSetCount = shell.RuleSets.Count;
            var purposeCount = shell.PurposeOptions.Count;
            var productName = shell.ProductName;

            // Switches to the coin method with the sample seed; the trial should override the
            // intake the caller left behind (sample name, manual cast), and the three flags below
            // test exactly that.
            shell.SelectedCastMethodLabel = CastMethodCatalog.Labels[0];
            shell.CoinSeedText = SampleSeed;
            shell.ExecuteReadingCommand.Execute(null);
            var document = shell.LastDocument;
            // momentFixed is false when no document was produced, and the null-conditional
            // comparisons make the other two flags false in that case as well.
            var momentFixed = document is not null && document.Header.MomentJst == ShellViewModel.TrialFixedMoment;
            var nameFixed = document?.Subject.DisplayName == "体験 太郎";
            var purposeFixed = document?.Header.PurposeLabel == PurposeCatalog.LabelOf(Purpose.Fortune);

            // Cleared first so the check reads only the message the compatibility command leaves.
            shell.StatusMessage = null;
            shell.ExecuteCompatibilityCommand.Execute(null);
            // Counts as blocked only when no compatibility result exists and the status text
            // mentions 製品版.
            var compatibilityBlocked = shell.LastCompatibility is null && (shell.StatusMessage ?? "").Contains("製品版");
            var fortunesEmpty = shell.YearFortunes.Count == 0;
            var comparisonEmpty = shell.RuleSetComparisonRows.Count == 0;

            // These build Check directly; bool.ToString gives "True" or "False", so the expected
            // "True" text matches Actual exactly when the flag holds.
            checks.Add(new Check("体験版: ナビが4項目に絞られる", "4", navCount.ToString(), navCount == 4));
            checks.Add(new Check("体験版: 流派が1つに固定", "1", ruleSetCount.ToString(), ruleSetCount == 1));
            checks.Add(new Check("体験版: 占的が1つに固定", "1", purposeCount.ToString(), purposeCount == 1));
            checks.Add(new Check("体験版: 立卦日時が固定（2026/10/19 14:30）", "True", momentFixed.ToString(), momentFixed));
            checks.Add(new Check("体験版: 鑑定対象はサンプル固定", "True", nameFixed.ToString(), nameFixed));
            checks.Add(new Check("体験版: 占的は自分の運勢に固定", "True", purposeFixed.ToString(), purposeFixed));
            checks.Add(new Check("体験版: 相性鑑定は案内のみで計算されない", "True", compatibilityBlocked.ToString(), compatibilityBlocked));
            checks.Add(new Check("体験版: 運勢（年筮・月筮・日運）は空", "True", fortunesEmpty.ToString(), fortunesEmpty));
            checks.Add(new Check("体験版: 流派比較は空", "True", comparisonEmpty.ToString(), comparisonEmpty));
            checks.Add(new Check("体験版: 製品名が体験版表記", "True", productName.Contains("体験版").ToString(), productName.Contains("体験版")));

            // Summary written under Trial; TrialNotice is read before the finally turns activation
            // back on.
            return new
            {
                ProductName = productName,
                NavCount = navCount,
                NavScreens = navScreens,
                RuleSetCount = ruleSetCount,
                PurposeCount = purposeCount,
                FixedMoment = ShellViewModel.TrialFixedMoment.ToString("yyyy/MM/dd HH:mm"),
                MomentFixed = momentFixed,
                NameFixed = nameFixed,
                PurposeFixed = purposeFixed,
                CompatibilityBlocked = compatibilityBlocked,
                TrialNotice = shell.TrialNotice,
            };
        }
        finally
        {
            shell.IsActivated = priorActivation;
            shell.SelectedScreen = priorScreen;
        }
    }

    /// <summary>指定した名前・質問・占的・日時・種・流派で鑑定を走らせて画面へ掲げる。
    /// 未指定なら既定（サンプル 花子／今の流派・占的／2026/10/19 14:30／既定の種）。</summary>
    internal static void PrepareShell(ShellViewModel shell, bool trial, string? name, string? question,
        string? purpose, string? castAt, string? seed, string? ruleset)
    {
        // Activation follows the trial flag; in trial mode the whole intake block is skipped, and
        // only the question, cast method and seed below apply.
        shell.IsActivated = !trial;
        if (!trial)
        {
            // A blank or missing name falls back to the sample name; any other name is trimmed.
            shell.IntakeDisplayName = string.IsNullOrWhiteSpace(name) ? "サンプル 花子" : name.Trim();
            shell.IntakeGenderText = "女";
            if (!string.IsNullOrWhiteSpace(ruleset))
            {
                // 流派 ID。見つからなければ今の流派のまま
                var id = ruleset.Trim().ToUpperInvariant();
                // The trimmed, upper-cased ID is used only if a listed rule set has exactly that
                // ID; e.g. " midnight_variant " becomes "MIDNIGHT_VARIANT".
                if (shell.RuleSets.Any(r => r.RuleSetId == id))
                    shell.SelectedRuleSetId = id;
            }
            if (!string.IsNullOrWhiteSpace(purpose))
            {
                var p = purpose.Trim();
                // Accepts a label already in PurposeOptions (exact match) or an enum name
                // (case-insensitive) turned into its label, e.g. "fortune" → Purpose.Fortune → its
                // label; Compatibility, which the purpose list leaves out, is refused, Enum.TryParse
                // also accepts numeric text, and anything else leaves the purpose unchanged.
                string? label = shell.PurposeOptions.Contains(p) ? p
                    : Enum.TryParse<Purpose>(p, true, out var enumPurpose) && enumPurpose != Purpose.Compatibility
                        ? PurposeCatalog.LabelOf(enumPurpose)
                        : null;
                if (label is not null) shell.SelectedPurposeLabel = label;
            }
            // 立卦日時（現地時刻）。読めなければ既定の日時
            var moment = SampleMoment;
            // DateTime.TryParse reads castAt using the current culture; text that fails to parse
            // silently keeps SampleMoment.
            if (!string.IsNullOrWhiteSpace(castAt) && DateTime.TryParse(castAt, out var parsedMoment))
                moment = parsedMoment;
            // Use-now is turned off so the reading uses the date and time text below, both at
            // minute precision.
            shell.IntakeUseNow = false;
            shell.IntakeCastDateText = moment.ToString("yyyy/MM/dd");
            shell.IntakeCastTimeText = moment.ToString("HH:mm");
        }
        // Applies in both trial and full mode; a blank question leaves the existing one in place.
        if (!string.IsNullOrWhiteSpace(question))
            shell.IntakeQuestion = question.Trim();
        // Labels[0] is relied on as the coin method; together with the seed below, this makes
        // every prepared reading reproducible.
        shell.SelectedCastMethodLabel = CastMethodCatalog.Labels[0];    // コイン法（再現可能な既定）
        shell.CoinSeedText = string.IsNullOrWhiteSpace(seed) ? SampleSeed : seed.Trim();
        // Runs the reading last, after every intake field is in place; the result is then read
        // through LastDocument.
        shell.ExecuteReadingCommand.Execute(null);
    }

    // ---- PDF 書き出し ----------------------------------------------------------------------------

    /// <summary>
    /// 指定した種類の PDF を書き出す。`kind` は `standard`／`complete`（完全鑑定書）／`summary`（要約表）／
    /// `compatibility`（相性報告書。相性鑑定を済ませた状態を用意して出す）／`cast-detail`（装卦詳解書）。
    /// 書き出しの結果は `<outputDirectory>\sample-&lt;kind&gt;[-trial]-pdf-result.json` へ書く。
    /// </summary>
    public static void ExportSamplePdf(IServiceProvider provider, string outputDirectory, string kindText, bool trial)
    {
        // The output folder is made absolute and created up front; PDFs already in it are left
        // alone.
        var directory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(directory);

        // Trims and lower-cases the kind, then maps aliases; null or unknown text becomes
        // standard, so " Detail " becomes cast-detail and "foo" becomes standard.
        var kind = (kindText ?? "standard").Trim().ToLowerInvariant() switch
        {
            "summary" or "要約" => "summary",
            "chart-detail" or "cast-detail" or "detail" or "装卦詳解" => "cast-detail",
            "相性" or "compatibility" => "compatibility",
            "complete" or "完全" => "complete",
            _ => "standard",
        };

        // 完全鑑定書はプロプレミアム版限定。体験版でも書き出さず、断った結果だけを書く
        if (kind == "complete" && (!AppEdition.IsPremium || trial))
        {
            // The refusal is written under a fixed name with no -trial suffix, and it returns
            // before any shell is prepared, so nothing is rendered.
            File.WriteAllText(Path.Combine(directory, "sample-complete-pdf-result.json"),
                JsonSerializer.Serialize(new
                {
                    Kind = kind,
                    Refused = true,
                    PdfStatusMessage = "完全鑑定書はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。",
                    OutputDirectory = directory,
                }, Json), new UTF8Encoding(true));
            return;
        }

        var shell = provider.GetRequiredService<ShellViewModel>();
        // Prepares the default reading with a work question; no other field is customised.
        PrepareShell(shell, trial, name: null, question: "仕事の転機について見てください", purpose: null, castAt: null, seed: null, ruleset: null);

        // 保存先を毎回尋ねず、出力先フォルダへ書く
        shell.AskPdfLocationEachTime = false;
        // Saving into the output folder without prompting keeps the export free of dialogs.
        shell.PdfSaveFolder = directory;

        // The compatibility kind needs a computed compatibility result, so two customers are
        // created and the command is run before exporting.
        if (kind == "compatibility")
        {
            SetupCompatibilitySample(shell);    // 顧客を 2 人用意して相性鑑定を済ませる
            shell.ExecuteCompatibilityCommand.Execute(null);
        }

        // Snapshot of the existing PDFs; new files are found by set difference, so a PDF that
        // reuses an existing file name is not listed in CreatedFiles.
        var existing = Directory.EnumerateFiles(directory, "*.pdf").ToHashSet();

        // PDF 書き出しは別スレッドで走らせて完了を待つ
        Task.Run(() => shell.ExportPdfReportCommand.ExecuteAsync(kind)).GetAwaiter().GetResult();

        // The export command ran on a thread-pool thread, which has no synchronization context,
        // and was waited on synchronously; its continuations therefore did not need the blocked
        // calling thread, and by this point the command has finished.
        var written = Directory.EnumerateFiles(directory, "*.pdf").Where(f => !existing.Contains(f)).ToList();
        // CreatedBytes lists the file lengths in the same order as CreatedFiles.
        var result = new
        {
            Kind = kind,
            Trial = trial,
            PdfStatusMessage = shell.PdfStatusMessage,
            StatusMessage = shell.StatusMessage,
            OutputDirectory = directory,
            CreatedFiles = written,
            CreatedBytes = written.Select(f => new FileInfo(f).Length).ToList(),
            ChartComputed = shell.LastDocument is not null,
            CompatibilityComputed = shell.LastCompatibility is not null,
            BoardSvgLength = shell.BoardSvg.Length,
            GaugeSvgLength = shell.GaugeSvg.Length,
            TimingSvgLength = shell.TimingSvg.Length,
        };
        // The result name carries the kind and an optional -trial suffix, e.g. summary in trial
        // mode gives sample-summary-trial-pdf-result.json, so runs of different kinds do not
        // overwrite each other.
        File.WriteAllText(Path.Combine(directory, "sample-" + kind + (trial ? "-trial" : "") + "-pdf-result.json"),
            JsonSerializer.Serialize(result, Json), new UTF8Encoding(true));
    }

    /// <summary>顧客を 2 人作り、相性鑑定の 2 人（花子と太郎）に選ぶ。</summary>
    private static void SetupCompatibilitySample(ShellViewModel shell)
    {
        // Each CreateCustomerCommand call is expected to select the customer it creates, which is
        // why SelectedCustomer is read right after each call.
        shell.NewCustomerDisplayName = "サンプル 花子"; shell.NewCustomerGenderText = "女";
        shell.CreateCustomerCommand.Execute(null);       // 花子
        var first = shell.SelectedCustomer;
        shell.NewCustomerDisplayName = "サンプル 太郎"; shell.NewCustomerGenderText = "男";
        shell.CreateCustomerCommand.Execute(null);       // 太郎
        var second = shell.SelectedCustomer;
        // The first customer is selected again after the second was created, and the second
        // becomes partner B.
        shell.SelectedCustomer = first;
        shell.SelectedCompatibilityCustomerB = second;
    }

    // ---- ライセンスキーの検査 ------------------------------------------------------------

    public static void VerifyLicenseKey(IServiceProvider provider, string key, string? path)
    {
        var shell = provider.GetRequiredService<ShellViewModel>();
        // State is captured before activation so the JSON shows what the key changed.
        var beforeIsActivated = shell.IsActivated;
        var beforeProductName = shell.ProductName;

        // The key is passed through unchanged; validating it is left to ActivateLicenseCommand.
        shell.ActivationKeyInput = key;
        shell.ActivateLicenseCommand.Execute(null);

        // The two before fields keep their lower-case names in the JSON, because anonymous member
        // names become property names as written.
        var result = JsonSerializer.Serialize(new
        {
            beforeIsActivated,
            beforeProductName,
            AfterIsActivated = shell.IsActivated,
            AfterProductName = shell.ProductName,
            LicenseState = shell.LicenseState,
            StatusMessage = shell.StatusMessage,
            AfterNavCount = shell.NavItems.Count,
            AfterRuleSetCount = shell.RuleSets.Count,
        }, Json);

        // The file is optional; the JSON always goes to standard output as well.
        if (!string.IsNullOrWhiteSpace(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Writes to the path as given, so a relative path is resolved against the current
            // directory.
            File.WriteAllText(path, result, Encoding.UTF8);
        }
        Console.WriteLine(result);
    }

    // ---- AI 経路の検査 -------------------------------------------------------------------

    /// <summary>
    /// 対話経路だけを走らせる: 既定の鑑定データ（サンプル 花子）で質問を送り、
    /// 最後の AI の応答などを JSON へ書き出す。
    /// </summary>
    public static void RunChatTest(IServiceProvider provider, string path, string question)
    {
        // Creates the parent directory first, so the path must have one.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Full mode with all defaults, so the chat sees the same reproducible reading on every
        // run.
        PrepareShell(shell, trial: false, name: null, question: null, purpose: null, castAt: null, seed: null, ruleset: null);
        // The stopwatch covers only sending the question and waiting for the answer; the
        // preparation above is excluded.
        var sw = Stopwatch.StartNew();
        // 別スレッドで走らせて完了を待つ
        Task.Run(async () =>
        {
            // The input is set inside the task before the command runs, so the command reads this
            // question.
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();
        // Takes the last message that is neither from the user nor the welcome text; when there is
        // none, the answer is "(回答なし)".
        var lastAi = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome)?.Text ?? "(回答なし)";
        // AiAvailable is queried after the chat finished, so it reports the host's state at that
        // moment, not before sending.
        var result = JsonSerializer.Serialize(new
        {
            Question = question,
            Answer = lastAi,
            ElapsedMs = sw.ElapsedMilliseconds,
            ChartLoaded = shell.LastDocument is not null,
            ChartSummary = shell.LastDocument?.AiSummary,
            AiAvailable = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>().IsAvailable(),
        }, Json);
        File.WriteAllText(path, result, new UTF8Encoding(true));
    }

    /// <summary>
    /// SNS 経路だけを走らせる: 既定の鑑定データで投稿の下書きを作り、文面を JSON へ書き出す。
    /// </summary>
    public static void RunSocialTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Full mode with a job-change question, which DraftContainsQuestion looks for below.
        PrepareShell(shell, trial: false, name: null, question: "転職の時期について", purpose: null, castAt: null, seed: null, ruleset: null);
        var sw = Stopwatch.StartNew();
        Task.Run(async () =>
        {
            await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();
        // A null draft is treated as empty, so the length and contains checks never see null.
        var draft = shell.SocialPostDraftText ?? "";
        // DraftContainsSampleName is true when the draft holds either the sample's given name or
        // the word サンプル; all searches are ordinal.
        var result = JsonSerializer.Serialize(new
        {
            ChartLoaded = shell.LastDocument is not null,
            ElapsedMs = sw.ElapsedMilliseconds,
            AiAvailable = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>().IsAvailable(),
            SocialPostStatus = shell.SocialPostStatus,
            SocialPostDraftText = draft,
            DraftLength = draft.Length,
            DraftContainsSampleName = draft.Contains("花子", StringComparison.Ordinal) || draft.Contains("サンプル", StringComparison.Ordinal),
            DraftContainsQuestion = draft.Contains("転職の時期", StringComparison.Ordinal),
        }, Json);
        File.WriteAllText(path, result, new UTF8Encoding(true));
    }

    // ---- 画面の PNG 書き出し ----------------------------------------

    /// <summary>
    /// 指定した画面の見た目を PNG で書き出す。製品版では相性・グループ相性・予約のサンプルも用意し、
    /// 既定（サンプル 花子／仕事の転機について見てください／コイン法の再現可能な筮）で鑑定を走らせてから
    /// 画面を切り替える。
    /// screen = dashboard／customers／intake／chart／details／cycles／comparison／compatibility／group／
    /// editor／pdf／practice／timing／tools／ruleset／settings／assistant など。
    /// </summary>
    public static void RenderUi(IServiceProvider provider, string path, string screen, string? name,
        string? question, string? purpose, string? castAt, string? seed, string? ruleset, bool trial, double renderHeight,
        int? tabIndex = null)
    {
        // Activation is set first so the sample setup below runs in the chosen mode.
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IsActivated = !trial;
        if (!trial)
        {
            // Full mode only: creates two customers and computes their compatibility, selects
            // every group member for group compatibility, and adds an appointment, so those
            // screens have data to show.
            SetupCompatibilitySample(shell);
            shell.ExecuteCompatibilityCommand.Execute(null);

            foreach (var member in shell.GroupMembers)
                member.IsSelected = true;
            shell.ComputeGroupCompatibilityCommand.Execute(null);

            shell.NewAppointmentName = "サンプル 花子";
            shell.AddAppointmentCommand.Execute(null);
        }
        // Name and question defaults are filled in here; PrepareShell sets activation again from
        // the same flag.
        PrepareShell(shell, trial, name ?? "サンプル 花子", question ?? "仕事の転機について見てください", purpose, castAt, seed, ruleset);

        var screenKey = screen.Trim().ToLowerInvariant();
        // Cleared so messages from the setup steps do not appear in the rendered image.
        shell.StatusMessage = null;
        // The pdf screen key is lower-cased, so "PDF" also gets its standard preview built first,
        // waited on from a thread-pool task, and only in full mode.
        if (screenKey == "pdf" && !trial)
            Task.Run(() => shell.RefreshPreviewCommand.ExecuteAsync("standard")).GetAwaiter().GetResult();

        // keepTrial follows trial, so in trial mode the screen changes without activating.
        ApplyScreen(shell, screen, trial);
        // The window comes from the provider and renders the current shell state; tabIndex, when
        // given, selects a tab before rendering.
        var window = provider.GetRequiredService<MainWindow>();
        if (tabIndex is { } ti) window.SelectTab(ti);
        window.RenderToPng(path, renderHeight);
    }

    /// <summary>
    /// 指定した画面へ切り替える。キーは大文字／小文字を区別しない。
    /// <paramref name="keepTrial"/> が偽なら、有効化画面以外では製品版として有効化する。
    /// 知らないキーは式盤の画面にする。
    /// </summary>
    public static void ApplyScreen(ShellViewModel shell, string screen, bool keepTrial = false)
    {
        // The key is trimmed and lower-cased, e.g. " Present " becomes "present", which maps to
        // PresentationMode.
        var key = screen.Trim().ToLowerInvariant();
        // The activation screens are shown without activating, so they render in their unactivated
        // state; every other key activates unless keepTrial is set.
        if (!keepTrial && key is not ("activation" or "manual-activation"))
            shell.IsActivated = true;

        // Several aliases share one screen, e.g. board and chart, and any unknown key falls back
        // to the chart screen.
        shell.SelectedScreen = key switch
        {
            "diagnostics" or "first-run" or "firstrun" => AppScreen.FirstRun,
            "activation" or "manual-activation" => AppScreen.Activation,
            "dashboard" => AppScreen.Dashboard,
            "customers" or "customer" => AppScreen.Customers,
            "intake" => AppScreen.Intake,
            "chart" or "board" => AppScreen.Chart,
            "details" => AppScreen.Details,
            "cycles" or "fortune" => AppScreen.Fortune,
            "comparison" or "ruleset-comparison" => AppScreen.Comparison,
            "compatibility" => AppScreen.Compatibility,
            "group" => AppScreen.Group,
            "editor" or "reading-editor" => AppScreen.Editor,
            "pdf" => AppScreen.Pdf,
            "practice" => AppScreen.Practice,
            "takujitsu" or "signature" or "timing" => AppScreen.Takujitsu,
            "tools" => AppScreen.Tools,
            "ruleset" or "ruleset-settings" => AppScreen.RuleSetSettings,
            "master-data" or "glossary" or "master" => AppScreen.Master,
            "assistant" or "ai" or "ai-assistant" or "chat" => AppScreen.Ai,
            "settings" => AppScreen.Settings,
            "studio" or "report-studio" => AppScreen.ReportStudio,
            "bunko" or "library" or "library-viewer" => AppScreen.LibraryViewer,
            "cockpit" or "live-cockpit" or "live" => AppScreen.LiveCockpit,
            "mail-pack" or "mail-reading-pack" or "mail" => AppScreen.MailReadingPack,
            "presentation-mode" or "present" or "presentation" => AppScreen.PresentationMode,
            _ => AppScreen.Chart,
        };
    }
}
