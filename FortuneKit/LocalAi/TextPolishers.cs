using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>
/// AI を使わずに体裁だけを整える: 改行の統一、行末と連続する空白、三行以上の空行、重なった句読点。
/// 文末に免責の一文を添える（既にあれば重ねない）。
/// </summary>
public sealed partial class OfflineTextPolisher(string disclaimerSentence) : ILocalTextPolisher
{
    public const string Mode = "ローカルAIが使えないため、体裁のみ整えました（オフライン）。";

    public Task<PolishReadingTextResult> PolishAsync(string text, CancellationToken cancellationToken = default)
        => Task.FromResult(new PolishReadingTextResult(Polish(text), Mode));

    private string Polish(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => Spaces().Replace(line, " ").TrimEnd());
        var tidy = string.Join("\n", lines);
        tidy = BlankLines().Replace(tidy, "\n\n");
        tidy = RepeatedPunctuation().Replace(tidy, "$1").Trim();
        if (string.IsNullOrWhiteSpace(disclaimerSentence) || tidy.Contains(disclaimerSentence, StringComparison.Ordinal))
            return tidy;
        return tidy.Length == 0 ? disclaimerSentence : tidy + "\n\n" + disclaimerSentence;
    }

    [GeneratedRegex("[ \t\u3000]{2,}")]
    private static partial Regex Spaces();

    [GeneratedRegex("\n{3,}")]
    private static partial Regex BlankLines();

    [GeneratedRegex("([。、，．,])\\1+")]
    private static partial Regex RepeatedPunctuation();
}

/// <summary>ローカルAIに鑑定文を整えさせる。サーバーが使えない・返答が空なら fallback に任せる。</summary>
public sealed class LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, ILocalTextPolisher fallback) : ILocalTextPolisher
{
    public const string Mode = "ローカルAIで鑑定文を整えました。";

    public async Task<PolishReadingTextResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        var answer = await host.ChatAsync(
            [new LlamaChatMessage("system", systemPrompt), new LlamaChatMessage("user", text)],
            maxTokens: 4096, cancellationToken: cancellationToken);
        return answer is null
            ? await fallback.PolishAsync(text, cancellationToken)
            : new PolishReadingTextResult(answer, Mode);
    }
}
