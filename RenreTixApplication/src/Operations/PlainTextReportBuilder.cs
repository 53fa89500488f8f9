/*
 * Renders an export request as plain text: the title, school and creation time, the trimmed
 * reading text, the summary rows by group, and then the fixed placeholder for the practitioner's
 * message. Each section heading is followed by a rule line.
 */
using FortuneKit.Application.Operations;
using System.Text;

namespace RenreTix.Application.Operations;

/// <summary>
/// テキスト出力のプレーンテキストビルダー。
/// </summary>
public static class PlainTextReportBuilder
{
    private const string HeadingRule = "────────────────────────────";

    public static string Build(TextReportExportRequest request, DateTime? now = null)
    {
        // A null now uses the local clock; passing a value makes the printed timestamp repeatable.
        var moment = now ?? DateTime.Now;
        var sb = new StringBuilder();
        void Heading(string text)
        {
            sb.AppendLine(text);
            sb.AppendLine(HeadingRule);
        }

        Heading(request.CustomerName + " 様　鑑定書（" + request.Theme + "）");
        sb.AppendLine($"流派: {request.RuleSetName}");
        sb.AppendLine($"作成日時: {moment:yyyy年M月d日 HH:mm}");
        sb.AppendLine();

        Heading("■鑑定文");
        sb.AppendLine(request.ReadingText.Trim());
        sb.AppendLine();

        Heading("■主要表データ（卦・暦）");
        foreach (var group in TextReportSections.RelevantSummaryGroups)
        {
            // Rows are picked group by group in RelevantSummaryGroups order and keep their order
            // within each group. Rows in any other group are dropped, and an empty group prints no
            // heading.
            var groupLines = request.SummaryLines.Where(l => l.Group == group).ToList();
            if (groupLines.Count == 0) continue;
            sb.AppendLine($"【{group}】");
            foreach (var line in groupLines)
            {
                var note = string.IsNullOrWhiteSpace(line.Note) ? "" : "（" + line.Note + "）";
                sb.AppendLine($"・{line.Label}：{line.Value}{note}");
            }
            sb.AppendLine();
        }

        Heading(TextReportSections.MessagePlaceholderHeading);
        sb.AppendLine(TextReportSections.MessagePlaceholderBody);
        sb.AppendLine();

        return sb.ToString();
    }
}
