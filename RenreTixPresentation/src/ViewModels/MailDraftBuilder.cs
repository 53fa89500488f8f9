/*
 * Builds a client email from a reading text by breaking each headed section into pieces at "■"
 * sub-headings and "- " bullets, then adding pieces in priority order until the composed text
 * reaches the target length within the tolerance. Split supplies ordered, prioritised units to
 * Build. Build keeps its picks in a SortedDictionary keyed by each unit's original order, so
 * Compose always writes them in reading order under shared headings. When whole pieces fall short
 * of the lower bound, remaining pieces are cut back to their last "。" to fill the gap. Loose
 * category strings resolve to the fixed categories and fall back to general.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;

namespace RenreTix.Presentation.ViewModels;

/// <summary>メールの文面組み立て。
///   新エンジンの読解文を見出し（小見出し「■」／箇条書き「- 」）単位の塊に砕き、見出しの優先度順に塊を積んで
///   指定文字数 ±<see cref="Tolerance"/> の長文に合わせる。
///   文字数が足りないときは、残りの塊を文単位で切って補う。塊の並びは、読解文中での初出順を保つ。
/// </summary>
public static class MailDraftBuilder
{
    /// <summary>許容幅（±15%）。</summary>
    public const double Tolerance = 0.15;

    /// <summary>メールのカテゴリと対応の占的。</summary>
    public static readonly IReadOnlyList<CategoryOption> Categories = new[]
    {
        new CategoryOption("general", "総合（現在の占的）", null),
        new CategoryOption("love", "恋愛・結婚", Purpose.Love),
        new CategoryOption("work", "仕事・転職", Purpose.Work),
        new CategoryOption("health", "健康", Purpose.HealthSelf),
        new CategoryOption("money", "金運・商売", Purpose.Money)
    };

    /// <summary>カテゴリ解決（保存された id から選び直して文面を作る用）。</summary>
    public static CategoryOption ResolveCategory(string categoryId)
        => Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories[0];

    /// <summary>結果画面から渡ってくる文字列をカテゴリに解釈する。
    ///   <see cref="CategoryOption.Id"/>（love／work／money／health／general）と自由カテゴリ名（恋愛・仕事・金運・体調など）の双方を
    ///   受け、解釈できない値は総合に落とす（例外を出さない）。</summary>
    public static CategoryOption ResolveCategoryFromLoose(string? text)
    {
        // Null, empty or blank input goes to general rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return Categories[0];
        var key = text.Trim();
        // An exact id match, ignoring case, wins before any label matching.
        if (Categories.FirstOrDefault(c => c.Id.Equals(key, StringComparison.OrdinalIgnoreCase)) is { } byId)
            return byId;
        // Containment is tested both ways, so "恋愛" matches the label "恋愛・結婚". General is excluded,
        // and the first match in list order is returned.
        if (Categories.FirstOrDefault(c =>
                c.Id != "general" && (c.Label.Contains(key, StringComparison.Ordinal) || key.Contains(c.Label, StringComparison.Ordinal))) is { } byLabel)
            return byLabel;
        // Catches words that appear in no label, such as "病気" or "体調", which do not occur in "健康".
        return key switch
        {
            "結婚" or "恋愛" => Categories.First(c => c.Id == "love"),
            "転職" or "仕事" => Categories.First(c => c.Id == "work"),
            "お金" or "金運" or "商売" => Categories.First(c => c.Id == "money"),
            "病気" or "体調" => Categories.First(c => c.Id == "health"),
            _ => Categories[0]
        };
    }

    public sealed record CategoryOption(string Id, string Label, Purpose? Purpose);

    public sealed record MailDraftResult(string Text, int CharCount, int TargetChars, int LowerBound,
        int UpperBound, IReadOnlyList<string> UsedHeadings)
    {
        /// <summary>許容幅の内にあるか（{0.85×目標 … 1.15×目標}）。</summary>
        public bool WithinBounds => CharCount >= LowerBound && CharCount <= UpperBound;
    }

    /// <summary>1見出し＝1塊（見出し付き・文頭から削らない単位）。</summary>
    internal sealed record Unit(int Order, string Heading, string Text, int Priority);

    /// <summary>文面を組み立てる。<paramref name="readingText"/> は新エンジンの読解文（<c>【見出し】</c> で塊）。</summary>
    public static MailDraftResult Build(string readingText, string categoryId, int targetChars)
    {
        // カテゴリは現状、見出し側が内容で文願を持つため重み付けに使わない（句は見出しの内容が運ぶ）
        _ = ResolveCategory(categoryId);
        // Targets below 200 are raised to 200. For a target of 1000, lower is 850 and upper is
        // 1150.
        targetChars = Math.Max(200, targetChars);
        var lower = (int)Math.Floor(targetChars * (1 - Tolerance));
        var upper = (int)Math.Ceiling(targetChars * (1 + Tolerance));

        var units = Split(readingText ?? "");
        var chosen = new SortedDictionary<int, Unit>();

        // 見出しごとの塊を、優先度順（同順位は文中での初出順）に目標に届くまで積む
        foreach (var unit in units.OrderBy(u => u.Priority).ThenBy(u => u.Order))
        {
            // Stops once the target is reached. The last piece added may overshoot the target, but
            // only up to upper.
            if (Length() >= targetChars) break;
            chosen[unit.Order] = unit;
            if (Length() > upper)
            {
                // A piece that pushes past upper is dropped and the loop goes on, so a later,
                // shorter piece can still fit.
                chosen.Remove(unit.Order);
                // Only when nothing has been chosen yet is the oversized piece shortened to fit
                // instead of being skipped.
                if (chosen.Count == 0)
                {
                    // 1 見出しだけで upper を超えるときは文単位で削って収める
                    var truncated = Truncate(unit, upper);
                    chosen[unit.Order] = truncated;
                    break;
                }
            }
        }

        // 見出しだけで文字数に足りないときは、残りの塊を優先度順に補う（入り切らない分は文単位で切る）
        if (Length() < lower)
        {
            foreach (var unit in units.Where(u => !chosen.ContainsKey(u.Order)).OrderBy(u => u.Priority).ThenBy(u => u.Order))
            {
                // Reserves the heading plus 3 characters for the "\n\n" and "\n" that Compose adds
                // before a new heading. For a piece under an already-present heading, only "\n" is
                // added, so this estimate errs short.
                var room = upper - Length() - unit.Heading.Length - 3;
                if (room < 30) break;
                // The text is cut to room, then pulled back to the last "。". If there is no "。",
                // the hard cut stands.
                var text = unit.Text.Length <= room ? unit.Text : unit.Text[..room];
                var lastStop = text.LastIndexOf('。');
                if (unit.Text.Length > room) text = lastStop >= 0 ? text[..(lastStop + 1)] : text;
                chosen[unit.Order] = unit with { Text = text };
                // An overshoot removes the piece and tries the next one. Reaching lower ends the
                // fill.
                if (Length() > upper) chosen.Remove(unit.Order);
                else if (Length() >= lower) break;
            }
        }

        var result = Compose(chosen.Values);
        return new MailDraftResult(result, result.Length, targetChars, lower, upper,
            chosen.Values.Select(u => u.Heading).Distinct().ToList());

        // Measures the fully composed text, so headings and separators count toward every bound
        // check.
        int Length() => Compose(chosen.Values).Length;
    }

    internal static string Compose(IEnumerable<Unit> units)
    {
        var sb = new System.Text.StringBuilder();
        string? lastHeading = null;
        foreach (var u in units)
        {
            // Since units arrive in reading order, consecutive pieces of one section share a
            // single heading, even when pieces between them were skipped.
            if (u.Heading != lastHeading)
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(u.Heading).Append('\n');
                lastHeading = u.Heading;
            }
            else sb.Append('\n');
            sb.Append(u.Text);
        }
        return sb.ToString();
    }

    private static Unit Truncate(Unit unit, int upperBound)
    {
        // Leaves room for the heading and its newline, with a floor of 20. With upper 1150 and an
        // 8-character heading, room is 1141.
        var room = Math.Max(20, upperBound - unit.Heading.Length - 1);
        if (unit.Text.Length <= room) return unit;
        var head = unit.Text[..room];
        var lastStop = head.LastIndexOf('。');
        return unit with { Text = lastStop >= 0 ? head[..(lastStop + 1)] : head };
    }

    /// <summary>読解文を見出し単位（小見出し「■」・箇条書き「- 」単位でさらに細かく割る）に砕き、重みを付ける。</summary>
    internal static List<Unit> Split(string readingText)
    {
        var units = new List<Unit>();
        var order = 0;
        foreach (var (heading, body) in ReadingTextSections.Split(readingText))
        {
            if (string.IsNullOrWhiteSpace(body)) continue;
            // The brackets are stripped only for the priority lookup; each unit keeps the heading
            // as written.
            var name = heading.Trim().Trim('【', '】');
            var priority = PriorityOf(name);

            // 章の中の「■ 小見出し」、および「- 」で始まる箇条書きを独立した読み手の塊に
            foreach (var piece in Pieces(body))
                units.Add(new Unit(order++, heading, piece, priority));
        }
        return units;
    }

    private static IEnumerable<string> Pieces(string body)
    {
        // Line endings are normalised first, so "\r\n" input splits the same way as "\n".
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var current = new System.Text.StringBuilder();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A "■" or "- " line closes the current piece and starts a new one.
            var starts = line.StartsWith('■') || line.StartsWith("- ", StringComparison.Ordinal);
            if (starts && current.Length > 0)
            {
                yield return current.ToString().Trim();
                current.Clear();
            }
            // Blank lines before a piece's first text are skipped, while blank lines inside a
            // piece are kept.
            if (line.Length > 0 || current.Length > 0) current.Append(line).Append('\n');
        }
        if (current.Length > 0) yield return current.ToString().Trim();
    }

    /// <summary>見出し名による塊の優先度（小さいほど先に採る）。
    ///   占的別の鑑定と総括を先に、注意書きを最後にする。</summary>
    private static int PriorityOf(string headingName)
        => headingName switch
        {
            // 占的別の鑑定（幹）を、総合の序列より上に
            "占的別の鑑定" => 0,
            "総合所見" => 1,
            "用神と世爻の深読み" => 2,
            "用神体系の深読み" => 3,
            "本卦の深読み" => 4,
            "動変の読み" => 5,
            "動変の深読み" => 6,
            "世応関係の深読み" => 7,
            "卦の形の読み" => 8,
            "卦の形の深読み" => 9,
            "六獣の深読み" => 10,
            "応期の見方" => 11,
            "応期の深読み" => 12,
            "ご利用にあたって" => 99,
            _ => 20
        };
}
