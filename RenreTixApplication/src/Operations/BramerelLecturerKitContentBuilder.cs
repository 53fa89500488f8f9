/*
 * Turns a composed reading into instructor-kit material: numbered steps, multiple-choice quizzes
 * and glossary FAQs. Steps come from a fixed table of eight tuples, whose application and result
 * texts are filled from the reading; a step is masked at every step for Intermediate and only at
 * BeginnerMaskedSteps otherwise. The quizzes share one seed derived from the reading's moment and
 * hexagram number. Each question adds its own offset, and Quiz uses the result both to pick
 * distractors from a pool and to shuffle the options. Intermediate receives all quizzes; any other
 * level receives the first four.
 */
using System.Globalization;
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Text;

namespace RenreTix.Application.Operations;

/// <summary>講師キットの本文（手順・練習問題）を立卦結果から組み立てる。例文のハードコードは持たない。</summary>
public static class BramerelLecturerKitContentBuilder {
    /// <summary>初級で先に隠す手順。1始まり。</summary>
    public static readonly IReadOnlyList<int> BeginnerMaskedSteps = new[] { 3, 4, 7 };

    /// <summary>
    /// The step number is the position in defs plus one, so reordering the table changes both the
    /// numbering and which steps BeginnerMaskedSteps hides.
    /// </summary>
    public static IReadOnlyList<LecturerKitStepDto> BuildSteps( BramerelReadingDocument doc, LecturerKitLevel level ) {
        var hx = doc.Hexagram;
        var chart = doc.Chart;
        var header = doc.Header;
        // 納甲手順の説明は爻位の上から順に並べる。
        var linesTopDown = doc.Lines.OrderByDescending( l => l.Pos ).ToList( );
        // table: (title, rule, application, result)
        var defs = new[] {
            ( Title: "立卦と筮数", Rule: "筮数は6＝老陰、7＝少陽、8＝少陰、9＝老陽です。老陽と老陰が動爻になります。",
                Application: doc.Cast.Method.Label( ) + "で初爻から上爻の順に筮数を得ます。6と9の爻が動爻です。",
                Result: "初爻から上爻：" + string.Join( "・", doc.Cast.Lines.Select( l => ( (int)l ).ToString( CultureInfo.InvariantCulture ) ) ) + "／動爻：" + hx.MovingLabel ),
            ( Title: "本卦", Rule: "初爻から上爻の陰陽を下から重ね、下卦（内卦）と上卦（外卦）の組合せから六十四卦の一つが決まります。",
                Application: $"陰陽の並びは{new string( doc.Lines.Select( l => l.YinYangLabel[0] ).ToArray( ) )}（初爻から）。下卦は{chart.PrimaryHexagram.Lower.Kanji( )}、上卦は{chart.PrimaryHexagram.Upper.Kanji( )}。",
                Result: $"{hx.PrimaryName}（第{hx.PrimaryNo}卦）" + (hx.ChangedName == null ? "・静卦" : "→変卦 " + hx.ChangedName) ),
            ( Title: "宮と卦次", Rule: "六十四卦は八つの宮に属し、各宮の中で本宮・一世〜五世・遊魂・帰魂の順に並びます。",
                Application: $"{hx.PrimaryName}は{hx.PalaceName}（五行は{chart.PrimaryHexagram.PalaceElement.Kanji( )}）に属する卦で、宮の中の位置は{hx.GenerationLabel}です。",
                Result: hx.PalaceName + "・" + hx.GenerationLabel ),
            ( Title: "世爻と応爻の位置", Rule: "卦次によって世爻の位置が決まり、応爻は世爻から三つ隣の爻にあたります。",
                Application: $"{hx.GenerationLabel}の卦なので世爻は{RationaleLabels.PosLabel( hx.ShiPos )}、そこから三つ隣の{RationaleLabels.PosLabel( hx.YingPos )}が応爻です。",
                Result: "世＝" + RationaleLabels.PosLabel( hx.ShiPos ) + "　応＝" + RationaleLabels.PosLabel( hx.YingPos ) ),
            ( Title: "納甲（各爻の干支）", Rule: "八経卦ごとの納甲表から、各爻に十干十二支が割り当てられます（内卦と外卦で別の表を引きます）。",
                Application: "下卦（内卦）の三爻と上卦（外卦）の三爻に、それぞれの納甲表の干支を上から順に当てはめます。",
                Result: string.Join( "　", linesTopDown.Select( l => l.PosLabel + " " + l.GanZhi ) ) ),
            ( Title: "六親", Rule: "宮の五行を基準に、各爻の地支の五行との関係から父母・兄弟・子孫・妻財・官鬼が決まります。",
                Application: $"{hx.PalaceName}の五行は{chart.PrimaryHexagram.PalaceElement.Kanji( )}。これを基準に各爻の地支の五行を見ます。",
                Result: string.Join( "　", linesTopDown.Select( l => $"{l.PosLabel} {l.Relative}（{l.BranchElement}）" ) ) ),
            ( Title: "月建・日辰・旬空", Rule: "月建は節入りで切り替わる月の地支、日辰は立卦の日の干支、旬空は日辰が属する旬に含まれない2つの地支です。",
                Application: $"立卦は{header.MomentJst:yyyy年M月d日 H時mm分}。直前の節入りは{header.SetsuName}（{header.SetsuAt:M月d日}）で、{header.DayBoundaryLabel}の日界で日辰を数えます。",
                Result: $"月建 {header.MonthBranch}月／日辰 {header.DayPillar}（{header.DayBranch}日）／旬空 {header.XunKong}" ),
            ( Title: "用神の選定", Rule: "占的ごとに用神とする六親が決まります（占的によっては世爻を用神にします）。用神を生じる六親が原神、剋す六親が忌神です。",
                Application: doc.YongShen.SelectionRationale.Count > 0 ? string.Join( " ", doc.YongShen.SelectionRationale.Take( 2 ) ) : "占的は「" + doc.YongShen.PurposeLabel + "」。",
                Result: doc.YongShen.Yong.Count > 0
                    ? $"用神：{doc.YongShen.Yong[0].Relative}（{doc.YongShen.Yong[0].PosLabel}{(doc.YongShen.Yong[0].IsHidden ? "の伏神" : "")}・{doc.YongShen.Yong[0].BranchElement}）"
                    : "用神：" + doc.YongShen.YongRelative + "（卦にも伏神にも現れません）" ),
        };
        return defs.Select( ( r, i ) => {
            var no = i + 1;
            // Every level other than Intermediate uses the beginner mask. For example, a beginner
            // sees steps 1, 2, 5, 6 and 8 unmasked, while an Intermediate kit masks all eight.
            var masked = (level == LecturerKitLevel.Intermediate) || BeginnerMaskedSteps.Contains( no );
            return new LecturerKitStepDto(
                no.ToString( CultureInfo.InvariantCulture ), r.Title, r.Rule, r.Application, r.Result, masked );
        } ).ToList( );
    }

    public static IReadOnlyList<LecturerKitQuizDto> BuildQuiz( BramerelReadingDocument doc, LecturerKitLevel level ) {
        var hx = doc.Hexagram;
        var chart = doc.Chart;
        var header = doc.Header;
        var m = header.MomentJst;
        // The date and hour are packed into decimal digits, and seven times the hexagram number is
        // added. For example, month 4, day 8 and hour 15 contribute 40815, and hexagram 3 adds 21.
        // The same moment and hexagram always give the same quiz.
        var seed = m.Year * 1_000_000 + m.Month * 10_000 + m.Day * 100 + m.Hour + hx.PrimaryNo * 7;
        var quiz = new List<LecturerKitQuizDto>( );
        // The distractor pool is every palace except the correct one.
        var palaceAll = new[] { "乾宮", "坤宮", "震宮", "巽宮", "坎宮", "離宮", "艮宮", "兌宮" };
        quiz.Add( Quiz( "1", hx.PrimaryName + "はどの宮に属する卦ですか？", hx.PalaceName, palaceAll.Where( p => p != hx.PalaceName ).ToList( ), seed + 1,
            $"{hx.PrimaryName}は{hx.PalaceName}の{hx.GenerationLabel}の卦です。" ) );
        // The six position labels are made from 1 through 6, the same range that ShiPos indexes.
        var posAll = Enumerable.Range( 1, 6 ).Select( RationaleLabels.PosLabel ).ToList( );
        var shiName = RationaleLabels.PosLabel( hx.ShiPos );
        quiz.Add( Quiz( "2", hx.PrimaryName + "（" + hx.GenerationLabel + "）の世爻はどの爻ですか？", shiName, posAll.Where( p => p != shiName ).ToList( ), seed + 2,
            $"{hx.GenerationLabel}の卦で、世爻は{shiName}、応爻は{RationaleLabels.PosLabel( hx.YingPos )}です。" ) );
        // ShiPos is 1-based, so the line is read at ShiPos-1.
        var shiLine = doc.Lines[hx.ShiPos - 1];
        quiz.Add( Quiz( "3", $"この卦の世爻（{shiName}・{shiLine.GanZhi}）の六親はどれですか？", shiLine.Relative, new[] { "父母", "兄弟", "子孫", "妻財", "官鬼" }.Where( r => r != shiLine.Relative ).ToList( ), seed + 3,
            $"{hx.PalaceName}の五行を基準に、{shiLine.BranchElement}の爻は{shiLine.Relative}になります。" ) );
        // These are the six possible void-branch pairs; the correct pair is removed, leaving five
        // candidates.
        var xunAll = new[] { "戌亥", "申酉", "午未", "辰巳", "寅卯", "子丑" };
        quiz.Add( Quiz( "4", "日辰が" + header.DayPillar + "のとき、旬空の2支はどれですか？", header.XunKong, xunAll.Where( s => s != header.XunKong ).ToList( ), seed + 4,
            header.DayPillar + "の属する旬に含まれない2支は" + header.XunKong + "です。" ) );
        // The twelve branches, each with 月 appended, so that they compare equal to
        // MonthBranch+"月".
        var monthAll = "子丑寅卯辰巳午未申酉戌亥".Select( c => c + "月" ).ToList( );
        quiz.Add( Quiz( "5", $"{m:yyyy年M月d日}の立卦で、月建はどれですか？", header.MonthBranch + "月", monthAll.Where( b => b != header.MonthBranch + "月" ).ToList( ), seed + 5,
            $"直前の節入りは{header.SetsuName}（{header.SetsuAt:M月d日}）で、月建は{header.MonthBranch}月です。" ) );
        var yong = doc.YongShen;
        quiz.Add( Quiz( "6", "占的「" + yong.PurposeLabel + "」で、この卦の用神にする六親はどれですか？", yong.YongRelative, new[] { "父母", "兄弟", "子孫", "妻財", "官鬼" }.Where( r => r != yong.YongRelative ).ToList( ), seed + 6,
            $"占的「{yong.PurposeLabel}」の用神は{yong.YongRelative}です。" ) );
        var first = doc.Lines[0];
        // The other lines' stems and branches are padded with five fixed pairs, de-duplicated, and
        // the answer is removed. The padding keeps the pool non-empty even when the other lines
        // repeat the first line's pair.
        var gzAll = doc.Lines.Skip( 1 ).Select( l => l.GanZhi ).Concat( new[] { "甲子", "丙寅", "戊辰", "庚午", "壬申" } ).Distinct( ).Where( g => g != first.GanZhi ).ToList( );
        quiz.Add( Quiz( "7", $"この卦の初爻（{hx.PalaceName}・{hx.PrimaryName}）の納甲の干支はどれですか？", first.GanZhi, gzAll, seed + 7,
            $"初爻の納甲は{first.GanZhi}（{first.BranchElement}）です。" ) );
        // A moving-line question needs at least one moving line; a static cast instead asks for
        // the primary hexagram.
        if ( hx.MovingPositions.Count > 0 ) {
            var answer = hx.MovingLabel;
            // A label is removed only when it matches the answer exactly, so a combination such as
            // "初爻・三爻" keeps all ten labels as distractors.
            var distract = new[] { "初爻", "二爻", "三爻", "四爻", "五爻", "上爻", "初爻・四爻", "二爻・五爻", "三爻・上爻", "二爻・三爻" }.Where( x => x != answer ).ToList( );
            quiz.Add( Quiz( "8", "筮数が" + string.Join( "・", doc.Cast.Lines.Select( l => (int)l ) ) + "（初爻から）のとき、動爻はどれですか？", answer, distract, seed + 8,
                "6と9の爻が動爻になります。この筮数では" + answer + "です。" ) );
        } else {
            var answer = hx.PrimaryName;
            // When the primary hexagram is not one of these six names, all six remain in the pool.
            var distract = new[] { "乾為天", "坤為地", "水雷屯", "山水蒙", "水天需", "天水訟" }.Where( x => x != answer ).ToList( );
            quiz.Add( Quiz( "8", "筮数が" + string.Join( "・", doc.Cast.Lines.Select( l => (int)l ) ) + "（初爻から）のとき、本卦はどれですか？", answer, distract, seed + 8,
                "動爻が無い静卦で、本卦は" + answer + "です。" ) );
        }
        // Numbers are reassigned from list position, so the number passed to Quiz is replaced.
        var numbered = quiz.Select( ( q, i ) => q with { No = (i + 1).ToString( CultureInfo.InvariantCulture ) } ).ToList( );
        return level == LecturerKitLevel.Intermediate ? numbered : numbered.Take( 4 ).ToList( );
    }

    /// <summary>
    /// Returns the first maxCount glossary entries in stored order. A count of zero or less gives
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<LecturerKitFaqDto> BuildFaq( BramerelTextRepository text, int maxCount = 14 ) =>
        text.Glossary.Take( maxCount ).Select( g => new LecturerKitFaqDto( "「" + g.Term + "」とは何ですか？", g.Meaning ) ).ToList( );

    static LecturerKitQuizDto Quiz( string no, string question, string correct, IReadOnlyList<string> pool, int seed, string explanation ) {
        var options = new List<(string Text, bool IsCorrect)> { (correct, true) };
        // An empty pool would make the modulo divide by zero, so start falls back to 0.
        var start = pool.Count == 0 ? 0 : Math.Abs( seed ) % pool.Count;
        // The loop walks the pool cyclically from start and takes at most three distractors,
        // skipping the correct text and repeats. For example, with seven palaces and seed 1, start
        // is 1 and it takes entries 1, 2 and 3. A pool with fewer than three usable entries yields
        // fewer than four options.
        for ( var i = 0; i < pool.Count && options.Count < 4; i++ ) {
            var cand = pool[(start + i) % pool.Count];
            if ( cand != correct && options.All( o => o.Text != cand ) ) options.Add( ( cand, false ) );
        }
        // This is a Fisher–Yates shuffle driven by the same seed, so the correct answer's place is
        // repeatable for a given seed.
        var rnd = new Random( seed );
        for ( var i = options.Count - 1; i > 0; i-- ) {
            var j = rnd.Next( i + 1 );
            (options[i], options[j]) = (options[j], options[i]);
        }
        // There are never more than four options, so these four labels always cover every index.
        string[] labels = { "①", "②", "③", "④" };
        var choices = options.Select( ( o, i ) => new LecturerKitQuizChoiceDto( labels[i], o.Text, o.IsCorrect ) ).ToList( );
        return new LecturerKitQuizDto( no, question, choices, correct, explanation );
    }
}
