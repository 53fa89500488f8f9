/*
 * Splits generated reading text into (heading, body) pairs lazily, starting a new section at each
 * line that begins with 【 and contains 】.
 */
namespace RenreTix.Application.Readings;

public static class ReadingTextSections
{
    /// <summary>
    /// Text before the first heading is dropped, and text with no heading yields nothing. Bodies
    /// are trimmed, so two adjacent headings give an empty body for the first.
    /// </summary>
    public static IEnumerable<(string Heading, string Body)> Split(string text)
    {
        // Normalising CRLF first keeps a trailing carriage return off each line.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        string? heading = null;
        var body = new System.Text.StringBuilder();
        foreach (string line in lines)
        {
            if (line.StartsWith('【') && line.Contains('】'))
            {
                // The first heading has no earlier section to emit.
                if (heading is not null)
                {
                    yield return (heading, body.ToString().Trim());
                }
                heading = line.Trim();
                body.Clear();
            }
            else
            {
                body.AppendLine(line);
            }
        }
        // Emits the final section, which no following heading would otherwise flush.
        if (heading is not null)
        {
            yield return (heading, body.ToString().Trim());
        }
    }
}
