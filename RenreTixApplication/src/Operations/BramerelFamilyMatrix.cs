/*
 * Picks up to six recently registered distinct customers and builds a compatibility reading for
 * every unordered pair among them. SelectRecent drops blank names, orders customers newest first
 * and keeps one entry per customer ID. Build then makes a seed for each pair from the two sorted
 * IDs and the date. It passes that seed to the composer through a Coin cast request. From the
 * resulting document it takes the family and total scores, the theme scores and a formatted
 * hexagram line.
 */
using RenreTix.Core.Domain;
using FortuneKit.Domain;
using RenreTix.Application.Compatibility;
using RenreTix.Application.Readings;
using RenreTix.Text;
using RenreTix.Rulesets;

namespace RenreTix.Application.Operations;

public sealed record BramerelFamilyThemeScore(string Label, int Score, string Band);

public sealed record BramerelFamilyPair(
    int IndexA,
    int IndexB,
    string NameA,
    string NameB,
    string HexagramLine,
    string ShiYingLabel,
    string ShiYingText,
    string BranchText,
    int FamilyScore,
    string FamilyBand,
    int TotalScore,
    IReadOnlyList<BramerelFamilyThemeScore> Scores,
    string FamilyIntro);

public sealed record BramerelFamilyMatrixContent(
    DateTime Moment,
    string ProfileName,
    IReadOnlyList<BramerelFamilyMember> Members,
    IReadOnlyList<BramerelFamilyPair> Pairs);

public static class BramerelFamilySelector
{
    public const int MinCount = 2;
    public const int MaxCount = 6;
    public const int DefaultCount = 6;

    public static int ClampCount(int count)
        => Math.Clamp(count, MinCount, MaxCount);

    public static IReadOnlyList<BramerelFamilyMember> SelectRecent(
        IEnumerable<(string CustomerId, string Name, Gender Gender, DateTimeOffset CreatedAtJst)> customers,
        int count)
    {
        // The set is filled while the query runs, so only the first (newest) row for each customer
        // ID passes; ToList runs the query once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return customers
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .OrderByDescending(c => c.CreatedAtJst)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .Where(c => seen.Add(c.CustomerId))
            .Take(ClampCount(count))
            .Select(c => new BramerelFamilyMember(c.CustomerId, c.Name.Trim(), c.Gender))
            .ToList();
    }
}

public static class BramerelFamilyMatrixBuilder
{
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    public static BramerelFamilyMatrixContent Build(
        IReadOnlyList<BramerelFamilyMember> members,
        DateTime moment,
        RulesetProfile profile,
        IBramerelCompatibilityComposer composer)
    {
        var pairs = new List<BramerelFamilyPair>();
        // Only pairs with ia < ib are built, so n members give n(n-1)/2 pairs: 6 give 15, and 0 or
        // 1 give none.
        for (var ia = 0; ia < members.Count; ia++)
        for (var ib = ia + 1; ib < members.Count; ib++)
        {
            var a = members[ia];
            var b = members[ib];
            // Sorting the IDs gives the same seed whichever order the two members arrive in.
            var orderedIds = new[] { a.CustomerId, b.CustomerId }
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray();
            // Only the date part of moment goes into the seed, so a pair gets the same reading all
            // day and a new one the next day.
            var seed = BramerelSeed.Stable($"family|{orderedIds[0]}|{orderedIds[1]}|{moment:yyyyMMdd}");

            var cast = new CastRequest(
                Method: CastMethod.Coin,
                Question: null,
                Theme: null,
                Seed: seed,
                ManualLines: null,
                CastAt: new DateTimeOffset(moment, JstOffset));

            var document = composer.Compose(new BramerelCompatibilityRequest(
                new BramerelCompatibilityPerson(a.DisplayName, a.CustomerId, a.Gender),
                new BramerelCompatibilityPerson(b.DisplayName, b.CustomerId, b.Gender),
                moment,
                profile,
                Question: "",
                Cast: null,
                CastRequest: cast));

            // If there is no matching theme key, the first score is used; First throws if Scores
            // is empty.
            var fam = document.Scores.FirstOrDefault(s => s.ThemeKey == "family") ?? document.Scores.First();
            var total = document.Scores.FirstOrDefault(s => s.ThemeKey == "total") ?? document.Scores.First();
            var h = document.Hexagram;
            var hexagramLine = $"{h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）"
                + (h.ChangedName is null ? "　静卦" : " → " + h.ChangedName);

            pairs.Add(new BramerelFamilyPair(
                ia, ib,
                a.DisplayName, b.DisplayName,
                hexagramLine,
                document.ShiYingLabel, document.ShiYingText, document.BranchText,
                fam.Score, fam.BandLabel,
                total.Score,
                document.Scores.Select(s => new BramerelFamilyThemeScore(s.ThemeLabel, s.Score, s.BandLabel)).ToList(),
                fam.IntroText));
        }

        return new BramerelFamilyMatrixContent(moment, profile.DisplayName, members, pairs);
    }
}
