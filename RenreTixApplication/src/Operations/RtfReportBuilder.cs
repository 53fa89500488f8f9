/*
 * Renders the same report sections as the plain-text builder, but as an RTF document with bold
 * Gothic headings and Mincho body text. Every piece of text passes through EscapeRtfText, so the
 * builder itself only writes control words. Each paragraph ends with \par and a CRLF.
 */
using FortuneKit.Application.Operations;
using System.Text;

namespace RenreTix.Application.Operations;

/// <summary>
/// テキスト出力の RTF（リッチテキスト）ビルダー。
/// 見出しは太字のゴシック、本文は明朝で出す。ASCII以外の文字は<c>\uN?</c>の形で書き出す。
/// </summary>
public static class RtfReportBuilder
{
    public static string Build(TextReportExportRequest request, DateTime? now = null)
    {
        var moment = now ?? DateTime.Now;
        var sb = new StringBuilder();
        void ParPlain(string raw) => sb.Append(EscapeRtfText(raw)).Append(@"\par").Append("\r\n");
        // The outer braces scope the font, size and bold, so they revert for the next paragraph;
        // \fs counts half-points, so 28 is 14 points.
        void ParHeading(string raw) => sb.Append(@"{\f1\fs28\b ").Append(EscapeRtfText(raw)).Append(@"\b0\par}").Append("\r\n");
        void ParBody(string raw)
        {
            // 【】で始まる行は小見出しとして太字のゴシックで出す。
            if (raw.StartsWith('【'))
            {
                sb.Append(@"{\f1\b ").Append(EscapeRtfText(raw)).Append(@"\b0\par}").Append("\r\n");
                return;
            }
            sb.Append(EscapeRtfText(raw)).Append(@"\par").Append("\r\n");
        }

        sb.Append(@"{\rtf1\ansi\ansicpg932\deff0\deflang1041\uc1").Append("\r\n");
        sb.Append(@"{\fonttbl{\f0\fnil\fcharset128\fprq2 MS Mincho;}{\f1\fnil\fcharset128\fprq2 MS Gothic;}}").Append("\r\n");
        sb.Append(@"{\info{\title ").Append(EscapeRtfText(request.CustomerName + "様 鑑定書")).Append("}}").Append("\r\n");
        // Resets paragraph and character formatting to font f0 at 10 points (\fs20); every plain
        // paragraph uses this base.
        sb.Append(@"\pard\plain\f0\fs20").Append("\r\n");

        ParHeading(request.CustomerName + " 様　鑑定書（" + request.Theme + "）");
        ParPlain("流派: " + request.RuleSetName);
        ParPlain($"作成日時: {moment:yyyy年M月d日 HH:mm}");
        sb.Append(@"\par").Append("\r\n");

        ParHeading("■鑑定文");
        // CRLF is collapsed to LF before splitting, so each source line becomes one paragraph.
        // Unlike the plain-text builder, this text is not trimmed, so leading and trailing blank
        // lines become empty paragraphs.
        foreach (var lineText in request.ReadingText.Replace("\r\n", "\n").Split('\n'))
            ParBody(lineText);
        sb.Append(@"\par").Append("\r\n");

        ParHeading("■主要表データ（卦・暦）");
        foreach (var group in TextReportSections.RelevantSummaryGroups)
        {
            var groupLines = request.SummaryLines.Where(l => l.Group == group).ToList();
            if (groupLines.Count == 0) continue;
            sb.Append(@"{\f1\b ").Append(EscapeRtfText("【" + group + "】")).Append(@"\b0\par}").Append("\r\n");
            foreach (var line in groupLines)
            {
                var note = string.IsNullOrWhiteSpace(line.Note) ? "" : "（" + line.Note + "）";
                ParPlain($"・{line.Label}：{line.Value}{note}");
            }
            sb.Append(@"\par").Append("\r\n");
        }

        ParHeading(TextReportSections.MessagePlaceholderHeading);
        ParPlain(TextReportSections.MessagePlaceholderBody);

        // Closes the group opened by {\rtf1.
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// プレーン文字列をRTF本文テキストに無事な形へ逃がす（<c>\</c>・<c>{</c>・<c>}</c>のエスケープ、ASCII以外の文字は<c>\uN?</c>の形で渡す——<c>uc1</c>の代替文字数に合わせる）。
    /// </summary>
    public static string EscapeRtfText(string text)
    {
        var sb = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\n': continue; // 改行は\parで表すため文字としての送出を落とす。
                case '\r': continue;
                case '\\': sb.Append(@"\\"); continue;
                case '{': sb.Append(@"\{"); continue;
                case '}': sb.Append(@"\}"); continue;
                case '\t': sb.Append(@"\tab "); continue;
            }

            if (ch < 0x20 || ch >= 0x7F)
            {
                // RTFの\uNは符号付き16ビット整数のため、32767を超える範囲は負数表記になる——
                // 符号付きの値を渡さないとリーダー側が解釈を誤る。
                int code = ch;
                int signed = code > 0x7FFF ? code - 0x10000 : code;
                sb.Append(@"\u").Append(signed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('?');
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }
}
