/*
 * Drives the shell screen's client-facing features: a customer's reading history, a short list of
 * recent readings, one-to-one and group compatibility, appointments with revenue totals,
 * year/month/day fortunes, a side-by-side comparison of rule-set profiles, and report theme
 * choices. Each command or refresh method reads the shared selection state (SelectedCustomer, the
 * current profile, the last reading document, the trial flag), calls the injected application
 * services synchronously, and writes the results into bound collections and status strings. Most
 * paths are wrapped in try/catch, so a failure becomes a status message instead of reaching the
 * UI. Fortune and comparison output both depend on _lastDocument, so a reading has to be cast
 * before either can show anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.ViewModels;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Models;
using RenreTix.Presentation.Navigation;
using RenreTix.Rulesets;

namespace RenreTix.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    private void RefreshReadingHistory()
    {
        // Clearing first ensures rows from the previously selected customer never remain, even
        // when no one is selected or the load fails.
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
            return;
        }

        try
        {
            // Asks for at most 50 sessions for the selected customer and blocks until they arrive.
            var sessions = _listReadingSessions.ExecuteAsync(SelectedCustomer.CustomerId, 50, default).GetAwaiter().GetResult();
            foreach (var session in sessions)
            {
                // Session rule-set ids that match no loaded rule set show the fixed
                // standard-school label rather than an empty cell.
                var ruleSetName = RuleSets.FirstOrDefault(r => r.RuleSetId == session.RuleSetId)?.DisplayName ?? "標準の流派";
                ReadingHistory.Add(new ReadingHistoryRow(
                    session.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    session.Theme,
                    ruleSetName));
            }

            ReadingHistoryStatus = sessions.Count == 0
                ? SelectedCustomer.DisplayName + " 様の鑑定履歴はまだありません。"
                : $"{SelectedCustomer.DisplayName} 様の鑑定履歴 {sessions.Count} 件";
        }
        catch
        {
            ReadingHistoryStatus = "鑑定履歴を読み込めませんでした（DB未接続）。";
        }
    }

    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        CustomerAlerts.Clear();
        // Goes by the LastReading text, not birthdays: customers whose LastReading is the "not yet
        // run" label are skipped, and at most the first 8 others in Customers order are listed.
        foreach (var customer in Customers.Where(c => c.LastReading != "未実行").Take(8))
        {
            CustomerAlerts.Add(new CustomerAlert(customer.DisplayName, "直近の鑑定", customer.LastReading));
        }

        AlertSummary = $"鑑定履歴のある顧客 {CustomerAlerts.Count} 名";
    }

    /// <summary>
    /// An explicit second choice always wins, even if it is the same person as SelectedCustomer,
    /// which is why ExecuteCompatibility checks the ids again. Without one, it takes the first
    /// customer whose id differs from the selected one.
    /// </summary>
    private CustomerListItem ResolveCompatibilityPartner()
    {
        return SelectedCompatibilityCustomerB
            ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId);
    }

    private static BramerelCompatibilityPerson ToPerson(CustomerListItem customer)
    {
        return new BramerelCompatibilityPerson(customer.DisplayName, customer.CustomerId, ParseGenderLabel(customer.GenderLabel));
    }

    /// <summary>
    /// Rebuilds a subject key from the current two customers and current profile id, while taking
    /// the moment, question and cast signature from the given document. It returns an empty string
    /// when either person cannot be resolved.
    /// </summary>
    private string ExpectedCompatibilityKey(BramerelCompatibilityDocument doc)
    {
        var first = SelectedCustomer;
        var second = ResolveCompatibilityPartner();
        if (first is null || second is null)
        {
            return "";
        }

        return new BramerelCompatibilitySubject(
            ToPerson(first),
            ToPerson(second),
            doc.Subject.MomentJst,
            CurrentSelectedProfile().Id,
            doc.Subject.Question,
            doc.Subject.CastSignature).SubjectKey;
    }

    /// <summary>
    /// Produces a repeatable non-negative seed from text. The hash XORs each UTF-16 char into the
    /// value and multiplies by a fixed constant with unchecked wrap-around. Masking with
    /// long.MaxValue then clears the sign bit, so a hash that overflowed into a negative value
    /// still becomes a positive seed.
    /// </summary>
    private static long StableSeed(string text)
    {
        long hash = 1469598103934665603L;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 1099511628211L;
        }

        return hash & long.MaxValue;
    }

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // Trial editions stop here, before any customer checks, so no compatibility is ever
        // composed.
        if (IsTrial)
        {
            StatusMessage = "相性鑑定は製品版の機能です。ライセンス認証でご利用いただけます（設定→ライセンス）。";
            return;
        }

        var first = SelectedCustomer;
        var second = ResolveCompatibilityPartner();
        if (first is null || second is null)
        {
            StatusMessage = "相性鑑定には2名の顧客（顧客管理で登録済み）が必要です。";
            return;
        }

        if (first.CustomerId == second.CustomerId)
        {
            StatusMessage = "相性鑑定には異なる2名を選んでください。";
            return;
        }

        try
        {
            var now = NowJst();
            // Sends an empty question and no cast request, so this path never uses the day-stable
            // seed that the group calculation supplies.
            var request = new BramerelCompatibilityRequest(ToPerson(first), ToPerson(second), now, CurrentSelectedProfile(), "", null, null);
            LastCompatibility = _compatibilityComposer.Compose(request);
            CompatibilitySvg = BramerelChartSvgBuilder.CompatibilitySvg(LastCompatibility);
            StatusMessage = first.DisplayName + " 様と" + second.DisplayName + " 様の相性を計算しました。";
            // The screen switch is the last step, so when Compose or the SVG build throws, the
            // user stays where they were and only the error status changes.
            SelectedScreen = AppScreen.Compatibility;
        }
        catch (Exception ex)
        {
            StatusMessage = "相性鑑定でエラーが発生しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        if (IsTrial)
        {
            GroupSummary = "グループ相性は製品版の機能です。";
            return;
        }

        // Only checked members count, and they keep GroupMembers order. Every pair is formed as
        // earlier-then-later in that order.
        var members = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        if (members.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }

        try
        {
            var profile = CurrentSelectedProfile();
            var now = NowJst();
            GroupPairs.Clear();
            var scores = new List<int>();
            // Visits each unordered pair once. For example, 4 selected members give 3+2+1 = 6
            // pairs.
            for (var i = 0; i < members.Count; i++)
            {
                for (var j = i + 1; j < members.Count; j++)
                {
                    // The seed text joins the two ids and the day (yyyyMMdd) in pair order. The
                    // same pair on the same day therefore repeats its cast, but reversing the two
                    // members' order in the list would produce a different seed.
                    var seed = StableSeed($"{members[i].CustomerId}|{members[j].CustomerId}|{now:yyyyMMdd}");
                    var castRequest = new CastRequest(CastMethod.Coin, null, null, seed, null, new DateTimeOffset(now, JstOffset));
                    var doc = _compatibilityComposer.Compose(new BramerelCompatibilityRequest(ToPerson(members[i]), ToPerson(members[j]), now, profile, "", null, castRequest));
                    // Uses the score whose ThemeKey is "total" and otherwise the first score. An
                    // empty score list makes First() throw, which the catch turns into an error
                    // summary.
                    var total = doc.Scores.FirstOrDefault(s => s.ThemeKey == "total") ?? doc.Scores.First();
                    scores.Add(total.Score);
                    GroupPairs.Add(new GroupPairRow(members[i].DisplayName, members[j].DisplayName, total.Score, total.BandLabel, doc.ShiYingLabel));
                }
            }

            // Math.Round rounds halves to even by default. Scores 70 and 75 average 72.5, which
            // shows as 72, while an average of 73.5 would show as 74.
            var average = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
            GroupSummary = $"{members.Count}名・{GroupPairs.Count}組の相性（総合）を計算しました（平均得点{average}・本ソフト独自の指標。同じ日に同じ組み合わせなら同じ結果になります）。";
            StatusMessage = $"{members.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception ex)
        {
            GroupSummary = "計算でエラーが発生しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddAppointment()
    {
        if (IsTrial)
        {
            StatusMessage = "予約・売上管理は製品版の機能です。";
            return;
        }

        // Parsing follows the current culture. The yyyy/MM/dd HH:mm text in the message is
        // guidance only, and any date the culture accepts passes.
        if (!DateTime.TryParse(NewAppointmentDate, out var scheduledAt))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }

        // The result of TryParse is ignored, so a blank or non-numeric fee is stored as 0.
        int.TryParse(NewAppointmentFee, out var fee);
        // Name priority: the trimmed typed name, then the selected customer's name, then the fixed
        // new-booking label.
        var name = !string.IsNullOrWhiteSpace(NewAppointmentName)
            ? NewAppointmentName.Trim()
            : SelectedCustomer?.DisplayName ?? "新規予約";

        try
        {
            var appointment = _createAppointment.ExecuteAsync(
                new CreateAppointmentRequest(name, new DateTimeOffset(scheduledAt), fee, NewAppointmentTheme.Trim(), "予約", ""),
                default).GetAwaiter().GetResult();
            // Inserting at index 0 puts the new booking at the top. Revenue is refreshed right
            // after so the totals include it.
            Appointments.Insert(0, appointment);
            RefreshRevenue();
            // The name box is cleared only after a successful save, so on failure the user's input
            // stays for a retry.
            NewAppointmentName = "";
            StatusMessage = $"予約「{name}（{scheduledAt:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = "予約の登録に失敗しました: " + ex.Message;
        }
    }

    private void LoadPractice()
    {
        try
        {
            // Initialization must finish before listing. Any exception ends the load, keeping
            // whatever appointments were added before it, and is reported unless a status (such as
            // the customer list's failure on the same database) is already shown.
            _initializePractice.ExecuteAsync(default).GetAwaiter().GetResult();
            Appointments.Clear();
            foreach (var appointment in _listAppointments.ExecuteAsync(50, default).GetAwaiter().GetResult())
            {
                Appointments.Add(appointment);
            }

            RefreshRevenue();
        }
        catch (Exception ex)
        {
            StatusMessage ??= "予約一覧を読み込めませんでした: " + ex.Message;
        }
    }

    private void RefreshRevenue()
    {
        try
        {
            var summary = _getRevenue.ExecuteAsync(default).GetAwaiter().GetResult();
            // N0 formats the yen amounts with group separators and no decimals, for example 12345
            // becomes 12,345.
            RevenueSummaryText = $"今月 {summary.MonthCount} 件 / 今月売上 {summary.MonthRevenue:N0} 円 - 通算 {summary.TotalCount} 件 / {summary.TotalRevenue:N0} 円 - 今後の予約 {summary.UpcomingCount} 件";
            MonthlyRevenue.Clear();
            // Requests 12 months of figures and replaces the previous rows.
            foreach (var month in _getMonthlyRevenue.ExecuteAsync(12, default).GetAwaiter().GetResult())
            {
                MonthlyRevenue.Add(month);
            }
        }
        catch
        {
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }

    public string FortuneNote =>
        "運勢は、立てた卦の世爻・用神に月建・日辰が及ぼす旺衰や生合冲剋空を見る、本ソフト独自の設計です。古典の規則そのものではなく、吉凶や出来事を保証するものではありません。";

    private void ResetFortuneOptions()
    {
        // With the text empty, the next RefreshFortune passes no target date and the highlighted
        // day falls back to the document's effective date.
        FortuneTargetDateText = "";
    }

    /// <summary>
    /// Resets every fortune output together so the view never shows tables from one reading beside
    /// a chart or status from another.
    /// </summary>
    private void ClearFortune(string status)
    {
        YearFortunes.Clear();
        MonthFortunes.Clear();
        DayFortune = null;
        _fortuneDocument = null;
        FortuneYearSvg = "";
        FortuneStatus = status;
    }

    private void RefreshFortune()
    {
        if (IsTrial)
        {
            ClearFortune("運勢（年筮・月筮・日運）は製品版の機能です。");
            return;
        }

        var document = _lastDocument;
        if (document is null)
        {
            ClearFortune("運勢を表示するには、鑑定実行で卦を立ててください。");
            return;
        }

        DateTime? targetDate = null;
        // A null text is treated as empty. Unparseable input does not show an error; it simply
        // leaves targetDate null, so the composer's default date is used.
        if (DateOnly.TryParse((FortuneTargetDateText ?? "").Trim(), out var parsed))
        {
            targetDate = parsed.ToDateTime(TimeOnly.MinValue);
        }

        try
        {
            var fortune = _readingComposer.ComposeFortune(document, targetDate);
            _fortuneDocument = fortune;
            // This is the date whose month and day rows get highlighted. It is the typed date if
            // one was given, otherwise the header's effective date.
            var target = (targetDate ?? fortune.Header.EffectiveDate).Date;

            YearFortunes.Clear();
            var isFirst = true;
            foreach (var row in fortune.Year)
            {
                // Only the first year row is flagged. A broken marker is appended to a level only
                // when the matching flag is set. A missing Yong level shows a dash, and the Yong
                // text follows after an ideographic space only when it is not blank.
                YearFortunes.Add(new FortuneMonthItem(
                    row.MonthLabel,
                    row.PeriodLabel,
                    row.ShiLevelLabel + (row.ShiBroken ? "（月破）" : ""),
                    row.YongLevelLabel == null ? "－" : row.YongLevelLabel + (row.YongBroken ? "（月破）" : ""),
                    row.ShiText + (string.IsNullOrWhiteSpace(row.YongText) ? "" : "\u3000" + row.YongText),
                    isFirst));
                isFirst = false;
            }

            MonthFortunes.Clear();
            foreach (var row in fortune.Month)
            {
                MonthFortunes.Add(ToDayItem(row, target));
            }

            DayFortune = ToDayItem(fortune.Day, target);
            FortuneYearSvg = BramerelChartSvgBuilder.FortuneYearSvg(fortune);
            // The Yong part of the status appears only when at least one year row carries a Yong
            // level.
            FortuneStatus = fortune.Hexagram.PrimaryName + "の世爻"
                + (fortune.Year.Any(m => m.YongLevelLabel != null) ? "・用神" : "")
                + "を基準に、年筮・月筮・日運を表示しています（本ソフト独自の指標）。";
        }
        catch (Exception ex)
        {
            ClearFortune("運勢を計算できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts a month or day row for display, adding the void marker to levels when the Kong
    /// flags are set. The final flag is true only for the row whose date equals the target day,
    /// with time of day ignored.
    /// </summary>
    private static FortuneDayItem ToDayItem(BramerelFortuneDayRow row, DateTime target)
    {
        return new FortuneDayItem(
            row.DateLabel,
            row.Pillar,
            row.ShiEffectLabel,
            row.ShiLevelLabel + (row.ShiKong ? "（旬空）" : ""),
            row.YongEffectLabel ?? "－",
            row.YongLevelLabel == null ? "－" : row.YongLevelLabel + (row.YongKong ? "（旬空）" : ""),
            row.ShiText + (string.IsNullOrWhiteSpace(row.YongText) ? "" : "\u3000" + row.YongText),
            row.Date.Date == target.Date);
    }

    private void RebuildRuleSetComparison()
    {
        RuleSetComparisonRows.Clear();
        // The rows are cleared before the trial and document checks, so both cases leave an empty
        // table instead of stale rows.
        if (IsTrial)
        {
            return;
        }

        var baseDoc = _lastDocument;
        if (baseDoc is null)
        {
            return;
        }

        var subject = baseDoc.Subject;
        var standard = RulesetProfilePresets.SeishuZosan;
        // The standard profile must stay first, because the first successfully composed row
        // becomes the baseline that every later row is compared against. Each variant changes one
        // setting from the standard. NoteWhenSame is the explanation shown when that change makes
        // no visible difference.
        var variants = new List<(string Name, RulesetProfile Profile, string NoteWhenSame)>
        {
            ("標準（日界23時・旺衰3段表示・本卦の宮・卦身なし・進退神8組）", standard, null),
            ("日界＝0時で切替",
                RulesetProfilePresets.UserDefined(DayBoundaryMode.Midnight, WangShuaiLevels.Three, ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight),
                "この立卦時刻では日界の差は出ません（23時台に立卦したときに日辰が変わります。下の例を参照）。"),
            ("旺衰の表示＝旺相休囚死の5段",
                RulesetProfilePresets.UserDefined(DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Five, ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight),
                "表示段階だけの違いで、計算結果は標準と同じです。"),
            ("進退神＝7組（戌丑組を除く）",
                RulesetProfilePresets.UserDefined(DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three, ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S2Seven),
                "この卦には戌丑組の進退神が無く、標準と同じ結果です。"),
            ("変爻の六親＝変卦の宮を基準にする",
                RulesetProfilePresets.UserDefined(DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three, ChangedLinePalace.Changed, KakushinMode.Off, JinshinPairs.S1Eight),
                "この卦では変爻の六親が標準と同じです。"),
            ("卦身＝参考表示する",
                RulesetProfilePresets.UserDefined(DayBoundaryMode.LateZiNextDay, WangShuaiLevels.Three, ChangedLinePalace.Primary, KakushinMode.Show, JinshinPairs.S1Eight),
                "卦身は参考表示のため、計算結果は標準と同じです。"),
        };

        var selected = CurrentSelectedProfile();
        // Only a user-defined selection gets its own row. Preset selections are already covered by
        // the fixed list.
        if (selected.Id == "USER_DEFINED")
        {
            variants.Add(("選択中の流派（" + selected.DisplayName + "）", selected, "標準と同一の結果"));
        }

        BramerelReadingDocument baseline = null;
        foreach (var (name, profile, noteWhenSame) in variants)
        {
            try
            {
                // When the existing reading was already made with the standard profile, it is
                // reused as the baseline instead of being recomposed.
                var doc = baseline is null && baseDoc.Subject.ProfileId == standard.Id
                    ? baseDoc
                    : ComposeForComparison(baseDoc, profile, null);
                var isBaseline = baseline is null;
                // If the standard row throws, baseline stays null and the next successful row
                // becomes the baseline, marked as such.
                baseline ??= doc;
                RuleSetComparisonRows.Add(ToCompareRow(name, doc, isBaseline ? null : baseline, noteWhenSame, isBaseline));
            }
            catch (Exception ex)
            {
                RuleSetComparisonRows.Add(new SchoolCompareRow(name, "－", "－", "－", "－", "－", "計算できません：" + ex.Message, false));
            }
        }

        try
        {
            // Builds the same calendar day at 23:30, the hour where a 23:00 day boundary and a
            // midnight boundary give different day pillars. The midnight row is then compared
            // against the 23:00 row, not the main baseline.
            var lateNight = subject.MomentJst.Date.AddHours(23).AddMinutes(30);
            var standardLate = ComposeForComparison(baseDoc, standard, lateNight);
            var midnightLate = ComposeForComparison(
                baseDoc,
                RulesetProfilePresets.UserDefined(DayBoundaryMode.Midnight, WangShuaiLevels.Three, ChangedLinePalace.Primary, KakushinMode.Off, JinshinPairs.S1Eight),
                lateNight);
            RuleSetComparisonRows.Add(ToCompareRow("［例］同日23時30分に立卦・日界23時", standardLate, null, null, true));
            RuleSetComparisonRows.Add(ToCompareRow("［例］同日23時30分に立卦・日界0時", midnightLate, standardLate, "同じ結果", false));
        }
        catch
        {
        }
    }

    /// <summary>同じ入力を、指定の流派と立卦時刻（null なら元の時刻）で組み直す。</summary>
    private BramerelReadingDocument ComposeForComparison(BramerelReadingDocument baseDoc, RulesetProfile profile, DateTime? at)
        => RenreTix.Application.Operations.BramerelRulesetComparisonBuilder.Compose(profile, at, _readingComposer, baseDoc, baseDoc.Subject);

    private static SchoolCompareRow ToCompareRow(string name, BramerelReadingDocument doc, BramerelReadingDocument baseline, string noteWhenSame, bool isBaseline)
    {
        var header = doc.Header;
        var pillarText = $"日柱 {header.DayPillar}（日辰{header.DayBranch}）\u3000月建{header.MonthBranch}\u3000旬空{header.XunKong}";
        var yongText = YongText(doc);
        var shiText = ShiText(doc);
        var movingText = MovingText(doc);
        var timingText = $"候補 日 {doc.Timing.Count(t => t.UnitLabel == "日")} 件・月 {doc.Timing.Count(t => t.UnitLabel == "月")} 件";
        // Only the first character of each changed line's Relative is kept, so the comparison
        // looks at those characters in order.
        var changedRelatives = string.Join("", doc.ChangedLines.Select(c => c.Relative[0]));

        string difference;
        // The baseline row explains its role instead of listing differences. Every other row lists
        // each header, strength, movement, changed-relative and timing-count mismatch, or its note
        // when nothing differs.
        if (isBaseline && baseline is null)
        {
            difference = "基準（この方式との差を、ほかの行の右の欄に示します）";
        }
        else
        {
            var differences = new List<string>();
            if (baseline is not null)
            {
                if (baseline.Header.DayPillar != header.DayPillar)
                {
                    differences.Add("日柱が" + header.DayPillar + "に変わる");
                }

                if (baseline.Header.MonthBranch != header.MonthBranch)
                {
                    differences.Add("月建が異なる");
                }

                if (baseline.Header.XunKong != header.XunKong)
                {
                    differences.Add("旬空が" + header.XunKong + "に変わる");
                }

                if (YongText(baseline) != yongText)
                {
                    differences.Add("用神の旺衰が異なる");
                }

                if (ShiText(baseline) != shiText)
                {
                    differences.Add("世爻の旺衰が異なる");
                }

                if (MovingText(baseline) != movingText)
                {
                    differences.Add("動変の読みが異なる");
                }

                if (string.Join("", baseline.ChangedLines.Select(c => c.Relative[0])) != changedRelatives)
                {
                    differences.Add("変爻の六親が異なる");
                }

                if (baseline.Timing.Count != doc.Timing.Count)
                {
                    differences.Add("応期の候補数が異なる");
                }
            }

            difference = differences.Count != 0
                ? string.Join("／", differences)
                : noteWhenSame ?? "標準と同一の結果";
        }

        return new SchoolCompareRow(name, pillarText, yongText, shiText, movingText, timingText, difference, isBaseline);
    }

    private static string YongText(BramerelReadingDocument doc)
    {
        // When no Yong line is present, only the expected relative is shown, with the not-present
        // marker.
        if (doc.YongShen.Yong.Count == 0)
        {
            return "用神 " + doc.YongShen.YongRelative + "（不現）";
        }

        var yong = doc.YongShen.Yong[0];
        return $"用神 {yong.Relative} {(yong.IsHidden ? yong.PosLabel + "の伏神" : yong.PosLabel)}\u3000{yong.Level3Label}（月令：{yong.Level5Label}）";
    }

    private static string ShiText(BramerelReadingDocument doc)
    {
        // ShiPos is 1-based while Strengths and Lines are 0-based. For example, ShiPos 3 reads
        // index 2 of both.
        var strength = doc.Chart.Strengths[doc.Hexagram.ShiPos - 1];
        var line = doc.Lines[doc.Hexagram.ShiPos - 1];
        return $"世爻 {line.Relative} {line.BranchElement}\u3000{BramerelGlyphs.Kanji(strength.Level3)}（月令：{BramerelGlyphs.Kanji(strength.Level5)}）";
    }

    private static string MovingText(BramerelReadingDocument doc)
    {
        if (doc.Movement.Count != 0)
        {
            // Each moving line shows its position and its relation labels joined by ・, and lines
            // are separated by ／.
            return string.Join("／", doc.Movement.Select(m => m.PosLabel + "：" + string.Join("・", m.RelationLabels)));
        }

        return "動爻なし";
    }

    public IReadOnlyList<ReportDesignThemeInfo> PdfDesignThemeOptions
    {
        get
        {
            // Non-premium editions get the base list unchanged. Premium gets that list with two
            // extra theme ids appended at the end.
            if (!AppEdition.IsPremium)
            {
                return DesignThemeOptions;
            }

            return
            [
                .. DesignThemeOptions,
                new ReportDesignThemeInfo("bramerel-doka-kin", "銅貨金（断易・プレミアム限定）"),
                new ReportDesignThemeInfo("bramerel-rokko-sumi", "六爻墨（断易・プレミアム限定）"),
            ];
        }
    }

    /// <summary>
    /// The note text is non-empty only in the premium edition, so non-premium editions show
    /// nothing.
    /// </summary>
    public string DesignThemeSessionNote =>
        AppEdition.IsPremium
            ? "※ プレミアム限定テーマの選択は、アプリを終了すると既定に戻ります（このセッションのみ有効）。"
            : "";

    [RelayCommand]
    private void ExitPresentationMode()
    {
        SelectedScreen = AppScreen.LiveCockpit;
    }

    [RelayCommand]
    private void OpenPresentationMode()
    {
        SelectedScreen = AppScreen.PresentationMode;
    }
}
