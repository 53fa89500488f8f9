/*
 * Builds the text content of social-media cards. Each card has a title, a headline, a subtitle,
 * label/value rows, an explanation and the shared footnote. The two calendar cards read day labels
 * from BramerelToolLabels.DayOf, for one date or for seven consecutive dates. The hexagram and
 * key-relative cards go through ComposeDaily, which casts with a seed taken only from the date.
 * BuildTodayYong composes one reading per entry in YongPurposes and reuses the Fortune reading for
 * the header and the Fortune row.
 */
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;

namespace RenreTix.Application.Operations;

public static class BramerelSnsContentBuilder {
    /// <summary>
    /// A fixed +9 hours with no daylight-saving shift; it is attached to the noon moment of each
    /// daily reading.
    /// </summary>
    static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    const string Footnote = "※ 傾向を読むための目安です。ご自身の状況を優先してお過ごしください。";

    public static SnsCardContent BuildTodayDay( DateOnly date, IBramerelCalendar calendar, BramerelMasters masters ) {
        var day = BramerelToolLabels.DayOf( date, calendar, masters );
        var rows = new List<(string Label, string Value)> {
            ( "日辰", $"{day.DayPillar}日" ),
            ( "旬", day.XunLabel ),
            ( "旬空", day.XunKong ),
            ( "月建", day.MonthBranch ),
        };
        // The row is added only when the term note is non-empty, so a day without a term change
        // gets exactly four rows.
        if ( day.TermNote.Length > 0 ) rows.Add( ( "節入り", day.TermNote ) );
        return new SnsCardContent(
            $"{date:yyyy年M月d日}（{BramerelToolLabels.Weekday( date )}）の日辰",
            day.DayPillar.ToString(),
            day.XunLabel + "　旬空 " + day.XunKong,
            rows,
            "日辰は日の干支、旬空は属する旬（十日）に含まれない2つの地支です。断易では、立卦の日の日辰と旬空が爻の旺衰を測る基準になります。",
            Footnote );
    }

    /// <summary>
    /// weekStart is not moved to any particular weekday. The rows run from weekStart through
    /// weekStart+6, so a start of 3/2 gives rows 3/2 to 3/8 and the subtitle "3/2〜3/8".
    /// </summary>
    public static SnsCardContent BuildWeekDay( DateOnly weekStart, IBramerelCalendar calendar, BramerelMasters masters ) {
        var rows = new List<(string Label, string Value)>( );
        for ( var i = 0; i < 7; i++ ) {
            var d = weekStart.AddDays( i );
            var day = BramerelToolLabels.DayOf( d, calendar, masters );
            rows.Add( ( $"{d:M/d}（{BramerelToolLabels.Weekday( d )}）", $"{day.DayPillar}日　旬空 {day.XunKong}" ) );
        }
        return new SnsCardContent(
            "今週の日辰・旬空",
            $"{weekStart:M/d}〜{weekStart.AddDays( 6 ):M/d}",
            "日辰と旬空の一覧",
            rows,
            "旬空は十日ごとに切り替わります。旬の切れ目の日は、旬空の2支が入れ替わります。",
            Footnote );
    }

    /// <summary>
    /// This order is the row order of the key-relative card, and it must contain Purpose.Fortune
    /// for BuildTodayYong to reuse the general reading.
    /// </summary>
    public static readonly IReadOnlyList<Purpose> YongPurposes = new[] {
        Purpose.Fortune, Purpose.Money, Purpose.Work, Purpose.Love,
        Purpose.Contract, Purpose.Exam, Purpose.HealthSelf, Purpose.Travel, Purpose.Lawsuit,
    };

    /// <summary>
    /// Only the purpose changes between calls for the same date. The moment, the seed and the cast
    /// request are the same every time, so the result depends on nothing but date and purpose.
    /// </summary>
    static Readings.BramerelReadingDocument ComposeDaily( DateOnly date, Purpose purpose, Readings.BramerelReadingComposer composer ) {
        // Fixing the time at 12:00 keeps the clock time of the call out of the reading; with
        // JstOffset, the moment becomes noon JST of the given date.
        var noon = date.ToDateTime( new TimeOnly( 12, 0 ) );
        // The key is "sns|" followed by the date as yyyyMMdd, so every call for one date produces
        // the same seed.
        var seed = BramerelSeed.Stable( $"sns|{date:yyyyMMdd}" );
        var cast = new CastRequest( CastMethod.Coin, null, null, seed, null, new DateTimeOffset( noon, JstOffset ) );
        return composer.Compose( new Readings.BramerelReadingRequest(
            "SNS", null, FortuneKit.Domain.Gender.Unknown, "", purpose, noon, RulesetProfilePresets.SeishuZosan, null, cast ) );
    }

    public static SnsCardContent BuildTodayHexagram( DateOnly date, Readings.BramerelReadingComposer composer ) {
        var doc = ComposeDaily( date, Purpose.Fortune, composer );
        var hx = doc.Hexagram;
        var rows = new List<(string Label, string Value)>( ) {
            ( "宮・卦次", hx.PalaceName + "・" + hx.GenerationLabel ),
            ( "変卦", hx.ChangedName ?? "なし（静卦）" ),
            ( "動爻", hx.MovingLabel ),
            ( "世応", "世＝" + Readings.RationaleLabels.PosLabel( hx.ShiPos ) + "　応＝" + Readings.RationaleLabels.PosLabel( hx.YingPos ) ),
        };
        // The 六合 flag is checked first, so if both flags are set only 六合卦 is shown; if neither is
        // set, no shape row is added.
        if ( hx.IsLiuHe ) rows.Add( ( "卦の形", "六合卦" ) );
        else if ( hx.IsLiuChong ) rows.Add( ( "卦の形", "六冲卦" ) );
        return new SnsCardContent(
            $"{date:yyyy年M月d日}の一卦",
            hx.PrimaryName,
            $"第{hx.PrimaryNo}卦　{hx.PalaceName}",
            rows,
            "三枚銅貨法を、日付から決まる再現用の乱数で投げた卦です。同じ日なら同じ卦になります。",
            Footnote );
    }

    public static SnsCardContent BuildTodayYong( DateOnly date, Readings.BramerelReadingComposer composer ) {
        var generalDoc = ComposeDaily( date, Purpose.Fortune, composer );
        var hx = generalDoc.Hexagram;
        var rows = new List<(string Label, string Value)>( );
        foreach ( var purpose in YongPurposes ) {
            // The Fortune row reuses the reading already composed; each of the other eight
            // purposes costs one more Compose call.
            var doc = purpose == Purpose.Fortune ? generalDoc : ComposeDaily( date, purpose, composer );
            var yong = doc.YongShen;
            // Only the first yong candidate is shown, even when several exist.
            var first = yong.Yong.FirstOrDefault( );
            string value;
            if ( yong.UsesShi ) {
                // ShiPos is 1-based and Lines starts at the first line, hence the -1.
                value = "世爻（" + doc.Lines[doc.Hexagram.ShiPos - 1].Relative + "）";
            } else if ( first is null ) {
                // When there is no candidate, the relative is marked as not present.
                value = yong.YongRelative + "（不現）";
            } else {
                value = $"{first.Relative}　{first.PosLabel}{(first.IsHidden ? "の伏神" : "")}・{first.Level3Label}";
            }
            rows.Add( ( Readings.RationaleLabels.PurposeLabel( purpose ), value ) );
        }
        return new SnsCardContent(
            $"{date:yyyy年M月d日}の用神早見",
            hx.PrimaryName,
            "占的ごとの用神（同じ卦で見た場合）",
            rows,
            "同じ卦でも、占的によって用神にする六親が変わります。右側は用神の爻位と旺衰（月令）です。",
            Footnote );
    }
}
