/*
 * Holds the fixed headings and summary group names that both report builders share, and turns a
 * reading document into the summary rows they print. Each row is tagged 卦 or 暦. The builders list
 * only the groups named in RelevantSummaryGroups, in that order, so a new group must be added
 * there as well.
 */
using RenreTix.Application.Readings;
using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

/// <summary>
/// テキスト出力の節見出し・固定文言と、要約表に載せるグループ。
/// </summary>
public static class TextReportSections
{
    public const string MessagePlaceholderHeading = "■鑑定士からのメッセージ";
    public const string MessagePlaceholderBody = "（ここに鑑定士ご自身の言葉で編集・加筆してご納品ください）";

    /// <summary>鑑定書に載せる、鑑定結果の要約（卦・暦）のグループ。</summary>
    public static readonly IReadOnlyList<string> RelevantSummaryGroups = ["卦", "暦"];
}

/// <summary>
/// 鑑定結果からテキスト出力用の要約行（卦・暦）を組み立てる純粋なヘルパー。
/// </summary>
public static class BramerelTextReportSummary
{
    public static IReadOnlyList<ReadingLineDto> Build(BramerelReadingDocument doc)
    {
        var header = doc.Header;
        var h = doc.Hexagram;
        var lines = new List<ReadingLineDto>();
        void Add(string group, string label, string value, string note = "") => lines.Add(new ReadingLineDto(group, label, value, note));

        // 「卦」グループでまとめ、「主要表データ（卦・暦）」節で一覧にする。
        Add("卦", "立卦日時", header.MomentJst.ToString("yyyy年M月d日 H時mm分"), header.CastMethodLabel);
        Add("卦", "本卦", $"{h.PrimaryName}（第{h.PrimaryNo}卦）", h.PalaceName + "・" + h.GenerationLabel);
        // A missing changed hexagram means there is no moving line, so the row shows なし（静卦）
        // instead.
        Add("卦", "変卦", h.ChangedName ?? "なし（静卦）", "動爻：" + h.MovingLabel);
        Add("卦", "世応", "世＝" + RationaleLabels.PosLabel(h.ShiPos) + "　応＝" + RationaleLabels.PosLabel(h.YingPos), "");
        Add("卦", "占的", doc.YongShen.PurposeLabel, "用神：" + doc.YongShen.YongRelative);
        // One row is added per strength entry, so the number of 卦 rows depends on doc.Strengths;
        // an empty list adds no rows.
        foreach (var s in doc.Strengths)
        {
            Add("卦", s.RoleLabel + "の旺衰", s.Level3Label + "（月令：" + s.Level5Label + "）", s.SubjectLabel);
        }

        // 「暦」グループでまとめ、「主要表データ（卦・暦）」節で一覧にする。
        Add("暦", "月建", header.MonthBranch + "月", header.SetsuName + "（" + header.SetsuAt.ToString("M月d日") + "）から");
        Add("暦", "日辰", header.DayBranch + "日（" + header.DayPillar + "）", header.DayBoundaryLabel);
        // 旬空 carries an empty note, so both builders print it without the bracketed note.
        Add("暦", "旬空", header.XunKong);

        return lines;
    }
}
