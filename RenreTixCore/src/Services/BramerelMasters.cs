/*
 * Loads the divination engine's reference tables and checks them against rules re-derived from
 * first principles, so that a table that disagrees is reported instead of being used. The
 * constructor builds each table, and the palace table receives the stem/branch and clash/harmony
 * tables it depends on. Validate runs every per-table check, collects messages into one list and
 * never throws. EnsureValid turns a non-empty list into a single exception. Default builds and
 * validates one shared instance on first access.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>断易マスタの集約とロード時の整合検証。</summary>
public sealed class BramerelMasters
{
    public static BramerelMasters Default => DefaultLazy.Value;

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs this factory at most once and caches its
    /// exception too, so if validation fails, every later access to Default rethrows the same
    /// error.
    /// </summary>
    private static readonly Lazy<BramerelMasters> DefaultLazy = new(() => { var m = new BramerelMasters(); m.EnsureValid(); return m; });

    public NajiaTable Najia { get; }
    public ChongHeTable ChongHe { get; }
    public PalaceTable Palaces { get; }
    public XunKongTable XunKong { get; }
    public WangShuaiTable WangShuai { get; }
    public YongShenTable YongShen { get; }
    public JinshinTable Jinshin { get; }
    public YingqiRuleTable YingqiRules { get; }

    public BramerelMasters()
    {
        Najia = new NajiaTable();
        ChongHe = new ChongHeTable();
        // The palace table is built from the Najia and ChongHe instances, so those two must be
        // constructed first.
        Palaces = new PalaceTable(Najia, ChongHe);
        XunKong = new XunKongTable();
        WangShuai = new WangShuaiTable();
        YongShen = new YongShenTable();
        Jinshin = new JinshinTable();
        YingqiRules = new YingqiRuleTable();
    }

    public void EnsureValid()
    {
        var report = Validate();
        if (!report.IsValid)
            throw new InvalidOperationException("断易マスタの整合検証に失敗しました: " + string.Join(" / ", report.Errors));
    }

    public MasterIntegrityReport Validate()
    {
        var errors = new List<string>();
        // These counts are reported alongside the errors. The xunkong entry is the fixed number 6,
        // not a value read from the table.
        var counts = new Dictionary<string, int>
        {
            ["najia"] = Najia.Count, ["hexagrams"] = Palaces.All.Count, ["xunkong"] = 6,
            ["wangshuai"] = WangShuai.Count, ["yongshen"] = YongShen.Rules.Count,
            ["roles"] = YongShen.AllRoles.Count, ["jinshin"] = Jinshin.Count,
            ["yingqi_rules"] = YingqiRules.Rules.Count, ["liu_chong"] = ChongHe.LiuChongHexagrams.Count,
            ["liu_he"] = ChongHe.LiuHeHexagrams.Count,
        };

        ValidateNajia(errors);
        ValidatePalaces(errors);
        ValidateChongHe(errors);
        ValidateXunKong(errors);
        ValidateWangShuai(errors);
        ValidateYongShen(errors);
        ValidateJinshin(errors);
        if (YingqiRules.Rules.Select(r => r.RuleId).Distinct().Count() != YingqiRules.Rules.Count)
            errors.Add("yingqi_rules.csv: rule_id が重複しています。");

        return new MasterIntegrityReport(errors, counts);
    }

    // ---- 個別検証 ----

    private void ValidateNajia(List<string> errors)
    {
        // The lookups below can still throw; such an exception is caught per trigram and recorded,
        // so the remaining trigrams are still checked.
        if (Najia.Count != 48)
            errors.Add($"najia.csv は48行必要です（実際 {Najia.Count}）。");

        foreach (Trigram t in Enum.GetValues<Trigram>())
        {
            bool forward = t is Trigram.Qian or Trigram.Zhen or Trigram.Kan or Trigram.Gen;
            // Forward trigrams step +2 through the branch indices and the others step -2. For
            // example, index 10 plus 2 wraps to 0, and index 1 minus 2 wraps to 11.
            int step = forward ? 2 : -2;
            try
            {
                for (int p = 1; p < 6; p++)
                {
                    var b1 = Najia.Get(t, p).Branch;
                    var b2 = (int)Najia.Get(t, p + 1).Branch;
                    if (Mod((int)b1 + step, 12) != b2)
                        errors.Add($"najia: {t} の地支が{(forward ? "順行" : "逆行")}になっていません（爻{p}→{p + 1}）。");
                }
                if (Najia.Get(t, 1).Stem != Najia.Get(t, 3).Stem || Najia.Get(t, 4).Stem != Najia.Get(t, 6).Stem)
                    errors.Add($"najia: {t} の天干が内外卦で一定ではありません。");
            }
            catch (ArgumentOutOfRangeException e) { errors.Add("najia: " + e.Message); }
        }
    }

    private void ValidatePalaces(List<string> errors)
    {
        if (Palaces.All.Count != 64)
        {
            errors.Add($"palaces/hexagrams は64卦必要です（実際 {Palaces.All.Count}）。");
            // The later checks rely on exactly 64 hexagrams, so a wrong count stops this validator
            // here.
            return;
        }
        if (Palaces.All.Select(h => h.No).Distinct().Count() != 64 || Palaces.All.Select(h => h.Lines6).Distinct().Count() != 64)
            errors.Add("卦番号または lines が重複しています。");

        // Generated rules are keyed by line pattern so that each CSV row can be matched through
        // its hexagram's lines rather than its number.
        var expected = PalaceRule.Generate().ToDictionary(x => x.Lines);
        foreach (var r in Palaces.Csv)
        {
            var h = Palaces.ByNo(r.No);
            if (!expected.TryGetValue(h.Lines6, out var g))
                errors.Add($"palaces: 卦{r.No} が生成規則に存在しません。");
            else
            {
                if (g.Palace != r.Palace || g.Generation != r.Generation)
                    errors.Add($"palaces: 卦{r.No} の宮・卦次が生成規則と不一致です。");

                int shi = PalaceRule.ShiPos(r.Generation);
                if (r.Shi != shi || r.Ying != PalaceRule.YingPos(shi))
                    errors.Add($"palaces: 卦{r.No} の世応が規則と不一致です。");

                // Relatives and stem/branch pairs are recomputed from the hexagram's own palace
                // element. They are joined into one string per hexagram, one character or kanji
                // pair per line, and compared with the CSV text.
                var lines = Palaces.StaticLines(h, h.PalaceElement);
                string rel = string.Concat(lines.Select(l => RelativeChar(l.Relative)));
                if (rel != r.Relatives)
                    errors.Add($"palaces: 卦{r.No} の六親が再導出と不一致です（{rel} / {r.Relatives}）。");
                string naj = string.Concat(lines.Select(l => BramerelGlyphs.Kanji(l.Stem) + BramerelGlyphs.Kanji(l.Branch)));
                if (naj != r.Najia)
                    errors.Add($"palaces: 卦{r.No} の納甲が不一致です。");
            }
        }

        foreach (Trigram palace in Enum.GetValues<Trigram>())
        {
            // Each palace must contain eight distinct generations, not just eight rows.
            int n = Palaces.All.Where(h => h.Palace == palace).Select(h => h.Generation).Distinct().Count();
            if (n != 8) errors.Add($"palaces: {palace} 宮は8卦必要です（実際 {n}）。");
        }
    }

    /// <summary>
    /// Any value other than the four named ones maps to 官.
    /// </summary>
    private static string RelativeChar(Relative r) => r switch
    {
        Relative.Fumu => "父",
        Relative.Xiongdi => "兄",
        Relative.Zisun => "孫",
        Relative.Qicai => "財",
        _ => "官",
    };

    private void ValidateChongHe(List<string> errors)
    {
        if (ChongHe.BranchChong.Count != 6 || ChongHe.BranchHe.Count != 6)
            errors.Add("chong_he.csv: 地支の六冲・六合は各6組必要です。");

        foreach (Branch b in Enum.GetValues<Branch>())
        {
            // Both pair keys must be present for every branch, which catches a missing pair even
            // when the row count is right.
            if (!ChongHe.BranchChong.Contains(ChongHeTable.Key(b, Wuxing.Chong(b))))
                errors.Add($"chong_he.csv: {BramerelGlyphs.Kanji(b)} の冲が表にありません。");
            if (!ChongHe.BranchHe.Contains(ChongHeTable.Key(b, Wuxing.He(b))))
                errors.Add($"chong_he.csv: {BramerelGlyphs.Kanji(b)} の合が表にありません。");
        }
        if (ChongHe.LiuChongHexagrams.Count != 10)
            errors.Add($"六冲卦は10卦必要です（実際 {ChongHe.LiuChongHexagrams.Count}）。");
        if (ChongHe.LiuHeHexagrams.Count != 8)
            errors.Add($"六合卦は8卦必要です（実際 {ChongHe.LiuHeHexagrams.Count}）。");

        foreach (var h in Palaces.All)
        {
            var lines = Palaces.StaticLines(h, h.PalaceElement);
            // Each line of the lower three is compared with the line three above it. The hexagram
            // counts as clashing or harmonising only if all three pairs match, and the stored
            // flags must agree with that result.
            bool chong = Enumerable.Range(0, 3).All(i => lines[i + 3].Branch == Wuxing.Chong(lines[i].Branch));
            bool he = Enumerable.Range(0, 3).All(i => lines[i + 3].Branch == Wuxing.He(lines[i].Branch));
            if (chong != h.IsLiuChong || he != h.IsLiuHe)
                errors.Add($"六冲六合: 卦{h.No} が納甲からの再導出と不一致です。");
        }
    }

    private void ValidateXunKong(List<string> errors)
    {
        for (int xun = 0; xun < 6; xun++)
        {
            // With v = xun*10 % 12, the expected void branches are the two indices just below v.
            // For xun 0, v is 0 and they are 10 and 11; for xun 1, v is 10 and they are 8 and 9.
            int v = xun * 10 % 12;
            var expected = new[] { (Branch)Mod(v - 2, 12), (Branch)Mod(v - 1, 12) };
            if (!XunKong.ForXun(xun).SequenceEqual(expected))
                errors.Add($"xunkong.csv: 旬{xun} が規則と不一致です。");
        }
    }

    private void ValidateWangShuai(List<string> errors)
    {
        if (WangShuai.Count != 25)
            errors.Add($"wangshuai.csv は25行必要です（実際 {WangShuai.Count}）。");
        foreach (Element monthElement in Enum.GetValues<Element>())
            foreach (Element lineElement in Enum.GetValues<Element>())
            {
                // The order of these tests matters: same element first, then month generates line,
                // then line generates month, then line overcomes month. Every remaining pair falls
                // to Si.
                WangShuai5 expect = monthElement == lineElement ? WangShuai5.Wang
                    : Wuxing.Generates(monthElement) == lineElement ? WangShuai5.Xiang
                    : Wuxing.Generates(lineElement) == monthElement ? WangShuai5.Xiu
                    : Wuxing.Overcomes(lineElement) == monthElement ? WangShuai5.Qiu : WangShuai5.Si;
                if (WangShuai.Get(monthElement, lineElement) != expect)
                    errors.Add($"wangshuai.csv: 月令{monthElement}×爻{lineElement} が生剋規則と不一致です。");
            }
    }

    private void ValidateYongShen(List<string> errors)
    {
        foreach (Purpose p in Enum.GetValues<Purpose>())
            try { YongShen.Rule(p); }
            catch (KeyNotFoundException) { errors.Add($"yongshen.csv: 占的 {p} がありません。"); }
        foreach (Relative r in Enum.GetValues<Relative>())
        {
            var roles = YongShen.Roles(r);
            if (roles.Yuan != Wuxing.Yuan(r) || roles.Ji != Wuxing.Ji(r) || roles.Chou != Wuxing.Chou(r))
                errors.Add($"roles.csv: {r} の元神/忌神/仇神が五行生剋と不一致です。");
        }
    }

    private void ValidateJinshin(List<string> errors)
    {
        if (Jinshin.Count != 16)
            errors.Add($"jinshin.csv は16行（進8＋退8）必要です（実際 {Jinshin.Count}）。");
        // Each row must join two branches of the same element, and its reverse must exist with a
        // different kind. The fourth tuple field is not checked.
        foreach (var (from, to, kind, _) in Jinshin.Rows)
        {
            if (Wuxing.OfBranch(from) != Wuxing.OfBranch(to))
                errors.Add($"jinshin.csv: {BramerelGlyphs.Kanji(from)}→{BramerelGlyphs.Kanji(to)} が同五行ではありません。");
            // 逆向きの組（to→from）が別の種別で存在することを検証
            if (!Jinshin.Rows.Any(r => r.From == to && r.To == from && r.Kind != kind))
                errors.Add($"jinshin.csv: {BramerelGlyphs.Kanji(from)}→{BramerelGlyphs.Kanji(to)} の逆組がありません。");
        }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so the modulus is added back. For example, Mod(-1, 12)
    /// gives 11 rather than -1.
    /// </summary>
    private static int Mod(int a, int m) => ((a % m) + m) % m;
}
