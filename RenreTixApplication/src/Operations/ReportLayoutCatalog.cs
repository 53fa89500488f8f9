using System.Linq;

namespace RenreTix.Application.Operations;

/// <summary>帖内の章の表示設定（表示順・さほど項目の内容は変わらないので、表示 ON/OFF のみ）。</summary>
public static class ReportLayoutCatalog
{
    /// <summary>標準帖・完全帖の既定設定。カタログの順・すべて表示。</summary>
    public static ReportLayoutSettings CreateDefault()
        => new(
            StandardChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
            CompleteChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
            "", "");

    /// <summary>標準帖の章カタログ（既定の表示順）。</summary>
    public static IReadOnlyList<ReportChapterInfo> StandardChapters { get; } =
    [
        new ReportChapterInfo("calendar", "暦と卦の概要", "立卦の日時・干支・月建・日辰・旬空・節入りと採用した流派"),
        new ReportChapterInfo("board", "六爻盤", "本卦と変卦の六爻の配置"),
        new ReportChapterInfo("lines", "六爻表", "爻位・陰陽・動変・納甲干支・六親・世応・六獣・伏神と空破暗動"),
        new ReportChapterInfo("yong", "用神体系", "用神・原神・忌神・仇神と選定の根拠"),
        new ReportChapterInfo("strength", "用神の力", "用神と世爻の旺衰（旺・平・弱と月令）"),
        new ReportChapterInfo("yong-cycle", "六親生剋サイクル図",
            "五行環に用神・原神・忌神・仇神を配し、相生・相剋の矢印と旺衰を重ねた図（プロプレミアム限定）"),
        new ReportChapterInfo("movement", "動変", "動爻がどの爻へ変じ、どう作用するか"),
        new ReportChapterInfo("shape-beast", "卦の形・六獣", "独発・独静・三合などの形と六獣の断"),
        new ReportChapterInfo("timing", "応期", "候補となる日・月と、直近60日のカレンダー"),
        new ReportChapterInfo("purpose", "占的別の鑑定", "お尋ねの内容に合わせた鑑定文"),
        new ReportChapterInfo("deep-dive", "深読み解説", "プレミアム解説文庫による、本卦・用神・六獣・動変・卦の形の深い読み筋"),
        new ReportChapterInfo("domain-reading", "六爻位×人生領域",
            "総合・恋愛・仕事・金運・健康の各領域で、六爻の各位が用神・原神・忌神・仇神のどれにあたるか（プロプレミアム限定）"),
        new ReportChapterInfo("complete-guide", "六親・六獣・卦の形の完全ガイド",
            "六親5・六獣6の全件ガイドと、この卦に現れた卦の形のみの深掘り（プロプレミアム限定）"),
    ];

    /// <summary>完全帖の章カタログ（既定の表示順）。</summary>
    public static IReadOnlyList<ReportChapterInfo> CompleteChapters { get; } =
    [
        new ReportChapterInfo("cast-basis", "装卦の全根拠", "暦・宮と卦次・世応・動爻・旬空・六獣の起点・伏神の導出"),
        new ReportChapterInfo("board-lines", "六爻盤と六爻表", "本卦・変卦の六爻の配置と、納甲干支・六親・世応・六獣・伏神・空破暗動の表"),
        new ReportChapterInfo("line-reading", "六爻全爻の読み", "各爻の六親×旺衰×動静と、その組合せの鑑定文"),
        new ReportChapterInfo("yong-system", "用神体系と用神の力", "用神・原神・忌神・仇神、選定根拠と旺衰の根拠要素"),
        new ReportChapterInfo("yong-cycle", "六親生剋サイクル図",
            "五行環に用神・原神・忌神・仇神を配し、相生・相剋の矢印と旺衰を重ねた図（プロプレミアム限定）"),
        new ReportChapterInfo("movement", "動変の詳細", "動爻の変化（回頭生・回頭剋・進神・退神など）と読み"),
        new ReportChapterInfo("shape", "卦の形と六獣", "独発・独静・三合・六合/六冲などの形と、用神・世爻に臨む六獣"),
        new ReportChapterInfo("timing-all", "応期候補の全一覧", "応期の候補日・候補月のすべてと60日カレンダー"),
        new ReportChapterInfo("year-fortune", "年筮（12か月）", "月建が世爻・用神に及ぼす旺衰の1年分"),
        new ReportChapterInfo("purpose-reading", "占的別の読み", "お尋ねの内容に合わせた鑑定文と総合所見"),
        new ReportChapterInfo("domain-reading", "六爻位×人生領域",
            "総合・恋愛・仕事・金運・健康の各領域で、六爻の各位が用神・原神・忌神・仇神のどれにあたるか（プロプレミアム限定）"),
        new ReportChapterInfo("complete-guide", "六親・六獣・卦の形の完全ガイド",
            "六親5・六獣6の全件ガイドと、この卦に現れた卦の形のみの深掘り（プロプレミアム限定）"),
    ];
}
