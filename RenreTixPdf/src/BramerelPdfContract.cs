/*
 * Shared constants for the tool's PDFs: chart slot indices, the '|' field separator, Japanese
 * group and heading labels, and the expected field counts for the groups that define one.
 */
namespace RenreTix.Pdf;

public static class BramerelPdfContract
{
    /// <summary>
    /// Chart indices run from 0 to 4 with no gaps, and ChartCount is one past the last, so adding a
    /// chart means taking the next index and raising ChartCount by one.
    /// </summary>
    public const int ChartSixLines = 0;
    public const int ChartGauge = 1;
    public const int ChartTiming = 2;
    public const int ChartCompatibility = 3;
    public const int ChartCycle = 4;
    public const int ChartCount = 5;
    /// <summary>
    /// Single character placed between the fields of a group record; each *FieldCount constant sits
    /// beside its group's name and gives that group's field total, e.g. 9 for the six-line table.
    /// </summary>
    public const char FieldSeparator = '|';
    public const string GroupHeader = "暦ヘッダ";
    public const string GroupHexagram = "卦の概要";
    public const string GroupLines = "六爻表";
    public const int LinesFieldCount = 9;
    public const string GroupChanged = "変卦表";
    public const int ChangedFieldCount = 7;
    public const string GroupYong = "用神体系";
    public const string GroupYongBasis = "用神選定根拠";
    public const string GroupStrength = "用神の力";
    public const int StrengthFieldCount = 4;
    public const string GroupMovement = "動変";
    public const string GroupShape = "卦の形";
    public const string GroupBeast = "六獣断";
    public const string GroupTiming = "応期候補";
    public const int TimingFieldCount = 4;
    public const string GroupHidden = "伏神";
    public const string GroupFortuneYear = "年筮";
    public const int FortuneYearFieldCount = 3;
    public const string GroupFortuneMonth = "月筮";
    public const int FortuneMonthFieldCount = 5;
    public const string GroupFortuneDay = "日運";
    public const string GroupCompatFacts = "相性";
    public const string GroupCompatRelation = "相性関係";
    public const string GroupCompatScore = "相性スコア";
    public const string HeadingPurpose = "占的別の鑑定";
    public const string HeadingMovement = "動変の読み";
    public const string HeadingShape = "卦の形の読み";
    public const string HeadingTiming = "応期の見方";
    public const string HeadingSummary = "総合所見";
    public const string HeadingNotes = "ご利用にあたって";
    public const string HeadingCompatTrend = "相性の傾向";
    public const string HeadingCompatThemes = "テーマ別の読み";
    public const string HeadingCompatSummary = "相性の総合所見";
    public const string NoFigureNote = "図版なし（画面から出力すると盤図が入ります）";
    public const string CompleteThemeMarker = "断易完全鑑定書";
    public const string GroupDerivation = "装卦の導出";
    public const string GroupLineReading = "六爻の読み";
    public const int LineReadingFieldCount = 6;
}
