/*
 * Projects an already computed BramerelChart into display-ready sections and rows. Some methods also
 * take the cast result, question, profile, gender, masters or text repository. Every Build method
 * is a stateless read of the chart: none changes it, and they can be called in any order. Lines
 * are identified by a 1-based Pos, so the per-line arrays (Strengths, cast.Lines, Changed.Lines,
 * Primary) are indexed with Pos - 1 and must each hold at least as many entries as the highest
 * position. A text-repository lookup that finds nothing is mostly dropped without error;
 * BuildPurpose instead substitutes a fixed message for the missing main text.
 */
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Models;
using FortuneKit.Domain;

namespace RenreTix.Application.Readings;

internal static class BramerelDocumentParts
{
    /// <summary>
    /// Joins the branch glyph and its element glyph (from Wuxing.OfBranch) with no separator, so
    /// one branch becomes two characters.
    /// </summary>
    public static string BranchElement(Branch branch) => BramerelGlyphs.Kanji(branch) + BramerelGlyphs.Kanji(Wuxing.OfBranch(branch));

    /// <summary>
    /// Same as BranchElement with the stem glyph prefixed, giving three characters.
    /// </summary>
    public static string StemBranchElement(Stem stem, Branch branch) => BramerelGlyphs.Kanji(stem) + BramerelGlyphs.Kanji(branch) + BramerelGlyphs.Kanji(Wuxing.OfBranch(branch));

    /// <summary>
    /// Concatenates branch glyphs with no separator; an empty sequence gives an empty string.
    /// </summary>
    public static string PillarsText(IEnumerable<Branch> branches) => string.Concat(branches.Select(b => BramerelGlyphs.Kanji(b)));

    /// <summary>
    /// Pillars are rendered through their own ToString, while single branches go through
    /// BramerelGlyphs; the void branches are flattened with PillarsText.
    /// </summary>
    public static BramerelHeaderSection BuildHeader(BramerelChart chart, CastResult cast, string question, RulesetProfile profile, Gender gender)
    {
        var h = chart.Header;
        return new BramerelHeaderSection
        {
            MomentJst = h.Moment,
            EffectiveDate = h.EffectiveDate,
            YearPillar = h.Year.ToString(),
            MonthPillar = h.Month.ToString(),
            DayPillar = h.Day.ToString(),
            HourPillar = h.Hour.ToString(),
            MonthBranch = BramerelGlyphs.Kanji(h.MonthBranch),
            DayBranch = BramerelGlyphs.Kanji(h.DayBranch),
            XunKong = PillarsText(h.XunKong),
            SetsuName = h.SetsuName,
            SetsuAt = h.SetsuAt,
            NextSetsuName = h.NextSetsuName,
            NextSetsuAt = h.NextSetsuAt,
            DayBoundaryLabel = RationaleLabels.DayBoundaryLabel(h.DayBoundary),
            ProfileDisplayName = profile.DisplayName,
            ProfileSummary = RationaleLabels.ProfileSummary(profile),
            CastMethodLabel = cast.Method.Label(),
            Question = question,
            PurposeLabel = RationaleLabels.PurposeLabel(chart.Purpose),
            GenderLabel = RationaleLabels.GenderLabel(gender),
        };
    }

    public static BramerelHexagramSection BuildHexagram(BramerelChart chart)
    {
        var h = chart.PrimaryHexagram;
        // Collects the 1-based positions of the moving lines in Primary order. The same list feeds
        // both MovingPositions and MovingLabel, so when it is empty the label becomes the
        // static-hexagram text instead of an empty join.
        var moving = chart.Primary.Where(l => l.IsMoving).Select(l => l.Pos).ToList();

        return new BramerelHexagramSection
        {
            PrimaryNo = h.No,
            PrimaryName = h.Name,
            PrimaryReading = h.Reading,
            PalaceName = BramerelGlyphs.Kanji(h.Palace) + "宮",
            GenerationLabel = BramerelGlyphs.Kanji(h.Generation),
            ShiPos = h.ShiPos,
            YingPos = h.YingPos,
            IsLiuHe = h.IsLiuHe,
            IsLiuChong = h.IsLiuChong,
            ChangedName = chart.Changed?.Hexagram.Name,
            ChangedReading = chart.Changed?.Hexagram.Reading,
            MovingPositions = moving,
            MovingLabel = moving.Count == 0 ? "なし（静卦）" : string.Join("・", moving.Select(RationaleLabels.PosLabel)),
        };
    }

    /// <summary>
    /// Joins FlagList with "・"; a strength with no flags yields an empty string.
    /// </summary>
    public static string FlagsText(Strength s) => string.Join("・", FlagList(s));

    /// <summary>
    /// Flag order is fixed: void (labelled strong or weak by Kong.Strength), month break, day
    /// break, hidden movement, clash-void, filled-void, then moving. Callers that display this list
    /// rely on that order staying stable.
    /// </summary>
    public static List<string> FlagList(Strength s)
    {
        var flags = new List<string>();
        if (s.Kong.IsXunKong)
        {
            flags.Add(s.Kong.Strength == KongStrength.Strong ? "旬空（強）" : "旬空（弱）");
        }
        if (s.IsYueBreak) { flags.Add("月破"); }
        if (s.IsDayBreak) { flags.Add("日破"); }
        if (s.IsAnDong) { flags.Add("暗動"); }
        if (s.Kong.IsChongKong) { flags.Add("冲空"); }
        if (s.Kong.IsTianShi) { flags.Add("填実"); }
        if (s.IsMoving) { flags.Add("動爻"); }

        return flags;
    }

    /// <summary>
    /// Builds one row per primary line in Primary order. The moving mark and the flags come from
    /// the line itself, plus the cast value at the same position.
    /// </summary>
    public static IReadOnlyList<BramerelLineRow> BuildLines(BramerelChart chart, CastResult cast)
    {
        return chart.Primary.Select(l =>
        {
            _ = chart.Strengths[l.Pos - 1];
            // The cast value only matters for moving lines: OldYang shows ○, and every other
            // moving value shows ×.
            var value = cast.Lines[l.Pos - 1];
            // These row flags are built from the line's own booleans rather than from FlagList.
            // They therefore never carry the strong or weak void distinction, clash-void,
            // filled-void or the moving flag.
            var flags = new List<string>();
            if (l.IsKong) { flags.Add("旬空"); }
            if (l.IsYueBreak) { flags.Add("月破"); }
            if (l.IsDayBreak) { flags.Add("日破"); }
            if (l.IsAnDong) { flags.Add("暗動"); }
            return new BramerelLineRow
            {
                Pos = l.Pos,
                PosLabel = RationaleLabels.PosLabel(l.Pos),
                IsYang = l.IsYang,
                YinYangLabel = l.IsYang ? "陽" : "陰",
                IsMoving = l.IsMoving,
                MovingMark = l.IsMoving ? (value == LineValue.OldYang ? "○" : "×") : string.Empty,
                GanZhi = l.GanZhi.ToString(),
                BranchElement = BranchElement(l.Branch),
                Relative = BramerelGlyphs.Kanji(l.Relative),
                ShiYingMark = l.IsShi ? "世" : l.IsYing ? "応" : string.Empty,
                Beast = BramerelGlyphs.Kanji(l.Beast),
                HiddenText = l.Hidden is { } hidden
                    ? $"{BramerelGlyphs.Kanji(hidden.Relative)} {StemBranchElement(hidden.Stem, hidden.Branch)}（{RationaleLabels.FlyRelationLabel(hidden.FlyRelation)}）"
                    : string.Empty,
                IsKong = l.IsKong,
                IsYueBreak = l.IsYueBreak,
                IsDayBreak = l.IsDayBreak,
                IsAnDong = l.IsAnDong,
                FlagsText = string.Join("・", flags),
            };
        }).ToList();
    }

    /// <summary>
    /// Without a changed hexagram this returns an empty list; otherwise it gives one row per
    /// changed line, with that line's change relations joined by "・".
    /// </summary>
    public static IReadOnlyList<BramerelChangedLineRow> BuildChangedLines(BramerelChart chart)
    {
        if (chart.Changed is null)
        {
            return new List<BramerelChangedLineRow>();
        }

        return chart.Changed.Lines.Select(l => new BramerelChangedLineRow
        {
            Pos = l.Pos,
            PosLabel = RationaleLabels.PosLabel(l.Pos),
            YinYangLabel = l.IsYang ? "陽" : "陰",
            IsMoving = l.IsMoving,
            GanZhi = l.GanZhi.ToString(),
            BranchElement = BranchElement(l.Branch),
            Relative = BramerelGlyphs.Kanji(l.Relative),
            RelationsText = string.Join("・", l.Relations.Select(RationaleLabels.ChangeRelationLabel)),
            IsKong = l.IsKong,
            IsYueBreak = l.IsYueBreak,
        }).ToList();
    }

    /// <summary>
    /// A hidden reference gets an empty GanZhi, but its branch element, position and strength
    /// labels are still filled.
    /// </summary>
    private static BramerelYongRefRow YongRow(string role, YongRef r)
    {
        return new BramerelYongRefRow
        {
            RoleLabel = role,
            Relative = BramerelGlyphs.Kanji(r.Relative),
            PosLabel = RationaleLabels.PosLabel(r.Pos),
            IsHidden = r.IsHidden,
            GanZhi = r.IsHidden ? string.Empty : new GanZhi(r.Stem, r.Branch).ToString(),
            BranchElement = BranchElement(r.Branch),
            Level3Label = RationaleLabels.Level3(r.Strength.Level3),
            Level5Label = RationaleLabels.Level5(r.Strength.Level5),
            IsMoving = r.IsMoving,
        };
    }

    /// <summary>
    /// Each of the four role groups is mapped with a fixed role label and keeps the chart's order.
    /// AuxNote falls back to an empty string when the purpose's master rule has no Aux text.
    /// </summary>
    public static BramerelYongShenSection BuildYongShen(BramerelChart chart, BramerelMasters masters)
    {
        var ys = chart.YongShen;
        return new BramerelYongShenSection
        {
            PurposeLabel = RationaleLabels.PurposeLabel(chart.Purpose),
            YongRelative = BramerelGlyphs.Kanji(ys.YongRelative),
            UsesShi = ys.UsesShi,
            Yong = ys.Yong.Select(r => YongRow("用神", r)).ToList(),
            Yuan = ys.Yuan.Select(r => YongRow("原神", r)).ToList(),
            Ji = ys.Ji.Select(r => YongRow("忌神", r)).ToList(),
            Chou = ys.Chou.Select(r => YongRow("仇神", r)).ToList(),
            SelectionRationale = ys.SelectionRationale.Select(RationaleLabels.SelectionRationale).ToList(),
            AuxNote = masters.YongShen.Rule(chart.Purpose).Aux ?? string.Empty,
        };
    }

    /// <summary>
    /// Produces at most two rows: the primary key line if one exists, then the shi line only when
    /// the key is not the shi itself. For example, with no primary key line and UsesShi true, the
    /// result is empty.
    /// </summary>
    public static IReadOnlyList<BramerelStrengthRow> BuildStrengths(BramerelChart chart)
    {
        var rows = new List<BramerelStrengthRow>();

        if (chart.YongShen.Primary is { } y)
        {
            var subject = BramerelGlyphs.Kanji(y.Relative) + " " + BranchElement(y.Branch) + (y.IsHidden ? "（伏神）" : string.Empty);
            rows.Add(StrengthRow("用神", subject, y.Strength));
        }

        if (!chart.YongShen.UsesShi)
        {
            var shi = chart.Shi;
            // The shi line's strength is read from chart.Strengths at its position rather than
            // from the line object.
            rows.Add(StrengthRow("世爻", BramerelGlyphs.Kanji(shi.Relative) + " " + BranchElement(shi.Branch), chart.Strengths[shi.Pos - 1]));
        }

        return rows;
    }

    /// <summary>
    /// Unlike BuildLines, strength rows use the full FlagList, so void strength and filled-void
    /// markers appear here.
    /// </summary>
    private static BramerelStrengthRow StrengthRow(string role, string subject, Strength s)
    {
        return new BramerelStrengthRow
        {
            RoleLabel = role,
            SubjectLabel = subject,
            Level3Label = RationaleLabels.Level3(s.Level3),
            Level5Label = RationaleLabels.Level5(s.Level5),
            FactorLabels = s.Factors.Select(RationaleLabels.FactorLabel).ToList(),
            Flags = FlagList(s),
        };
    }

    /// <summary>
    /// Returns an empty array whenever there is no changed hexagram, even if Primary still marks
    /// lines as moving. Each moving primary line is paired with the changed line at the same
    /// position.
    /// </summary>
    public static IReadOnlyList<BramerelMovementRow> BuildMovement(BramerelChart chart, BramerelTextRepository text)
    {
        if (chart.Changed is null)
        {
            return Array.Empty<BramerelMovementRow>();
        }

        var rows = new List<BramerelMovementRow>();
        foreach (var line in chart.Primary.Where(l => l.IsMoving))
        {
            var changed = chart.Changed.Lines[line.Pos - 1];
            // Each change relation is turned into a text id and looked up; relations with no
            // repository entry are dropped. MeaningTexts can therefore be shorter than
            // RelationLabels and no longer lines up with it index for index.
            var meanings = changed.Relations
                .Select(r => text.FindChange(BramerelTextKeys.ChangeId(r)))
                .Where(e => e is not null)
                .Select(e => e!.Name + "：" + e.Text)
                .ToList();

            rows.Add(new BramerelMovementRow
            {
                PosLabel = RationaleLabels.PosLabel(line.Pos),
                FromText = BramerelGlyphs.Kanji(line.Relative) + " " + StemBranchElement(line.Stem, line.Branch),
                ToText = BramerelGlyphs.Kanji(changed.Relative) + " " + StemBranchElement(changed.Stem, changed.Branch),
                RelationLabels = changed.Relations.Select(RationaleLabels.ChangeRelationLabel).ToList(),
                MeaningTexts = meanings,
            });
        }

        return rows;
    }

    /// <summary>
    /// Items are appended in a fixed order: hexagram-level traits (six harmonies, six clashes,
    /// generation), then changed-hexagram shapes, then the single-moving and single-static notes,
    /// then triple-combination groups.
    /// </summary>
    public static IReadOnlyList<BramerelShapeItem> BuildShape(BramerelChart chart, BramerelTextRepository text)
    {
        var items = new List<BramerelShapeItem>();
        // Adds an item only when the repository has an entry for the id, so an id without text is
        // silently omitted.
        void AddMaster(string id)
        {
            var entry = text.FindShape(id);
            if (entry is not null)
            {
                items.Add(new BramerelShapeItem(entry.Name, entry.Text));
            }
        }

        var h = chart.PrimaryHexagram;
        if (h.IsLiuHe) { AddMaster(BramerelTextKeys.Shape.LiuHe); }
        if (h.IsLiuChong) { AddMaster(BramerelTextKeys.Shape.LiuChong); }
        if (h.Generation == Generation.YouHun) { AddMaster(BramerelTextKeys.Shape.YouHun); }
        if (h.Generation == Generation.GuiHun) { AddMaster(BramerelTextKeys.Shape.GuiHun); }

        var shape = chart.Shape;
        if (shape.FanYinGua) { AddMaster(BramerelTextKeys.Shape.FanYin); }
        if (shape.FuYinGua) { AddMaster(BramerelTextKeys.Shape.FuYin); }
        if (shape.Transform == GuaTransform.ChongToHe) { AddMaster(BramerelTextKeys.Shape.ChongToHe); }
        if (shape.Transform == GuaTransform.HeToChong) { AddMaster(BramerelTextKeys.Shape.HeToChong); }

        // The single-moving note needs both the flag and a position; a set flag with a null
        // position adds nothing.
        if (shape.DuFa && shape.DuFaPos is { } dp)
        {
            items.Add(new BramerelShapeItem("独発", $"動爻は{RationaleLabels.PosLabel(dp)}の一つだけで、この爻に焦点が集まりやすい形です。"));
        }
        if (shape.DuJing && shape.DuJingPos is { } dj)
        {
            items.Add(new BramerelShapeItem("独静", $"静爻は{RationaleLabels.PosLabel(dj)}の一つだけで、この爻が全体の鍵になりやすい形です。"));
        }

        // A complete combination names all three branches. A partial one lists the present
        // branches and the missing one; if Missing is null, the interpolated null leaves that slot
        // empty.
        foreach (var combo in shape.SanHe)
        {
            var present = PillarsText(combo.Present);
            items.Add(new BramerelShapeItem(
                combo.IsComplete ? $"三合会局（{BramerelGlyphs.Kanji(combo.Element)}局）" : $"三合会局の途中（{BramerelGlyphs.Kanji(combo.Element)}局）",
                combo.IsComplete
                    ? PillarsText(combo.Branches) + "の三支が" + BramerelGlyphs.Kanji(combo.Element) + "の局にそろっています。"
                    : $"{PillarsText(combo.Branches)}のうち{present}が現れています（不足は{(combo.Missing is { } missing ? BramerelGlyphs.Kanji(missing) : null)}）。"));
        }

        return items;
    }

    /// <summary>
    /// Produces up to two rows, key line first and then shi. Each is added only when the repository
    /// has text for that beast glyph paired with the role word.
    /// </summary>
    public static IReadOnlyList<BramerelBeastRow> BuildBeasts(BramerelChart chart, BramerelTextRepository text)
    {
        var rows = new List<BramerelBeastRow>();

        var yong = chart.YongShen.Primary;
        if (yong is not null)
        {
            // The key line's beast is taken from the visible primary line at the same position,
            // including when the key reference is hidden.
            var line = chart.Primary[yong.Pos - 1];
            if (line is not null)
            {
                var entry = text.FindBeast(BramerelGlyphs.Kanji(line.Beast), "用神");
                if (entry is not null)
                {
                    rows.Add(new BramerelBeastRow
                    {
                        PositionLabel = "用神に臨む",
                        BeastKanji = BramerelGlyphs.Kanji(line.Beast),
                        PosLabel = RationaleLabels.PosLabel(line.Pos),
                        Text = entry.Text,
                    });
                }
            }
        }

        var shi = chart.Shi;
        var shiEntry = text.FindBeast(BramerelGlyphs.Kanji(shi.Beast), "世爻");
        if (shiEntry is not null)
        {
            rows.Add(new BramerelBeastRow
            {
                PositionLabel = "世爻に臨む",
                BeastKanji = BramerelGlyphs.Kanji(shi.Beast),
                PosLabel = RationaleLabels.PosLabel(shi.Pos),
                Text = shiEntry.Text,
            });
        }

        return rows;
    }

    /// <summary>
    /// Day candidates show a single start date with a day pillar. Every other unit is treated as a
    /// month and shows a start-to-end range with a month pillar.
    /// </summary>
    public static IReadOnlyList<BramerelTimingRow> BuildTiming(BramerelChart chart, BramerelTextRepository text)
    {
        return chart.TimingCandidates.Select(c => new BramerelTimingRow
        {
            UnitLabel = c.Unit == TimingUnit.Day ? "日" : "月",
            DateLabel = c.Unit == TimingUnit.Day
                ? $"{c.Start:yyyy年M月d日}（{c.Pillar}日）"
                : $"{c.Start:yyyy年M月d日}〜{c.End:M月d日}（{c.Pillar}月）",
            Pillar = c.Pillar.ToString(),
            KindLabel = RationaleLabels.TimingKindLabel(c.Kind, c.Unit),
            SourceLabel = RationaleLabels.PosLabel(c.SourcePos) + (c.SourceIsHidden ? "の伏神" : string.Empty),
            BasisText = RationaleLabels.TimingBasis(c.RuleId, text),
            Start = c.Start,
            End = c.End,
        }).ToList();
    }

    /// <summary>
    /// 指定した爻にかかる変爻の生剋を返す。動爻であり、かつ変卦をたてた鑑定である場合だけ返す。
    /// </summary>
    public static IReadOnlyList<ChangeRelation>? RelationsOf(BramerelChart chart, int pos, bool isHidden, bool isMoving)
    {
        // Returns null for hidden references, static lines, or readings with no changed hexagram.
        // Callers pass this straight into BramerelTextKeys.YongState, so that method receives null
        // in those cases.
        if (isHidden || !isMoving || chart.Changed is null) { return null; }
        return chart.Changed.Lines[pos - 1].Relations;
    }

    /// <summary>
    /// One theme key, derived from the purpose, drives both the theme label and the key-line text
    /// lookup, so the two always match.
    /// </summary>
    public static BramerelPurposeSection BuildPurpose(BramerelChart chart, BramerelTextRepository text)
    {
        var themeKey = RationaleLabels.ThemeKey(chart.Purpose);
        var purposeLabel = RationaleLabels.PurposeLabel(chart.Purpose);
        var themeLabel = RationaleLabels.ThemeLabel(themeKey);

        string stateLabel;
        string mainText;
        if (chart.YongShen.Primary is { } yong)
        {
            // The state key combines the key line's strength with its change relations, which are
            // null unless the line is visible and moving.
            var stateKey = BramerelTextKeys.YongState(yong.Strength, RelationsOf(chart, yong.Pos, yong.IsHidden, yong.IsMoving));
            stateLabel = RationaleLabels.StateLabel(stateKey);
            // A missing repository entry yields a fixed not-found sentence rather than an empty
            // main text.
            mainText = text.FindYongState(BramerelGlyphs.Kanji(yong.Relative), stateKey, themeKey)?.Text ?? "この組合せの鑑定文が見つかりませんでした。";
        }
        else
        {
            // With no key line, both the state label and the main text are fixed strings, and no
            // repository lookup happens.
            stateLabel = "用神不現";
            mainText = "用神が卦にも伏神にも現れない配置です。見立てている事柄が表に出にくい形とされるため、日を改めて立て直すか、質問の立て方を見直すと読み取りやすくなります。";
        }

        var shiText = string.Empty;
        // Shi text is produced only when the key line is not the shi, mirroring BuildStrengths. It
        // stays empty when the repository has no entry.
        if (!chart.YongShen.UsesShi)
        {
            var shi = chart.Shi;
            // The shi line is passed as never hidden, so its relations depend only on whether it
            // moves and whether a changed hexagram exists.
            var shiState = BramerelTextKeys.YongState(chart.Strengths[shi.Pos - 1], RelationsOf(chart, shi.Pos, false, shi.IsMoving));
            // 世爻の『象類象情』は用神のテーマ軸に依存しない汎用文のため、general軸を取る
            shiText = text.FindYongState(BramerelGlyphs.Kanji(shi.Relative), shiState, "general")?.Text ?? string.Empty;
        }

        return new BramerelPurposeSection
        {
            PurposeLabel = purposeLabel,
            ThemeLabel = themeLabel,
            StateLabel = stateLabel,
            MainText = mainText,
            ShiText = shiText,
        };
    }

    /// <summary>
    /// The four notices are fixed and do not depend on the chart.
    /// </summary>
    public static IReadOnlyList<string> Disclaimer() =>
    [
        "本鑑定は断易（五行易）の古典技法に基づく読み物であり、結果や出来事をお約束するものではありません。",
        "応期は候補の一覧であり、特定の日時に出来事が起こることを示すものではありません。",
        "健康・法律・お金に関わる判断は、医師・弁護士・税理士などの専門家へご相談ください。",
        "年筮・月筮・日運・相性のスコアは、本ソフト独自の目安です。",
    ];

    /// <summary>
    /// Produces one line of "、"-separated segments: the primary hexagram with palace and
    /// generation, the changed hexagram if any, month branch, day pillar and void branches, then
    /// the key line with its three-level strength, or "不現" when there is none.
    /// </summary>
    public static string BuildAiSummary(BramerelChart chart)
    {
        var h = chart.PrimaryHexagram;
        var sb = new System.Text.StringBuilder();
        sb.Append($"本卦 {h.Name}（{BramerelGlyphs.Kanji(h.Palace)}宮・{BramerelGlyphs.Kanji(h.Generation)}）");
        if (chart.Changed is not null)
        {
            sb.Append($"、変卦 {chart.Changed.Hexagram.Name}");
        }

        var header = chart.Header;
        sb.Append($"、月建 {BramerelGlyphs.Kanji(header.MonthBranch)}月・日辰 {header.Day}日、旬空 {PillarsText(header.XunKong)}");

        if (chart.YongShen.Primary is { } y)
        {
            sb.Append($"、用神 {BramerelGlyphs.Kanji(y.Relative)} {BranchElement(y.Branch)}（{RationaleLabels.Level3(y.Strength.Level3)}）{(y.IsHidden ? "・伏神" : string.Empty)}");
        }
        else
        {
            sb.Append("、用神 不現");
        }

        return sb.ToString();
    }

    /// <summary>
    /// A space-separated line naming the primary hexagram and the purpose label.
    /// </summary>
    public static string BuildSocialTopic(BramerelChart chart)
    {
        return "断易 本卦 " + chart.PrimaryHexagram.Name + " 占的 " + RationaleLabels.PurposeLabel(chart.Purpose);
    }
}
