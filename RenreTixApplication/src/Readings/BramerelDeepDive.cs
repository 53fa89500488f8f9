/*
 * Turns a computed divination chart into in-depth reading items by mapping its enum values to text
 * keys, looking those keys up in the prepared reading libraries, and wrapping each hit as a
 * BramerelDeepDiveItem tagged with a section heading. Each public Build method returns an empty list
 * when PremiumReadingLibrary.Enabled is false. When the same library entry is reached from several
 * lines or roles, it becomes one item whose title lists every label. RelatedEntries walks the same
 * key paths without grouping to collect every distinct entry. ToReadingBlocks then joins the items
 * into one text block per heading, in a caller-given order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreTix.Core.Domain;
using RenreTix.Text.Library;

namespace RenreTix.Application.Readings;

public static class BramerelDeepDive
{
    public const string SectionHexagram = "本卦の深読み";
    public const string SectionYong = "用神と世爻の深読み";
    public const string SectionBeast = "六獣の深読み";
    public const string SectionMovement = "動変の深読み";
    public const string SectionShape = "卦の形の深読み";
    public const string SectionLines = "六爻の深読み";
    public const string SectionCompat = "相性の卦の深読み";
    public const string SectionYongSystem = "用神体系の深読み";
    public const string SectionShiYing = "世応関係の深読み";
    public const string SectionTiming = "応期の深読み";
    public const string SectionLinePos = "六爻位の深読み";
    public const string SectionSchool = "流派解説の深読み";
    public const string SectionBranch = "十二支の深読み";
    public const string SectionCompatShiYing = "相性の世応の深読み";
    /// <summary>
    /// Prefixed to each item title when ToReadingBlocks renders it, so every item starts a line as
    /// "◆Title" followed by its body.
    /// </summary>
    public const string SubtitleMark = "◆";

    /// <summary>
    /// Holds the sections BuildReading can emit, but in display order, with YongSystem placed right
    /// after Yong. When passed to ToReadingBlocks, this order decides block order, not the order in
    /// which BuildReading appended the items.
    /// </summary>
    public static readonly IReadOnlyList<string> ReadingSections =
    [
        SectionHexagram, SectionYong, SectionYongSystem, SectionBeast, SectionMovement, SectionShape,
        SectionShiYing, SectionTiming
    ];

    /// <summary>
    /// Lists every section heading this class defines. As an order for ToReadingBlocks, it keeps
    /// items from every Build method instead of dropping unlisted sections.
    /// </summary>
    public static readonly IReadOnlyList<string> AllSections =
    [
        SectionHexagram, SectionYong, SectionBeast, SectionMovement, SectionShape, SectionLines,
        SectionCompat, SectionYongSystem, SectionShiYing, SectionTiming, SectionLinePos, SectionSchool,
        SectionBranch, SectionCompatShiYing
    ];

    /// <summary>
    /// Every Section constant ends with the checked suffix, so all of them pass. Null, empty or
    /// blank headings return false before Trim runs, and the suffix match is ordinal.
    /// </summary>
    public static bool IsDeepDiveHeading(string heading) =>
        !string.IsNullOrWhiteSpace(heading) && heading.Trim().EndsWith("の深読み", StringComparison.Ordinal);

    /// <summary>
    /// Produces the kanji relative name used as a lookup key by several libraries. An enum value
    /// outside the five cases throws instead of producing an empty key.
    /// </summary>
    public static string RelativeKey(Relative relative) => relative switch
    {
        Relative.Fumu => "父母",
        Relative.Xiongdi => "兄弟",
        Relative.Zisun => "子孫",
        Relative.Qicai => "妻財",
        Relative.Guangui => "官鬼",
        _ => throw new ArgumentOutOfRangeException(nameof(relative))
    };

    public static string BeastKey(Beast beast) => beast switch
    {
        Beast.Qinglong => "青龍",
        Beast.Zhuque => "朱雀",
        Beast.Gouchen => "勾陳",
        Beast.Tengshe => "螣蛇",
        Beast.Baihu => "白虎",
        Beast.Xuanwu => "玄武",
        _ => throw new ArgumentOutOfRangeException(nameof(beast))
    };

    public static string LevelKey(WangShuai3 level) => level switch
    {
        WangShuai3.Wang => "旺",
        WangShuai3.Ping => "平",
        WangShuai3.Ruo => "弱",
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    /// <summary>
    /// Only the first nine relations have a text key. The last five return null, and every caller
    /// skips a null key, so those relations never produce a movement entry.
    /// </summary>
    public static string ChangeKey(ChangeRelation relation) => relation switch
    {
        ChangeRelation.HuiTouSheng => "回頭生",
        ChangeRelation.HuiTouKe => "回頭剋",
        ChangeRelation.JinShen => "進神",
        ChangeRelation.TuiShen => "退神",
        ChangeRelation.HuaMu => "化墓",
        ChangeRelation.HuaJue => "化絶",
        ChangeRelation.HuaKong => "化空",
        ChangeRelation.HuaPo => "化破",
        ChangeRelation.BiHe => "比和",
        ChangeRelation.HuaHe => null,
        ChangeRelation.HuaChong => null,
        ChangeRelation.DongSheng => null,
        ChangeRelation.DongKe => null,
        ChangeRelation.FuYin => null,
        _ => throw new ArgumentOutOfRangeException(nameof(relation))
    };

    // 相性の世応の深読みで引くテーマの列。
    public static readonly IReadOnlyList<string> CompatThemeKeys = ["総合", "恋愛", "仕事", "友情", "家族"];

    /// <summary>
    /// Collects every shape flag that holds, in a fixed order, so one chart can give several keys
    /// or none. The two Generation checks test the same field, so at most one of 遊魂卦 and 帰魂卦 is
    /// added.
    /// </summary>
    public static IReadOnlyList<string> ShapeKeys(Hexagram hexagram, GuaShape shape)
    {
        var keys = new List<string>();
        if (hexagram.IsLiuHe) keys.Add("六合卦");
        if (hexagram.IsLiuChong) keys.Add("六冲卦");
        if (hexagram.Generation == Generation.YouHun) keys.Add("遊魂卦");
        if (hexagram.Generation == Generation.GuiHun) keys.Add("帰魂卦");
        if (shape.FanYinGua) keys.Add("卦反吟");
        if (shape.FuYinGua) keys.Add("卦伏吟");
        if (shape.DuFa) keys.Add("独発");
        if (shape.DuJing) keys.Add("独静");
        return keys;
    }

    // 鑑定の主題を占いで使う5つのテーマに対応づける（総合・人間関係・失せ物は総合へ）。
    public static string ThemeKey5(Purpose purpose) => ThemeKey5(RationaleLabels.ThemeKey(purpose));

    /// <summary>
    /// Any theme key not matched, including null, falls to 総合. For example, "exam" merges with
    /// "work" into 仕事・学業, and "relation" and "lost" merge into 総合.
    /// </summary>
    public static string ThemeKey5(string themeKey) => themeKey switch
    {
        "general" or "relation" or "lost" => "総合",
        "love" => "恋愛・結婚",
        "work" or "exam" => "仕事・学業",
        "money" => "金運・商売",
        "health" => "健康",
        _ => "総合"
    };

    /// <summary>
    /// Appends sections in a fixed order: hexagram, yong and shi strengths, beasts, movement, and
    /// shape, then the entry-list sections. The "" prefix leaves hexagram and shape titles
    /// unprefixed here.
    /// </summary>
    public static IReadOnlyList<BramerelDeepDiveItem> BuildReading(BramerelChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return Array.Empty<BramerelDeepDiveItem>();
        }
        var items = new List<BramerelDeepDiveItem>();
        AddHexagram(items, chart, SectionHexagram, "");
        AddYong(items, chart);
        AddBeast(items, chart);
        AddMovement(items, chart);
        AddShape(items, chart, SectionShape, "");
        AddEntries(items, SectionYongSystem, YongSystemEntries(chart));
        AddEntries(items, SectionShiYing, ShiYingEntries(chart));
        AddEntries(items, SectionTiming, TimingEntries(chart));
        return items;
    }

    /// <summary>
    /// Puts the hexagram and shape texts under the one SectionCompat heading and tells them apart
    /// only by their title prefixes. The shi-ying texts go under their own heading.
    /// </summary>
    public static IReadOnlyList<BramerelDeepDiveItem> BuildCompatibility(BramerelChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return Array.Empty<BramerelDeepDiveItem>();
        }
        var items = new List<BramerelDeepDiveItem>();
        AddHexagram(items, chart, SectionCompat, "相性の卦：");
        AddShape(items, chart, SectionCompat, "相性の見立て：");
        AddEntries(items, SectionCompatShiYing, CompatShiYingEntries(chart));
        return items;
    }

    public static IReadOnlyList<BramerelDeepDiveItem> BuildLineReadings(BramerelChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return Array.Empty<BramerelDeepDiveItem>();
        }
        // Uses a list of tuples rather than a dictionary so groups keep first-seen order. The
        // Labels list is a reference, so adding to a found group's list updates the stored tuple.
        var result = new List<(PremiumReadingEntry Entry, List<string> Labels)>();
        // Walks from the top line down, so labels and groups appear in descending position order.
        foreach (var line in chart.Primary.OrderByDescending(l => l.Pos))
        {
            // Pos is 1-based, so Pos − 1 indexes the per-line strengths.
            var level = chart.Strengths[line.Pos - 1].Level3;
            var entry = RelativeStrengthLibrary.Find(RelativeKey(line.Relative), LevelKey(level));
            if (entry is null)
            {
                continue;
            }
            var posLabel = RationaleLabels.PosLabel(line.Pos);
            var group = result.FirstOrDefault(g => g.Entry.Key == entry.Key);
            if (group.Labels is null)
            {
                result.Add((entry, [posLabel]));
            }
            else
            {
                group.Labels.Add(posLabel);
            }
        }
        return result.Select(g => new BramerelDeepDiveItem(
                SectionLines,
                string.Join("・", g.Labels) + "：" + g.Entry.Title,
                g.Entry.Body))
            .ToList();
    }

    // 仕上げ深読み（六爻位・流派解説・十二支）。
    public static IReadOnlyList<BramerelDeepDiveItem> BuildCompleteExtras(BramerelChart chart)
    {
        if (!PremiumReadingLibrary.Enabled)
        {
            return Array.Empty<BramerelDeepDiveItem>();
        }
        // Adds three sections that BuildReading does not produce. Each is built from an entry list
        // by AddEntries.
        var items = new List<BramerelDeepDiveItem>();
        AddEntries(items, SectionLinePos, LinePositionEntries(chart));
        AddEntries(items, SectionSchool, SchoolEntries(chart));
        AddEntries(items, SectionBranch, BranchEntries(chart));
        return items;
    }

    // 六爻位の深読みで使う場面キー（鑑定の主題を占いの場面に対応づける）。
    public static string DomainKey(Purpose purpose) => RationaleLabels.ThemeKey(purpose) switch
    {
        "love" => "恋愛",
        "work" or "exam" => "仕事",
        "money" => "金運",
        "health" => "健康",
        "relation" => "対人",
        _ => "総合"
    };

    // 世応関係の深読みで使う主題（題名と同じ言葉）。
    public static string ShiYingThemeKey(Purpose purpose) => RationaleLabels.ThemeLabel(RationaleLabels.ThemeKey(purpose));

    public static string ShiYingKey(ShiYingRelation relation) => relation switch
    {
        ShiYingRelation.YingGeneratesShi => "応が世を生ずる",
        ShiYingRelation.ShiGeneratesYing => "世が応を生ずる",
        ShiYingRelation.ShiOvercomesYing => "世が応を剋す",
        ShiYingRelation.YingOvercomesShi => "応が世を剋す",
        ShiYingRelation.BiHe => "世応比和",
        _ => throw new ArgumentOutOfRangeException(nameof(relation))
    };

    public static string FlyKey(FlyRelation relation) => relation switch
    {
        FlyRelation.FlyGeneratesHidden => "飛来生伏",
        FlyRelation.HiddenGeneratesFly => "伏去生飛",
        FlyRelation.FlyOvercomesHidden => "飛来克伏",
        FlyRelation.HiddenOvercomesFly => "伏克飛",
        FlyRelation.BiHe => "比和",
        _ => throw new ArgumentOutOfRangeException(nameof(relation))
    };

    /// <summary>
    /// WangShuai5.Si maps to "第五段" rather than a single character. SchoolEntries uses that key
    /// verbatim after "旺衰|".
    /// </summary>
    public static string Level5Key(WangShuai5 level) => level switch
    {
        WangShuai5.Wang => "旺",
        WangShuai5.Xiang => "相",
        WangShuai5.Xiu => "休",
        WangShuai5.Qiu => "囚",
        WangShuai5.Si => "第五段",
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    // 十二支の深読みで引く地支キー（漢字）。
    public static string BranchKey(Branch branch) => BramerelGlyphs.Kanji(branch);

    // 用神体系の深読み：用神の格（多者／伏神／多者状態／飛伏）を1格ずつ。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> YongSystemEntries(BramerelChart chart)
    {
        var result = new List<(PremiumReadingEntry Entry, string Subtitle)>();
        void Add(PremiumReadingEntry? entry, string label)
        {
            if (entry is null || result.Any(r => r.Entry.Key == entry.Key && r.Entry.Category == entry.Category))
            {
                return;
            }
            result.Add((entry, label));
        }

        var visibles = chart.YongShen.Yong.Where(y => !y.IsHidden).ToList();
        // The "multiple yong" texts apply only when two or more non-hidden yong lines exist. Each
        // condition then adds its own state entry, so up to five entries can come from this block.
        if (visibles.Count >= 2)
        {
            Add(YongMultiHiddenLibrary.FindMulti(RelativeKey(chart.YongShen.YongRelative)), "");
            Add(YongMultiHiddenLibrary.FindMultiState(visibles.Any(y => y.IsMoving) ? "動爻を含む" : "すべて静"), "");
            if (visibles.Any(y => y.Strength.Kong.IsXunKong))
            {
                Add(YongMultiHiddenLibrary.FindMultiState("旬空を含む"), "");
            }
            if (visibles.Any(y => y.Strength.IsYueBreak))
            {
                Add(YongMultiHiddenLibrary.FindMultiState("月破を含む"), "");
            }
            if (visibles.Any(y => y.Pos == chart.Shi.Pos))
            {
                Add(YongMultiHiddenLibrary.FindMultiState("世爻と重なる"), "");
            }
        }

        var primary = chart.YongShen.Primary;
        // The property pattern also rejects null, so a chart without a primary yong skips this
        // block.
        if (primary is { IsHidden: true })
        {
            Add(YongMultiHiddenLibrary.FindHiddenYong(RelativeKey(primary.Relative)), RationaleLabels.PosLabel(primary.Pos) + "の下");
        }
        // Each line carrying a hidden spirit adds the flying-hidden relation text, lowest position
        // first. Two lines with the same relation resolve to one entry, and only the first
        // position's subtitle is kept.
        foreach (var line in chart.Primary.Where(l => l.Hidden is not null).OrderBy(l => l.Pos))
        {
            Add(YongMultiHiddenLibrary.FindFly(FlyKey(line.Hidden!.FlyRelation)), RationaleLabels.PosLabel(line.Pos) + "の伏神");
        }
        return result;
    }

    // 世応関係の深読み：世応の関係 ×（鑑定の主題）。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> ShiYingEntries(BramerelChart chart)
    {
        // Derives the shi-ying relation from the two elements, then asks for the text matching the
        // chart's theme label. The result is at most one entry, with no subtitle.
        var entry = ShiYingThemeLibrary.Find(ShiYingKey(BramerelTextKeys.ShiYingOf(chart.Shi.Element, chart.Ying.Element)), ShiYingThemeKey(chart.Purpose));
        return entry is null ? [] : [(entry, "")];
    }

    // 相性の世応の深読み：世応の関係 ×（テーマ一式）。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> CompatShiYingEntries(BramerelChart chart)
    {
        var key = ShiYingKey(BramerelTextKeys.ShiYingOf(chart.Shi.Element, chart.Ying.Element));
        var result = new List<(PremiumReadingEntry, string)>();
        // Looks up the single shi-ying relation key under each of the five compatibility themes in
        // CompatThemeKeys order. Missing themes are skipped rather than leaving gaps.
        foreach (var theme in CompatThemeKeys)
        {
            var entry = CompatibilityShiYingLibrary.Find(key, theme);
            if (entry is not null)
            {
                result.Add((entry, ""));
            }
        }
        return result;
    }

    // 応期の深読み：鑑定に出た応期ルールごとに1つ。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> TimingEntries(BramerelChart chart)
    {
        var result = new List<(PremiumReadingEntry, string)>();
        // Several timing candidates can share a rule, so rule ids are de-duplicated ordinally in
        // first-seen order. Each rule yields at most one entry.
        foreach (var ruleId in chart.TimingCandidates.Select(c => c.RuleId).Distinct(StringComparer.Ordinal))
        {
            var entry = YingqiRuleLibrary.FindByRule(ruleId);
            if (entry is not null)
            {
                result.Add((entry, ""));
            }
        }
        return result;
    }

    // 六爻位の深読み：爻位 ×（鑑定の主題の場面）。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> LinePositionEntries(BramerelChart chart)
    {
        // Every line is looked up under the same domain from the chart's purpose. Only the
        // position label varies, top line first.
        var domain = DomainKey(chart.Purpose);
        var result = new List<(PremiumReadingEntry, string)>();
        foreach (var line in chart.Primary.OrderByDescending(l => l.Pos))
        {
            var entry = LinePositionDomainLibrary.Find(RationaleLabels.PosLabel(line.Pos), domain);
            if (entry is not null)
            {
                result.Add((entry, ""));
            }
        }
        return result;
    }

    // 流派解説の深読み：鑑定の形に出た流派の区分。複数あれば並べる。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> SchoolEntries(BramerelChart chart)
    {
        var result = new List<(PremiumReadingEntry Entry, string Subtitle)>();
        // Only dedupes by Key. Unlike the YongSystem closure, Category is not compared.
        void Add(string key)
        {
            var entry = SchoolNoteLibrary.Find(key);
            if (entry is not null && result.All(r => r.Entry.Key != entry.Key))
            {
                result.Add((entry, ""));
            }
        }

        // Exactly one of the two day-boundary keys is always tried, depending on the profile's
        // mode.
        Add(chart.Profile.DayBoundary == DayBoundaryMode.Midnight ? "日界|0時切替" : "日界|子初換日");
        // Adds a separate note when the cast moment falls in the 23 o'clock hour.
        if (chart.Header.Moment.Hour == 23)
        {
            Add("日界|23時台の起卦");
        }
        // Uses the primary yong's strength when there is one. Otherwise it falls back to the shi
        // line's strength from the per-line table, so this lookup always has a level.
        var level = chart.YongShen.Primary?.Strength ?? chart.Strengths[chart.Shi.Pos - 1];
        Add("旺衰|" + Level5Key(level.Level5));
        Add("旺衰|3段表示");
        if (chart.Changed is not null)
        {
            Add("流派|変爻の六親");
            // Gathers the change relations of every moving line. The pair note is added if any of
            // them is an advancing or retreating spirit.
            if (chart.Primary.Where(l => l.IsMoving).SelectMany(l => chart.Changed.Lines[l.Pos - 1].Relations)
                .ToList().Any(r => r is ChangeRelation.JinShen or ChangeRelation.TuiShen))
            {
                Add("流派|進退神の組");
            }
        }
        if (chart.Primary.Any(l => l.IsYueBreak || l.IsKong))
        {
            Add("流派|月破と旬空");
        }
        return result;
    }

    // 十二支の深読み：用神・原神・忌神（伏も含む）と日辰・月建の地支 × その場での働き。
    private static IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> BranchEntries(BramerelChart chart)
    {
        // Labels a role by its line position and adds "の伏神" when the reference is hidden, so
        // visible and hidden lines at one position stay distinct.
        string Pos(YongRef r) => RationaleLabels.PosLabel(r.Pos) + (r.IsHidden ? "の伏神" : "");
        var groups = new List<(PremiumReadingEntry Entry, List<string> Context)>();
        void Lookup(Branch branch, string context, string label)
        {
            var entry = BranchContextLibrary.Find(BranchKey(branch), context);
            if (entry is null)
            {
                return;
            }
            // Groups by entry key only. If a branch under two roles resolves to one entry, the
            // item keeps one copy and lists both labels. The Contains check stops a label from
            // repeating when the same position comes up twice.
            var group = groups.FirstOrDefault(g => g.Entry.Key == entry.Key);
            if (group.Context is null)
            {
                groups.Add((entry, [label]));
            }
            else if (!group.Context.Contains(label))
            {
                group.Context.Add(label);
            }
        }

        foreach (var y in chart.YongShen.Yong)
        {
            Lookup(y.Branch, "用神", Pos(y));
        }
        foreach (var y in chart.YongShen.Yuan)
        {
            Lookup(y.Branch, "原神", Pos(y));
        }
        foreach (var y in chart.YongShen.Ji)
        {
            Lookup(y.Branch, "忌神", Pos(y));
        }
        // The day and month branches get fixed labels instead of line positions, and they are
        // looked up after all the yong, yuan and ji lines.
        Lookup(chart.Header.DayBranch, "日辰", "日辰");
        Lookup(chart.Header.MonthBranch, "月建", "月建");
        // Flattens each group into the shared (entry, subtitle) shape that AddEntries expects,
        // joining context labels with "・".
        return groups.Select(g => (g.Entry, string.Join("・", g.Context))).ToList();
    }

    /// <summary>
    /// Builds each title as the entry title alone when the subtitle is empty, and as
    /// "subtitle：title" otherwise. The body is always the entry body unchanged.
    /// </summary>
    private static void AddEntries(List<BramerelDeepDiveItem> items, string section, IReadOnlyList<(PremiumReadingEntry Entry, string Subtitle)> entries)
    {
        foreach (var (entry, subtitle) in entries)
        {
            items.Add(new BramerelDeepDiveItem(section,
                subtitle.Length == 0 ? entry.Title : subtitle + "：" + entry.Title, entry.Body));
        }
    }

    // この占いに関わる深読みの項目を、出た順の重複なしで返す。
    public static IReadOnlyList<PremiumReadingEntry> RelatedEntries(BramerelChart chart)
    {
        // A list is used instead of a set so that callers get entries in the order they were first
        // reached. Contains relies on PremiumReadingEntry's equality.
        var set = new List<PremiumReadingEntry>();
        void Add(PremiumReadingEntry? entry)
        {
            if (entry is not null && !set.Contains(entry))
            {
                set.Add(entry);
            }
        }

        var hexagram = chart.PrimaryHexagram;
        Add(HexagramPalaceLibrary.Find(hexagram.No));
        // Adds the chart's own hexagram first, then every entry for its palace. The Contains check
        // skips the hexagram's entry if the palace listing repeats it.
        foreach (var entry in HexagramPalaceLibrary.FindByPalace(BramerelGlyphs.Kanji(hexagram.Palace)))
        {
            Add(entry);
        }
        var relatives = new List<Relative>();
        if (chart.YongShen.Primary is not null)
        {
            relatives.Add(chart.YongShen.Primary.Relative);
        }
        relatives.Add(chart.Shi.Relative);
        // Unlike AddYong, this adds the entry for every strength level, not just the chart's
        // current one. Distinct stops a second pass when the yong and shi lines share a relative.
        foreach (var relative in relatives.Distinct())
        {
            foreach (WangShuai3 level in Enum.GetValues<WangShuai3>())
            {
                Add(RelativeStrengthLibrary.Find(RelativeKey(relative), LevelKey(level)));
            }
        }
        if (chart.YongShen.Primary is not null)
        {
            var beastLine = chart.Primary[chart.YongShen.Primary.Pos - 1];
            if (beastLine is not null)
            {
                Add(BeastRelativeLibrary.Find(BeastKey(beastLine.Beast), RelativeKey(chart.YongShen.Primary.Relative)));
            }
        }
        var shiLine = chart.Shi;
        Add(BeastRelativeLibrary.Find(BeastKey(shiLine.Beast), RelativeKey(shiLine.Relative)));
        if (chart.Changed is not null)
        {
            foreach (var movingLine in chart.Primary.Where(l => l.IsMoving))
            {
                foreach (var relation in chart.Changed.Lines[movingLine.Pos - 1].Relations)
                {
                    var key = ChangeKey(relation);
                    if (key is not null)
                    {
                        Add(ChangeRelativeLibrary.Find(key, RelativeKey(movingLine.Relative)));
                    }
                }
            }
        }
        var theme = ThemeKey5(chart.Purpose);
        foreach (var shapeKey in ShapeKeys(hexagram, chart.Shape))
        {
            Add(ShapeThemeLibrary.Find(shapeKey, theme));
        }
        // Reuses the same entry builders that feed the later reading sections, so anything those
        // sections can show is also listed here. Subtitles and grouping are dropped, and only the
        // entries are kept.
        foreach (var extra in YongSystemEntries(chart).Concat(ShiYingEntries(chart)).Concat(TimingEntries(chart))
                     .Concat(LinePositionEntries(chart)).Concat(SchoolEntries(chart)).Concat(BranchEntries(chart)))
        {
            Add(extra.Entry);
        }
        return set;
    }

    // 深読みを見出しごとの1つのテキスト（タブの読み本文と同じ組み立て）。
    public static IReadOnlyList<(string Heading, string Text)> ToReadingBlocks(
        IReadOnlyList<BramerelDeepDiveItem> items, IReadOnlyList<string> sectionOrder)
    {
        // Sections missing from sectionOrder are dropped, and sections with no items produce no
        // block. Each block's text is every item in that section, as "◆Title\nBody", joined by
        // single newlines.
        var blocks = new List<(string, string)>();
        foreach (var section in sectionOrder)
        {
            var buffer = items.Where(i => i.Section == section).ToList();
            if (buffer.Count == 0)
            {
                continue;
            }
            blocks.Add((section, string.Join("\n",
                buffer.Select(i => SubtitleMark + i.Title + "\n" + i.Body))));
        }
        return blocks;
    }

    /// <summary>
    /// Looks up the text by hexagram number and adds at most one item under the given section. The
    /// prefix tells the compatibility use apart from the plain reading.
    /// </summary>
    private static void AddHexagram(List<BramerelDeepDiveItem> items, BramerelChart chart, string section, string titlePrefix)
    {
        var entry = HexagramPalaceLibrary.Find(chart.PrimaryHexagram.No);
        if (entry is not null)
        {
            items.Add(new BramerelDeepDiveItem(section, titlePrefix + entry.Title, entry.Body));
        }
    }

    // 用神と世爻で同じキーの格は1つにまとめて両方の名を添える。
    // 用神が世爻を兼ねる占いでは各格ちょうど1つ。
    private static void AddYong(List<BramerelDeepDiveItem> items, BramerelChart chart)
    {
        var refs = new List<(string Name, PremiumReadingEntry Entry)>();
        var primary = chart.YongShen.Primary;
        if (primary is not null)
        {
            var entry = RelativeStrengthLibrary.Find(RelativeKey(primary.Relative), LevelKey(primary.Strength.Level3));
            if (entry is not null)
            {
                refs.Add(("用神", entry));
            }
        }
        // When the yong spirit is the shi line itself, the shi line is not looked up again, so no
        // duplicate can appear.
        if (!chart.YongShen.UsesShi)
        {
            var shi = chart.Shi;
            var level = chart.Strengths[shi.Pos - 1].Level3;
            var entry = RelativeStrengthLibrary.Find(RelativeKey(shi.Relative), LevelKey(level));
            if (entry is not null)
            {
                refs.Add(("世爻", entry));
            }
        }
        // GroupBy keeps first-seen order, so the yong name comes before the shi name. If both
        // roles land on the same key, one item is titled "用神・世爻：" plus the title.
        foreach (var group in refs.GroupBy(r => r.Entry.Key))
        {
            var entry = group.First().Entry;
            items.Add(new BramerelDeepDiveItem(SectionYong, string.Join("・", group.Select(g => g.Name)) + "：" + entry.Title, entry.Body));
        }
    }

    // 六獣は用神に臨むものと世爻に臨むものを出し、同じ格は1つにまとめる。
    private static void AddBeast(List<BramerelDeepDiveItem> items, BramerelChart chart)
    {
        var refs = new List<(string Name, PremiumReadingEntry Entry)>();
        var primary = chart.YongShen.Primary;
        if (primary is not null)
        {
            // Reads the beast from the primary line at the yong position, using the 1-based Pos,
            // paired with the yong spirit's relative.
            var line = chart.Primary[primary.Pos - 1];
            if (line is not null)
            {
                var entry = BeastRelativeLibrary.Find(BeastKey(line.Beast), RelativeKey(primary.Relative));
                if (entry is not null)
                {
                    refs.Add(("用神に臨む", entry));
                }
            }
        }
        var shi = chart.Shi;
        // The shi line's own beast and relative are always looked up. The check for UsesShi does
        // not run here, and the grouping below merges a shared key instead.
        var shiEntry = BeastRelativeLibrary.Find(BeastKey(shi.Beast), RelativeKey(shi.Relative));
        if (shiEntry is not null)
        {
            refs.Add(("世爻に臨む", shiEntry));
        }
        foreach (var group in refs.GroupBy(r => r.Entry.Key))
        {
            var entry = group.First().Entry;
            items.Add(new BramerelDeepDiveItem(SectionBeast, string.Join("・", group.Select(g => g.Name)) + "：" + entry.Title, entry.Body));
        }
    }

    // 動変は爻ごとに変化の格が違うため、同じ変化の格を1つにまとめて爻の位を添える。
    private static void AddMovement(List<BramerelDeepDiveItem> items, BramerelChart chart)
    {
        var changed = chart.Changed;
        if (changed is null)
        {
            return;
        }
        var refs = new List<(PremiumReadingEntry Entry, List<string> Labels)>();
        // Takes moving lines from the lowest position up. Each line can carry several change
        // relations, and every relation that has a key and a text adds that line's label.
        foreach (var line in chart.Primary.Where(l => l.IsMoving).OrderBy(l => l.Pos))
        {
            foreach (var relation in changed.Lines[line.Pos - 1].Relations)
            {
                var key = ChangeKey(relation);
                if (key is null)
                {
                    continue;
                }
                var entry = ChangeRelativeLibrary.Find(key, RelativeKey(line.Relative));
                if (entry is null)
                {
                    continue;
                }
                var posLabel = RationaleLabels.PosLabel(line.Pos);
                // As in BuildLineReadings, a default tuple with a null Labels means no group
                // exists yet. The Contains check keeps one label per line even if two of its
                // relations resolve to the same entry.
                var group = refs.FirstOrDefault(g => g.Entry.Key == entry.Key);
                if (group.Labels is null)
                {
                    refs.Add((entry, [posLabel]));
                }
                else if (!group.Labels.Contains(posLabel))
                {
                    group.Labels.Add(posLabel);
                }
            }
        }
        foreach (var (entry, labels) in refs)
        {
            items.Add(new BramerelDeepDiveItem(SectionMovement, string.Join("・", labels) + "：" + entry.Title, entry.Body));
        }
    }

    private static void AddShape(List<BramerelDeepDiveItem> items, BramerelChart chart, string section, string titlePrefix)
    {
        // The purpose is reduced to one of the five themes, and every shape key the chart shows is
        // looked up under that theme. Keys without text are skipped, and the rest are added in
        // ShapeKeys order.
        var theme = ThemeKey5(chart.Purpose);
        var hexagram = chart.PrimaryHexagram;
        foreach (var key in ShapeKeys(hexagram, chart.Shape))
        {
            var entry = ShapeThemeLibrary.Find(key, theme);
            if (entry is not null)
            {
                items.Add(new BramerelDeepDiveItem(section, titlePrefix + entry.Title, entry.Body));
            }
        }
    }
}
