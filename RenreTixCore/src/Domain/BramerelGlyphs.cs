/*
 * Converts between the integer-backed enums and their kanji or Japanese names. The Kanji
 * extensions index a character string or name array by the enum's integer value, and the Parse
 * methods reverse this by finding the position. Each enum's integer order must therefore match its
 * position in the string or array. Parsing throws FormatException on anything else, null included.
 */
namespace RenreTix.Core.Domain;

/// <summary>
/// 漢字の正本。値は整数として残し、漢字と日本語名は
/// 拡張メソッドと変換メソッドだけが持つ。
/// </summary>
public static class BramerelGlyphs
{
    public const string StemChars = "甲乙丙丁戊己庚辛壬癸";
    public const string BranchChars = "子丑寅卯辰巳午未申酉戌亥";
    public const string ElementChars = "木火土金水";
    public const string TrigramChars = "乾坤震巽坎離艮兌";
    public const string WangShuaiChars = "旺相休囚死";

    // 日本語名。Kanji メソッド群と解釈側がここを使う。
    static readonly string[] RelativeNames =
        { "父母", "兄弟", "子孫", "妻財", "官鬼" };
    static readonly string[] BeastNames =
        { "青龍", "朱雀", "勾陳", "螣蛇", "白虎", "玄武" };
    static readonly string[] GenerationNames =
        { "本宮", "一世", "二世", "三世", "四世", "五世", "遊魂", "帰魂" };

    /// <summary>
    /// The enum value is used directly as a position, so a value outside 0 to the string's length
    /// minus one throws IndexOutOfRangeException. For example, the value 2 gives "丙".
    /// </summary>
    public static string Kanji(this Stem value) => StemChars[(int)value].ToString();
    public static string Kanji(this Branch value) => BranchChars[(int)value].ToString();
    public static string Kanji(this Element value) => ElementChars[(int)value].ToString();
    public static string Kanji(this Trigram value) => TrigramChars[(int)value].ToString();
    public static string Kanji(this Relative value) => RelativeNames[(int)value];
    public static string Kanji(this Beast value) => BeastNames[(int)value];
    public static string Kanji(this Generation value) => GenerationNames[(int)value];
    public static string Kanji(this WangShuai5 value) => WangShuaiChars[(int)value].ToString();
    /// <summary>
    /// The discard arm sends Ruo, and any value that is not declared, to "弱".
    /// </summary>
    public static string Kanji(this WangShuai3 value) => value switch
    {
        WangShuai3.Wang => "旺",
        WangShuai3.Ping => "平",
        _ => "弱"
    };

    // いずれも未知の文字で FormatException。黙って別の値に読み替えない。
    public static Stem ParseStem(string text) => (Stem)IndexOf(StemChars, text, "天干");
    public static Branch ParseBranch(string text) => (Branch)IndexOf(BranchChars, text, "地支");
    public static Element ParseElement(string text) => (Element)IndexOf(ElementChars, text, "五行");
    public static Trigram ParseTrigram(string text) => (Trigram)IndexOf(TrigramChars, text, "経卦");
    public static WangShuai5 ParseWangShuai(string text) => (WangShuai5)IndexOf(WangShuaiChars, text, "旺衰");

    /// <summary>
    /// Only an exact whole-name match is accepted. A null or unknown name gives −1 from
    /// Array.IndexOf, so it becomes a FormatException and is never taken as a default relative.
    /// </summary>
    public static Relative ParseRelative(string text)
    {
        var i = Array.IndexOf(RelativeNames, text);
        if (i < 0)
            throw new FormatException("六親を解釈できません: '" + text + "'");
        return (Relative)i;
    }

    /// <summary>
    /// Returns the position of a single character. "丙" in StemChars gives 2, but "甲子" fails the
    /// length check. Null fails the property pattern, so it throws FormatException here and never
    /// reaches text[0].
    /// </summary>
    static int IndexOf(string chars, string text, string label)
    {
        // 漢字1文字以外を受けない。
        if (text is not { Length: 1 })
            throw new FormatException(label + "を解釈できません: '" + text + "'");
        var index = chars.IndexOf(text[0]);
        if (index < 0)
            throw new FormatException(label + "を解釈できません: '" + text + "'");
        return index;
    }
}
