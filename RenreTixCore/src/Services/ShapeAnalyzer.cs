/*
 * Builds a GuaShape from a cast by comparing the primary and changed hexagrams trigram by trigram,
 * classifying how their clash and harmony status moves, counting moving lines and finding
 * three-branch combinations. The najia table supplies the branch at each trigram position for the
 * same-branch test. Moving branches from the original and changed lines, plus the month and day
 * branches, feed the combination search. Analyze is the only entry point, and its helpers only
 * read their inputs.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

internal static class ShapeAnalyzer
{
	/// <summary>
	/// Entry order fixes the order of combinations in the result.
	/// </summary>
	private static readonly (Element El, Branch[] Members)[] Combos =
	[
		(Element.Water, [Branch.Shen, Branch.Zi, Branch.Chen]),
		(Element.Metal, [Branch.Si, Branch.You, Branch.Chou]),
		(Element.Fire, [Branch.Yin, Branch.Wu, Branch.Xu]),
		(Element.Wood, [Branch.Hai, Branch.Mao, Branch.Wei]),
	];

	public static GuaShape Analyze(Hexagram primary, Hexagram? changed, IReadOnlyList<Line> lines, IReadOnlyList<ChangedLine>? changedLines, CalendarHeader header, INajiaTable najia)
	{
		var moving = lines.Where(l => l.IsMoving).ToList();
		// A null changedLines yields empty lists here rather than null.
		var movingHuaChong = changedLines?
			.Where(l => l.IsMoving && l.Relations.Contains(ChangeRelation.HuaChong))
			.Select(l => l.Pos)
			.ToList() ?? [];
		var movingFuYin = changedLines?
			.Where(l => l.IsMoving && l.Relations.Contains(ChangeRelation.FuYin))
			.Select(l => l.Pos)
			.ToList() ?? [];

		bool fanYinGua = false, fuYinGua = false;
		var transform = GuaTransform.None;
		// With no changed hexagram, both trigram flags stay false and transform stays None.
		if (changed is not null)
		{
			bool lowerDiffers = primary.Lower != changed.Lower;
			bool upperDiffers = primary.Upper != changed.Upper;

			// && binds tighter than ||, so each half is tested on its own and either half is
			// enough.
			fanYinGua = lowerDiffers && IsOpposite(primary.Lower, changed.Lower) || upperDiffers && IsOpposite(primary.Upper, changed.Upper);
			fuYinGua = lowerDiffers && SameBranches(najia, primary.Lower, changed.Lower, 1) ||
				upperDiffers && SameBranches(najia, primary.Upper, changed.Upper, 4);

			bool priIsChong = primary.IsLiuChong, priIsHe = primary.IsLiuHe;
			bool chgIsChong = changed.IsLiuChong, chgIsHe = changed.IsLiuHe;
			// The first matching arm wins, e.g. (true, false, false, true) gives ChongToHe and
			// (false, true, true, false) gives HeToChong.
			transform = (priIsChong, priIsHe, chgIsChong, chgIsHe) switch
			{
				(true, _, _, true) => GuaTransform.ChongToHe,
				(_, true, true, _) => GuaTransform.HeToChong,
				(_, true, _, true) => GuaTransform.HeToHe,
				(true, _, true, _) => GuaTransform.ChongToChong,
				_ => GuaTransform.None,
			};
		}

		return new GuaShape(
			fanYinGua, fuYinGua,
			movingHuaChong, movingFuYin,
			DuFa: moving.Count == 1, DuFaPos: moving.Count == 1 ? moving[0].Pos : null,
			DuJing: moving.Count == 5, DuJingPos: moving.Count == 5 ? lines.Single(l => !l.IsMoving).Pos : null,
			transform,
			SanHe(moving, changedLines, header),
			moving.Count
		);
	}

	internal static bool IsOpposite(Trigram a, Trigram b)
	{
		static int Group(Trigram t) => t switch
		{
			Trigram.Qian or Trigram.Xun => 1,
			Trigram.Kan or Trigram.Li => 2,
			Trigram.Kun or Trigram.Gen => 3,
			_ => 4,
		};
		// Identical trigrams are never opposite; any trigram not named above falls into group 4.
		return a != b && Group(a) == Group(b);
	}

	private static bool SameBranches(INajiaTable najia, Trigram a, Trigram b, int firstPos)
	{
		if (a == b) return false;
		for (int offset = 0; offset < 3; offset++)
		{
			if (najia.Get(a, firstPos + offset).Branch != najia.Get(b, firstPos + offset).Branch)
				return false;
		}
		return true;
	}

	private static IReadOnlyList<TripleCombo> SanHe(List<Line> moving, IReadOnlyList<ChangedLine>? changedLines, CalendarHeader header)
	{
		// A set, so a branch moving on several lines counts once.
		var movingBranches = new HashSet<Branch>(moving.Select(l => l.Branch));
		if (changedLines is not null)
		{
			foreach (var cl in changedLines.Where(l => l.IsMoving)) movingBranches.Add(cl.Branch);
		}
		// Month and day branches join only the expanded set, not movingBranches.
		var expanded = new HashSet<Branch>(movingBranches) { header.MonthBranch, header.DayBranch };
		var result = new List<TripleCombo>();
		foreach (var (el, members) in Combos)
		{
			var present = members.Where(expanded.Contains).ToList();
			// Month and day alone never produce a combination; at least one present member must
			// come from a moving line.
			if (!present.Any(movingBranches.Contains)) continue;
			if (present.Count == 3) result.Add(new TripleCombo(el, members, present, null, true));
			else if (present.Count == 2) result.Add(new TripleCombo(el, members, present, members.Single(b => !present.Contains(b)), false));
		}
		return result;
	}
}
