/*
 * Loads three embedded CSV tables when each object is built and serves them as lookups. Purpose
 * rules and helper roles are keyed by enum, change kinds by an ordered branch pair, and timing
 * rules stay a flat list of raw strings. Each table reads its whole file in an internal
 * constructor, so a bad or duplicate row fails construction rather than a later lookup.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed class YongShenTable : IYongShenTable
{
	private readonly Dictionary<Purpose, YongShenRule> _rules = [];
	private readonly Dictionary<Relative, YongRoles> _roles = [];

	internal YongShenTable()
	{
		foreach (var row in EmbeddedCsv.ReadRows("yongshen.csv"))
		{
			var purpose = Enum.Parse<Purpose>(row["purpose_id"]);
			// Any mode other than the three listed throws, so one bad row stops the whole table
			// from loading.
			var mode = row["mode"] switch
			{
				"SHI" => YongMode.Shi,
				"RELATIVE" => YongMode.Relative,
				"GENDER" => YongMode.Gender,
				var m => throw new FormatException($"yongshen.csv の mode が不正です: {m}"),
			};
			// An empty relative cell gives null, which suits rules whose mode needs no relative.
			var relative = row["relative"].Length > 0 ? BramerelGlyphs.ParseRelative(row["relative"]) : (Relative?)null;
			// A blank relative_female falls back to relative, so a row with only relative filled
			// uses the same relative for both genders.
			var relativeFemale = row["relative_female"].Length > 0 ? BramerelGlyphs.ParseRelative(row["relative_female"]) : relative;
			// Dictionary.Add throws on a repeated purpose_id instead of silently overwriting it.
			_rules.Add(purpose, new YongShenRule(purpose, row["label"], mode, relative, relativeFemale, row["aux"]));
		}
		foreach (var row in EmbeddedCsv.ReadRows("roles.csv"))
		{
			var yong = BramerelGlyphs.ParseRelative(row["yong"]);
			_roles.Add(yong, new YongRoles(yong, BramerelGlyphs.ParseRelative(row["yuan"]), BramerelGlyphs.ParseRelative(row["ji"]), BramerelGlyphs.ParseRelative(row["chou"])));
		}
	}

	public IReadOnlyCollection<YongShenRule> Rules => _rules.Values;
	public IReadOnlyCollection<YongRoles> AllRoles => _roles.Values;
	/// <summary>
	/// The indexer throws KeyNotFoundException for a purpose or relative with no CSV row.
	/// </summary>
	public YongShenRule Rule(Purpose purpose) => _rules[purpose];
	public YongRoles Roles(Relative yong) => _roles[yong];
}

public sealed class JinshinTable
{
	private readonly Dictionary<(Branch From, Branch To), (ChangeRelation Kind, bool InS2)> _map = [];

	internal JinshinTable()
	{
		foreach (var row in EmbeddedCsv.ReadRows("jinshin.csv"))
		{
			// Every kind other than the exact text "JIN" becomes TuiShen, including blanks.
			var kind = row["kind"] == "JIN" ? ChangeRelation.JinShen : ChangeRelation.TuiShen;
			// The key is ordered, so (from, to) and (to, from) are separate entries, and in_s2 is
			// true only for the exact text "1".
			_map.Add((BramerelGlyphs.ParseBranch(row["from"]), BramerelGlyphs.ParseBranch(row["to"])), (kind, row["in_s2"] == "1"));
		}
	}

	public int Count => _map.Count;
	public IEnumerable<(Branch From, Branch To, ChangeRelation Kind, bool InS2)> Rows => _map.Select(kv => (kv.Key.From, kv.Key.To, kv.Value.Kind, kv.Value.InS2));

	/// <summary>進神／退神の種別。<paramref name="pairs"/> が S2Seven のとき in_s2 でない組は「なし」扱い（null）。</summary>
	public ChangeRelation? Kind(Branch from, Branch to, Rulesets.JinshinPairs pairs)
	{
		if (!_map.TryGetValue((from, to), out var entry)) return null;
		// Any ruleset other than S2Seven returns every listed pair's kind.
		if (pairs == Rulesets.JinshinPairs.S2Seven && !entry.InS2) return null;
		return entry.Kind;
	}
}

public sealed class YingqiRuleTable
{
	public List<YingqiRule> Rules { get; } = [];

	internal YingqiRuleTable()
	{
		foreach (var row in EmbeddedCsv.ReadRows("yingqi_rules.csv"))
		{
			// Columns are stored verbatim; nothing here parses or checks condition, kind or
			// target.
			Rules.Add(new YingqiRule(row["rule_id"], row["condition"], row["kind"], row["target"], row["source"]));
		}
	}
}

public sealed record YingqiRule(string RuleId, string Condition, string Kind, string Target, string Source);
