/*
 * The premium office exports run from the command line: rule-set comparison, family matrix, mail
 * reading draft, lecturer kit, follow-up center, prep sheet, SNS cards, monthly deep-dive, text or
 * RTF reading, appointments as iCalendar, and the batch. Each writes into the folder given after
 * its switch, parses its raw values as ProToolsCli does (missing takes the default, unusable is
 * refused with false) and composes readings through ProToolsCli.TryReading. The customer-based
 * exports read the SQLite customer and practice stores and the JSON reading-snapshot and
 * cockpit-note stores through the registered use cases and stores; a customer's last reading is
 * the newest snapshot, recomposed by ReadingSnapshotRestorer. DesignThemeId, set by App from
 * --design-theme before any of these runs, goes into every request that takes a theme. Until the
 * licence is activated, the PDFs carry the trial mark, and the text/RTF, iCalendar and SNS card
 * exports (which have no trial mark) are refused with their premium texts.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Operations;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Presentation.ViewModels;
using RenreTix.Rulesets;
using RenreTix.Text;
using Microsoft.Extensions.DependencyInjection;
using static RenreTix.Desktop.Cli.ProToolsCli;

namespace RenreTix.Desktop.Cli;

/// <summary>プロプレミアムの事務書き出し（コマンドライン）。</summary>
internal static class PremiumOfficeCli
{
    /// <summary>--design-theme の値（未指定なら null＝既定のテーマ）。</summary>
    public static string? DesignThemeId { get; set; }

    /// <summary>流派比較 PDF。</summary>
    public static bool ExportRuleset(IServiceProvider provider, string path, string? name, string? purpose, string? castAt, string? seed)
    {
        if (!TryReading(provider, name, purpose, castAt, seed, SampleMoment, out var doc)) return false;
        var content = BramerelRulesetComparisonBuilder.Build(doc, provider.GetRequiredService<BramerelReadingComposer>());
        var result = provider.GetRequiredService<IBramerelRulesetComparisonPdfExporter>().Export(
            new BramerelRulesetPdfRequest(content, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider), DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>家族相性マトリクス PDF。新しく登録した顧客から familyCount 人（2〜6、既定 6）。</summary>
    public static bool ExportFamily(IServiceProvider provider, string path, string? familyCount)
    {
        if (!TryInt(familyCount, BramerelFamilySelector.DefaultCount, "人数（--family-count）",
                BramerelFamilySelector.MinCount, BramerelFamilySelector.MaxCount, out var count)) return false;
        var members = BramerelFamilySelector.SelectRecent(
            Customers(provider).Select(c => (c.CustomerId, c.DisplayName, c.Gender, c.CreatedAt.ToOffset(JstOffset))), count);
        if (members.Count < BramerelFamilySelector.MinCount)
            return Fail($"家族相性マトリクスには顧客が{BramerelFamilySelector.MinCount}人以上必要です（いま {members.Count} 人）。");
        var content = BramerelFamilyMatrixBuilder.Build(members, NowJst, RulesetProfilePresets.SeishuZosan,
            provider.GetRequiredService<IBramerelCompatibilityComposer>());
        var result = provider.GetRequiredService<IBramerelFamilyMatrixPdfExporter>().Export(
            new BramerelFamilyPdfRequest(content, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider), DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>
    /// メール鑑定 PDF。theme はカテゴリ（id か自由な名前。読めなければ総合）、chars は目標字数（既定 1600）。
    /// 文面と定型文はメール鑑定パックの画面と同じ組み方をする。
    /// </summary>
    public static bool ExportMailDraft(IServiceProvider provider, string path, string? chars, string? theme,
        string? name, string? castAt, string? seed)
    {
        if (!TryInt(chars, 1600, "目標字数（--chars）", 1, int.MaxValue, out var target)) return false;
        if (!TryReading(provider, name, null, castAt, seed, SampleMoment, out var doc)) return false;
        var composer = provider.GetRequiredService<BramerelReadingComposer>();
        var category = MailDraftBuilder.ResolveCategoryFromLoose(theme);
        var draft = MailDraftBuilder.Build(
            ShellViewModel.BuildReadingNarrative(MailReadingPackViewModel.ResolveSource(doc, category, composer), includeDeepDive: true),
            category.Id, target);
        var customer = doc.Subject!.DisplayName;
        string Fill(string template) => (template ?? "").Replace("{customerName}", customer).Replace("{category}", category.Label);
        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        var result = provider.GetRequiredService<IMailReadingPdfExporter>().Export(new MailReadingPdfRequest(
            customer, category.Label, target, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer),
            Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider)));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>講師キット PDF。level は beginner／初級（既定）か intermediate／中級。</summary>
    public static bool ExportLecturerKit(IServiceProvider provider, string path, string? level, string? name,
        string? purpose, string? castAt, string? seed)
    {
        var kitLevel = LecturerKitLevel.Beginner;
        if (!string.IsNullOrWhiteSpace(level))
        {
            var text = level.Trim();
            if (text == "初級") kitLevel = LecturerKitLevel.Beginner;
            else if (text == "中級") kitLevel = LecturerKitLevel.Intermediate;
            else if (!Enum.TryParse(text, true, out kitLevel) || !Enum.IsDefined(kitLevel))
                return Fail("レベル（--level）は beginner（初級）か intermediate（中級）で指定してください: " + level);
        }
        if (!TryReading(provider, name, purpose, castAt, seed, SampleMoment, out var doc)) return false;
        var result = provider.GetRequiredService<ILecturerKitPdfExporter>().Export(new LecturerKitPdfRequest(
            BramerelLecturerKitContentBuilder.BuildSteps(doc, kitLevel),
            BramerelLecturerKitContentBuilder.BuildQuiz(doc, kitLevel),
            BramerelLecturerKitContentBuilder.BuildFaq(provider.GetRequiredService<BramerelTextRepository>()),
            kitLevel, doc.Subject!.DisplayName, doc.Header.MomentJst, Path.GetFullPath(path), Profile(provider),
            IsTrial: IsTrial(provider), DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>フォローセンター PDF。今日から months か月（1〜3、既定 3）に月建の切替わりか誕生日が来る顧客。</summary>
    public static bool ExportFollowUp(IServiceProvider provider, string path, string? months)
    {
        if (!TryInt(months, BramerelFollowUpDetector.MaxMonths, "月数（--months）",
                BramerelFollowUpDetector.MinMonths, BramerelFollowUpDetector.MaxMonths, out var m)) return false;
        var today = DateOnly.FromDateTime(NowJst);
        var engine = provider.GetRequiredService<IBramerelEngine>();
        var calendar = provider.GetRequiredService<IBramerelCalendar>();
        var events = Customers(provider).SelectMany(c => BramerelFollowUpDetector.Detect(engine, calendar,
            LastReading(provider, c), c.CustomerId, c.DisplayName, c.BirthDate, today, m)).ToList();
        var result = provider.GetRequiredService<IFollowUpCenterPdfExporter>().Export(
            new FollowUpCenterPdfRequest(events, today, m, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider), DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>
    /// 鑑定準備シート PDF。date（既定は今日）の予約ごとに 1 件。予約名と同じ氏名の顧客が 1 人なら前回の鑑定・履歴・
    /// ライブ鑑定メモを添え、複数なら同姓同名として突合を見送る。
    /// </summary>
    public static bool ExportPrepSheet(IServiceProvider provider, string path, string? date)
    {
        if (!TryDate(date, out var target, "日付（--date）")) return false;
        var day = target ?? DateOnly.FromDateTime(NowJst);
        var customers = Customers(provider);
        var sessions = provider.GetRequiredService<ListReadingSessionsUseCase>();
        var notes = provider.GetRequiredService<ICockpitNoteStore>();
        var engine = provider.GetRequiredService<IBramerelEngine>();
        var calendar = provider.GetRequiredService<IBramerelCalendar>();
        var masters = provider.GetRequiredService<BramerelMasters>();
        var inputs = new List<PrepSheetAppointmentInput>();
        foreach (var appointment in Appointments(provider)
                     .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == day).OrderBy(a => a.ScheduledAt))
        {
            var matches = customers.Where(c => c.DisplayName == appointment.CustomerName.Trim()).ToList();
            var customer = matches.Count == 1 ? matches[0] : null;
            inputs.Add(BramerelPrepSheetContentBuilder.Build(appointment,
                customer is null ? null : new BramerelPrepSheetContentBuilder.CustomerLookup(customer.CustomerId, customer.DisplayName, customer.BirthDate),
                customer is null ? null : LastReading(provider, customer), day,
                customer is null ? null : sessions.ExecuteAsync(customer.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault(),
                customer is null ? null : notes.Load(customer.CustomerId).OrderBy(n => n.SavedAt).LastOrDefault(),
                engine, calendar, masters, isAmbiguousMatch: matches.Count > 1));
        }
        var result = provider.GetRequiredService<IPrepSheetPdfExporter>().Export(
            new PrepSheetPdfRequest(inputs, day, Path.GetFullPath(path), Profile(provider), IsTrial: IsTrial(provider), DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>
    /// SNS カード画像。template は today-day（既定）／today-hexagram／today-yong、size は square（既定）／portrait、
    /// color は white（既定）／ink／kinari。weekly なら date（既定は今日）から 7 日分。
    /// </summary>
    public static bool ExportSns(IServiceProvider provider, string path, string? date, string? template, string? size,
        string? color, bool weekly)
    {
        if (IsTrial(provider)) return Fail(BramerelBusinessMessages.SnsRefused);
        if (!TryDate(date, out var day, "日付（--date）")) return false;
        if (!TryChoice(template, "テンプレート（--template）", out var kind,
                ("today-day", SnsCardTemplateKind.TodayDay), ("today-hexagram", SnsCardTemplateKind.TodayHexagram), ("today-yong", SnsCardTemplateKind.TodayYong))) return false;
        if (!TryChoice(size, "サイズ（--size）", out var cardSize, ("square", SnsCardSizeKind.Square), ("portrait", SnsCardSizeKind.Portrait))) return false;
        if (!TryChoice(color, "色（--color）", out var theme,
                ("white", SnsCardColorThemeKind.White), ("ink", SnsCardColorThemeKind.Ink), ("kinari", SnsCardColorThemeKind.Kinari))) return false;
        var exporter = provider.GetRequiredService<ISnsCardImageExporter>();
        var request = new SnsCardExportRequest(day ?? DateOnly.FromDateTime(NowJst), kind, cardSize, theme, Path.GetFullPath(path), Profile(provider));
        IReadOnlyList<SnsCardExportResult> results = weekly ? exporter.ExportWeek(request) : [exporter.Export(request)];
        return results.Aggregate(true, (ok, r) => Written(r.OutputPath, r.Message) && ok);
    }

    /// <summary>月運深掘り PDF。year（既定は今年）の 1 月 1 日 0 時に立てた卦から、その日を含む節月より 12 か月。</summary>
    public static bool ExportMonthly(IServiceProvider provider, string path, string? year, string? name, string? purpose, string? seed)
    {
        if (!TryYear(year, NowJst.Year, out var y)) return false;
        if (!TryReading(provider, name, purpose, null, seed, new DateTime(y, 1, 1), out var doc)) return false;
        return WriteMonthly(provider, Path.GetFullPath(path), y, doc,
            $"{y}年1月1日 0時00分・コイン法（種 {(string.IsNullOrWhiteSpace(seed) ? SampleSeed.ToString() : seed.Trim())}）", IsTrial(provider));
    }

    /// <summary>鑑定文のテキスト（txt、既定・BOM 付き UTF-8）か RTF（rtf）。本文は画面の鑑定文と同じ組み方。</summary>
    public static bool ExportText(IServiceProvider provider, string path, string? format, string? name, string? purpose,
        string? castAt, string? seed)
    {
        if (IsTrial(provider)) return Fail(BramerelBusinessMessages.TextRefused);
        if (!TryChoice(format, "形式（--format）", out var textFormat,
                ("txt", TextReportFormat.Txt), ("text", TextReportFormat.Txt), ("rtf", TextReportFormat.Rtf))) return false;
        if (!TryReading(provider, name, purpose, castAt, seed, SampleMoment, out var doc)) return false;
        var result = provider.GetRequiredService<ITextReportExporter>().Export(new TextReportExportRequest(
            doc.Subject!.DisplayName, doc.YongShen.PurposeLabel, doc.Header.ProfileDisplayName,
            ShellViewModel.BuildReadingNarrative(doc, includeDeepDive: true), BramerelTextReportSummary.Build(doc),
            Path.GetFullPath(path), textFormat, Profile(provider)));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>予約を iCalendar（.ics）へ。from（既定は今日）から days 日（既定 30）。</summary>
    public static bool ExportIcs(IServiceProvider provider, string path, string? from, string? days)
    {
        if (IsTrial(provider)) return Fail(BramerelBusinessMessages.IcsRefused);
        if (!TryDate(from, out var start, "開始日（--from）")) return false;
        if (!TryInt(days, 30, "日数（--days）", 1, int.MaxValue, out var d)) return false;
        var result = provider.GetRequiredService<IIcsExporter>().Export(new IcsExportRequest(
            Appointments(provider), start ?? DateOnly.FromDateTime(NowJst), d, Path.GetFullPath(path)));
        return Written(result.OutputPath, result.Message);
    }

    /// <summary>
    /// 一括量産。kinds（techo・diff・monthly をカンマ区切り、既定は 3 種とも）を、ids（顧客 ID をカンマ区切り、既定は全員）の
    /// 顧客ごとに year（既定は今年）で書き出す。差分は最新と 1 つ前の鑑定記録（1 件なら初回のまとめ）、月運は最新の卦を
    /// その年の 1 月 1 日に置いて読む。鑑定記録のない顧客の差分・月運は書けずに知らせ、結果は false になる。
    /// </summary>
    public static bool ExportBatch(IServiceProvider provider, string path, string? kinds, string? year, string? ids)
    {
        var kindList = new List<PremiumBatchKind>();
        foreach (var text in Split(kinds))
        {
            if (!Enum.TryParse<PremiumBatchKind>(text, true, out var k) || !Enum.IsDefined(k))
                return Fail("種別（--kinds）は techo・diff・monthly をカンマ区切りで指定してください: " + text);
            if (!kindList.Contains(k)) kindList.Add(k);
        }
        if (kindList.Count == 0) kindList.AddRange(Enum.GetValues<PremiumBatchKind>());
        if (!TryYear(year, NowJst.Year, out var y)) return false;

        var all = Customers(provider);
        var idList = Split(ids).Distinct().ToList();
        var unknown = idList.Where(id => all.All(c => c.CustomerId != id)).ToList();
        if (unknown.Count > 0) return Fail("顧客（--ids）が見つかりません: " + string.Join(", ", unknown));
        var customers = idList.Count == 0 ? all : idList.Select(id => all.First(c => c.CustomerId == id)).ToList();

        var directory = Path.GetFullPath(path);
        var snapshots = provider.GetRequiredService<IReadingSnapshotStore>();
        var composer = provider.GetRequiredService<BramerelReadingComposer>();
        var trial = IsTrial(provider);
        var ok = true;
        foreach (var customer in customers)
        {
            var history = snapshots.Load(customer.CustomerId).OrderBy(s => s.SavedAt)
                .Select(s => ReadingSnapshotRestorer.ToDocument(s, composer, customer.DisplayName, customer.CustomerId, FallbackProfile(provider)))
                .ToList();
            foreach (var kind in kindList)
            {
                if (kind != PremiumBatchKind.Techo && history.Count == 0)
                {
                    ok = Fail($"{customer.DisplayName}（{customer.CustomerId}）には鑑定記録がないため、{kind} を書き出せません。");
                    continue;
                }
                var last = history.LastOrDefault()!;
                ok &= kind switch
                {
                    PremiumBatchKind.Techo => WriteTecho(provider, directory, y, customer.DisplayName, DesignThemeId, trial),
                    PremiumBatchKind.Diff => WriteDiff(provider, directory, customer.DisplayName,
                        history.Count > 1 ? history[^2] : null, last, DesignThemeId, trial),
                    _ => WriteMonthly(provider, directory, y,
                        BramerelRulesetComparisonBuilder.Compose(last.Chart.Profile, new DateTime(y, 1, 1), composer, last, last.Subject!),
                        $"前回の立卦（{last.Header.MomentJst:yyyy/MM/dd HH:mm}）の卦を{y}年1月1日 0時00分に置いたもの", trial),
                };
            }
        }
        return ok;
    }

    private static bool WriteMonthly(IServiceProvider provider, string directory, int year, BramerelReadingDocument doc, string basisNote, bool isTrial)
    {
        var content = BramerelMonthlyDeepBuilder.Build(year, doc.Subject!.DisplayName, doc,
            provider.GetRequiredService<BramerelReadingComposer>(), provider.GetRequiredService<IBramerelCalendar>(), basisNote);
        var result = provider.GetRequiredService<IBramerelMonthlyDeepPdfExporter>().Export(
            new BramerelMonthlyDeepPdfRequest(content, directory, Profile(provider), IsTrial: isTrial, DesignThemeId: DesignThemeId));
        return Written(result.OutputPath, result.Message);
    }

    // ---- 顧客・予約・鑑定記録 --------------------------------------------------------------

    /// <summary>全顧客（新しく登録した順）。顧客の保存先は先に用意する。</summary>
    private static IReadOnlyList<CustomerSummaryDto> Customers(IServiceProvider provider)
    {
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        return provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", int.MaxValue, 0)).GetAwaiter().GetResult();
    }

    /// <summary>全予約。予約の保存先は先に用意する。</summary>
    private static IReadOnlyList<AppointmentDto> Appointments(IServiceProvider provider)
    {
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        return provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(int.MaxValue).GetAwaiter().GetResult();
    }

    /// <summary>顧客の最新の鑑定記録を組み直した文書（記録がなければ null）。</summary>
    private static BramerelReadingDocument? LastReading(IServiceProvider provider, CustomerSummaryDto customer)
        => provider.GetRequiredService<IReadingSnapshotStore>().Load(customer.CustomerId).OrderBy(s => s.SavedAt).LastOrDefault() is { } last
            ? ReadingSnapshotRestorer.ToDocument(last, provider.GetRequiredService<BramerelReadingComposer>(),
                customer.DisplayName, customer.CustomerId, FallbackProfile(provider))
            : null;

    /// <summary>ユーザー定義流派で記録した鑑定は、保存済みのユーザー定義流派で組み直す（なければ標準）。</summary>
    private static RulesetProfile FallbackProfile(IServiceProvider provider)
        => provider.GetRequiredService<RulesetProfileStore>().Load() ?? RulesetProfilePresets.SeishuZosan;

    private static IEnumerable<string> Split(string? list)
        => (list ?? "").Split([',', ';', ' ', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Missing text gives the first choice; text matching none (ignoring case) is refused.</summary>
    private static bool TryChoice<T>(string? text, string label, out T value, params (string Key, T Value)[] choices)
    {
        value = choices[0].Value;
        if (string.IsNullOrWhiteSpace(text)) return true;
        foreach (var (key, v) in choices)
        {
            if (!key.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            value = v;
            return true;
        }
        return Fail($"{label}は {string.Join("／", choices.Select(c => c.Key))} のいずれかで指定してください: {text}");
    }
}
