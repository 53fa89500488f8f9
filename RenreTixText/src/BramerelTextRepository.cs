/*
 * Loads eight embedded UTF-8 CSV tables of reading texts into typed row lists, looks rows up by
 * their key columns and checks the tables as a whole. Each table is read lazily on first access
 * and then cached for the life of the instance. The lookups read those cached lists, and Validate
 * uses the lookups to check row counts, coverage of every expected key combination, duplicates,
 * text length and banned phrases. It also matches the timing table against the rule IDs in the
 * core masters. EnsureValid turns any problems into a single exception.
 */
namespace RenreTix.Text;

/// <summary>
/// 断易の鑑定文マスタ（CSV）の読込・検索・検証。
/// 鑑定文そのものは埋め込みCSVがマスタであり、コードには文を持たない。
/// </summary>
public sealed class BramerelTextRepository
{
    /// <summary>
    /// The lists of relatives, states and purposes set the key space that Validate expects in the
    /// yongshen table: 5 × 6 × 8 = 240 combinations.
    /// </summary>
    public static readonly string[] States = ["wang", "ruo", "kong", "po", "huasheng", "huake"];
    public static readonly string[] Purposes = ["general", "love", "work", "money", "health", "relation", "lost", "exam"];
    private static readonly string[] Relatives = ["父母", "兄弟", "子孫", "妻財", "官鬼"];
    private static readonly string[] Beasts = ["青龍", "朱雀", "勾陳", "螣蛇", "白虎", "玄武"];
    private static readonly string[] Positions = ["用神", "世爻"];
    /// <summary>
    /// Validate searches every text and glossary meaning for these phrases with ordinal comparison,
    /// so matching is exact and case-sensitive.
    /// </summary>
    private static readonly string[] ForbiddenWords =
    [
        "要監修", "参考値", "必ず", "絶対", "確実に", "間違いなく",
        "100%", "保証します", "治ります", "的中"
    ];

    /// <summary>
    /// This prefix is joined to the file name to form the manifest resource name, for example
    /// "RenreTix.Text.Data.m_beast_text.csv".
    /// </summary>
    private const string ResourceRoot = "RenreTix.Text.Data.";

    private readonly Lazy<IReadOnlyList<Models.YongStateEntry>> _yong;
    private readonly Lazy<IReadOnlyList<Models.BeastEntry>> _beast;
    private readonly Lazy<IReadOnlyList<Models.ShapeEntry>> _shape;
    private readonly Lazy<IReadOnlyList<Models.ChangeEntry>> _change;
    private readonly Lazy<IReadOnlyList<Models.TimingEntry>> _timing;
    private readonly Lazy<IReadOnlyList<Models.RelationEntry>> _relation;
    private readonly Lazy<IReadOnlyList<Models.FortuneEntry>> _fortune;
    private readonly Lazy<IReadOnlyList<Models.GlossaryEntry>> _glossary;
    /// <summary>
    /// This index is built from YongStates, so the first call to FindYongState also loads the
    /// yongshen CSV.
    /// </summary>
    private readonly Lazy<Dictionary<string, Models.YongStateEntry>> _yongIndex;

    public BramerelTextRepository()
    {
        // Each factory reads fixed column positions. A data row with fewer fields than the factory
        // reads throws IndexOutOfRangeException when the table is first accessed, and the
        // exception comes out of Lazy.Value. Extra columns are ignored.
        _yong = new(() => LoadCsv("m_yongshen_state_text.csv", f =>
            new Models.YongStateEntry(f[0], f[1], f[2], f[3])));
        _beast = new(() => LoadCsv("m_beast_text.csv", f => new Models.BeastEntry(f[0], f[1], f[2])));
        _shape = new(() => LoadCsv("m_shape_text.csv", f => new Models.ShapeEntry(f[0], f[1], f[2])));
        _change = new(() => LoadCsv("m_change_text.csv", f => new Models.ChangeEntry(f[0], f[1], f[2])));
        _timing = new(() => LoadCsv("m_timing_text.csv", f => new Models.TimingEntry(f[0], f[1], f[2])));
        _relation = new(() => LoadCsv("m_relation_text.csv", f => new Models.RelationEntry(f[0], f[1], f[2])));
        _fortune = new(() => LoadCsv("m_fortune_text.csv", f => new Models.FortuneEntry(f[0], f[1], f[2], f[3])));
        _glossary = new(() => LoadCsv("m_glossary.csv", f => new Models.GlossaryEntry(f[0], f[1])));
        // If rows share a Key, GroupBy keeps the first one in file order, so building the index
        // never fails on duplicates. Validate reports duplicates separately.
        _yongIndex = new(() => YongStates.GroupBy(e => e.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));
    }

    public IReadOnlyList<Models.YongStateEntry> YongStates => _yong.Value;
    public IReadOnlyList<Models.BeastEntry> BeastTexts => _beast.Value;
    public IReadOnlyList<Models.ShapeEntry> ShapeTexts => _shape.Value;
    public IReadOnlyList<Models.ChangeEntry> ChangeTexts => _change.Value;
    public IReadOnlyList<Models.TimingEntry> TimingTexts => _timing.Value;
    public IReadOnlyList<Models.RelationEntry> RelationTexts => _relation.Value;
    public IReadOnlyList<Models.FortuneEntry> FortuneTexts => _fortune.Value;
    public IReadOnlyList<Models.GlossaryEntry> Glossary => _glossary.Value;

    /// <summary>関係×状態×目的で鑑定文を引く。</summary>
    public Models.YongStateEntry? FindYongState(string relative, string state, string purpose) =>
        _yongIndex.Value.GetValueOrDefault($"{relative}|{state}|{purpose}");

    /// <summary>
    /// This is a linear scan that returns the first matching row, or null. The same holds for the
    /// other Find methods below.
    /// </summary>
    public Models.BeastEntry? FindBeast(string beast, string position) =>
        BeastTexts.FirstOrDefault(e => e.Beast == beast && e.Position == position);

    public Models.ShapeEntry? FindShape(string id) =>
        ShapeTexts.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    public Models.ChangeEntry? FindChange(string id) =>
        ChangeTexts.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    public Models.TimingEntry? FindTiming(string ruleId) =>
        TimingTexts.FirstOrDefault(e => string.Equals(e.RuleId, ruleId, StringComparison.Ordinal));

    public Models.RelationEntry? FindRelation(string kind, string key) =>
        RelationTexts.FirstOrDefault(e => e.Kind == kind && e.Key == key);

    public Models.FortuneEntry? FindFortune(string scope, string target, string level) =>
        FortuneTexts.FirstOrDefault(e => e.Scope == scope && e.Target == target && e.Level == level);

    public Models.GlossaryEntry? FindGlossaryTerm(string term) =>
        Glossary.FirstOrDefault(e => e.Term == term);

    /// <summary>
    /// マスタの完全性を検証する。問題がなければ空のリストを返す。
    /// CSV文字化け・欠落は「最優先障害」の典型なので、原典から機械的に照合する。
    /// </summary>
    public IReadOnlyList<string> Validate(Core.Services.BramerelMasters? masters = null)
    {
        var errors = new List<string>();
        // When no masters are passed, Default supplies the timing rule IDs that the timing table
        // is checked against.
        var m = masters ?? Core.Services.BramerelMasters.Default;

        // The count check and the combination loop below support each other. Extra rows or rows
        // with unexpected keys pass the loop but fail this count.
        if (YongStates.Count != 240)
            errors.Add($"m_yongshen_state_text.csv は240行必要です（実際 {YongStates.Count}）。");

        if (YongStates.Select(e => e.Key).Distinct().Count() != YongStates.Count)
            errors.Add("m_yongshen_state_text.csv: キーが重複しています。");

        foreach (var rel in Relatives)
            foreach (var st in States)
                foreach (var pu in Purposes)
                {
                    var row = FindYongState(rel, st, pu);
                    if (row == null)
                        errors.Add($"m_yongshen_state_text.csv: 組合せが欠落しています（{rel}/{st}/{pu}）。");
                    else if (row.Text.Length is < 120 or > 200)
                        errors.Add($"m_yongshen_state_text.csv: 文字数が120〜200字の範囲外です（{rel}/{st}/{pu}={row.Text.Length}）。");
                }

        // Twelve rows cover the six beasts times two positions.
        if (BeastTexts.Count != 12)
            errors.Add($"m_beast_text.csv は12行必要です（実際 {BeastTexts.Count}）。");
        foreach (var beast in Beasts)
            foreach (var pos in Positions)
                if (FindBeast(beast, pos) == null)
                    errors.Add($"m_beast_text.csv: 欠落（{beast}/{pos}）。");

        var shapeIds = new[] { "LIU_HE", "LIU_CHONG", "YOU_HUN", "GUI_HUN", "FAN_YIN", "FU_YIN",
            "CHONG_TO_HE", "HE_TO_CHONG" };
        // Both the count and the distinct ID count must be 8. Eight rows with one ID repeated
        // still fail, even if the loop below finds every ID.
        if (ShapeTexts.Count != 8 || ShapeTexts.Select(e => e.Id).Distinct().Count() != 8)
            errors.Add("m_shape_text.csv は重複のない8行が必要です。");
        foreach (var id in shapeIds.Where(id => FindShape(id) == null))
            errors.Add($"m_shape_text.csv: 欠落（{id}）。");

        var changeIds = new[] { "HuiTouSheng", "HuiTouKe", "JinShen", "TuiShen", "HuaMu", "HuaJue", "HuaKong",
            "HuaPo", "BiHe" };
        if (ChangeTexts.Count != 9 || ChangeTexts.Select(e => e.Id).Distinct().Count() != 9)
            errors.Add("m_change_text.csv は重複のない9行が必要です。");
        foreach (var id in changeIds.Where(id => FindChange(id) == null))
            errors.Add($"m_change_text.csv: 欠落（{id}）。");

        // This check runs both ways. Every core rule needs a text, and every text must name a core
        // rule. Duplicate text IDs are reported on their own.
        var coreIds = m.YingqiRules.Rules.Select(r => r.RuleId).ToHashSet(StringComparer.Ordinal);
        var textIds = TimingTexts.Select(e => e.RuleId).ToList();
        if (textIds.Distinct().Count() != textIds.Count)
            errors.Add("m_timing_text.csv: rule_id が重複しています。");
        foreach (var id in coreIds.Where(id => !textIds.Contains(id)))
            errors.Add($"m_timing_text.csv: Core の応期規則 {id} に対応する文がありません。");
        foreach (var id in textIds.Where(id => !coreIds.Contains(id)))
            errors.Add($"m_timing_text.csv: Core に存在しない応期規則 {id} があります。");

        // The expected 18 rows are the sum of the keys passed to CheckRelation below: 5 + 3 + 2 +
        // 5 + 3. Uniqueness is checked on the (Kind, Key) pair, so the same Key may appear under
        // different kinds.
        if (RelationTexts.Count != 18 ||
            RelationTexts.Select(e => (e.Kind, e.Key)).Distinct().Count() != 18)
            errors.Add("m_relation_text.csv は重複のない18行が必要です。");
        CheckRelation(errors, "shiying", "YingGeneratesShi", "BiHe", "ShiGeneratesYing", "ShiOvercomesYing", "YingOvercomesShi");
        CheckRelation(errors, "yong", "Wang", "Ping", "Ruo");
        CheckRelation(errors, "branch", "He", "Chong");
        CheckRelation(errors, "theme", "total", "love", "work", "friend", "family");
        CheckRelation(errors, "band", "high", "mid", "low");

        // Twenty-four rows cover 3 scopes × 2 targets × 4 levels.
        if (FortuneTexts.Count != 24) errors.Add($"m_fortune_text.csv は24行必要です（実際 {FortuneTexts.Count}）。");
        foreach (var scope in new[] { "year", "month", "day" })
            foreach (var target in new[] { "shi", "yong" })
                foreach (var level in new[] { "wang", "ping", "ruo", "po" })
                    if (FindFortune(scope, target, level) == null)
                        errors.Add($"m_fortune_text.csv: 欠落（{scope}/{target}/{level}）。");

        // The glossary has only a lower limit, so any number of terms from 40 up passes, as long
        // as no term repeats.
        if (Glossary.Count < 40) errors.Add($"m_glossary.csv は40語以上必要です（実際 {Glossary.Count}）。");
        if (Glossary.Select(e => e.Term).Distinct().Count() != Glossary.Count)
            errors.Add("m_glossary.csv: 用語が重複しています。");

        // 禁止表現が鑑定文に混入していないこと
        foreach (var text in YongStates.Select(e => e.Text)
                     .Concat(BeastTexts.Select(e => e.Text))
                     .Concat(ShapeTexts.Select(e => e.Text))
                     .Concat(ChangeTexts.Select(e => e.Text))
                     .Concat(TimingTexts.Select(e => e.Text))
                     .Concat(RelationTexts.Select(e => e.Text))
                     .Concat(FortuneTexts.Select(e => e.Text))
                     .Concat(Glossary.Select(e => e.Meaning)))
        {
            if (string.IsNullOrWhiteSpace(text)) errors.Add("空の鑑定文があります。");
            // The error message quotes at most the first 20 characters of the text, so shorter
            // texts are shown in full.
            foreach (var w in ForbiddenWords.Where(w => text.Contains(w, StringComparison.Ordinal)))
                errors.Add($"禁止表現「{w}」を含む文があります: {text[..Math.Min(20, text.Length)]}…");
        }

        // An empty list means every check passed. Errors appear in the order the checks run.
        return errors;
    }

    /// <summary>検証に失敗したら例外。仕様書の検証ゲートから呼ぶ。</summary>
    public void EnsureValid(Core.Services.BramerelMasters? masters = null)
    {
        var errors = Validate(masters);
        // Only the first ten errors are joined into the message. The full list is still available
        // from Validate.
        if (errors.Count > 0)
            throw new InvalidOperationException(
                "断易の鑑定文マスタの整合検証に失敗しました: " + string.Join(" / ", errors.Take(10)));
    }

    /// <summary>
    /// Each key is looked up with FindRelation. Any key that has no row under the given kind is
    /// reported as missing.
    /// </summary>
    private void CheckRelation(List<string> errors, string kind, params string[] keys)
    {
        foreach (var key in keys.Where(k => FindRelation(kind, k) == null))
            errors.Add($"m_relation_text.csv: 欠落（{kind}/{key}）。");
    }

    // --- CSV読込（先頭行=ヘッダ、UTF-8） ---

    private static IReadOnlyList<T> LoadCsv<T>(string fileName, Func<string[], T> parseRow)
    {
        using var stream = OpenResource(fileName);
        // StreamReader also detects a byte order mark, so files saved with or without a UTF-8 BOM
        // both read the same.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var rows = new List<T>();
        // The first line is always dropped as the header. An empty resource yields an empty list
        // instead of an error.
        reader.ReadLine(); // ヘッダ
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only completely empty lines are skipped. A line of spaces or commas still becomes a
            // row. Each line is parsed on its own, so a quoted field cannot contain a line break.
            if (line.Length == 0) continue;
            rows.Add(parseRow(SplitCsvLine(line)));
        }
        return rows;
    }

    private static Stream OpenResource(string fileName)
    {
        var name = ResourceRoot + fileName;
        // A missing resource fails at the first access of that table, not when the repository is
        // constructed.
        return typeof(BramerelTextRepository).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("埋め込みリソースが見つかりません: " + name);
    }

    /// <summary>1行分の最小CSVパーサ（ダブルクォート内のカンマ・二重引用符エスケープに対応）。</summary>
    private static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false;
        // The parser is a two-state scanner. Outside quotes, a comma ends the current field and a
        // quote starts quoted mode. Inside quotes, a doubled quote adds one literal quote. For
        // example, a,"b,""c""" gives a and b,"c".
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuote = false;
                }
                else sb.Append(c);
            }
            else
            {
                // A quote in the middle of a field also switches modes, so ab"c,d" reads as the
                // single field abc,d. An unclosed quote takes in the rest of the line.
                if (c == '"') inQuote = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
        }
        // The last field is always added, so a trailing comma produces a final empty field. "a,"
        // gives two fields.
        fields.Add(sb.ToString());
        return fields.ToArray();
    }
}
