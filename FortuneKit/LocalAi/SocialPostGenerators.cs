using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>
/// AI を使わずに SNS 投稿の下書きを組む: 話題の要約とハッシュタグの種から作り、
/// 禁止語（氏名・占的の質問文など）はすべて取り除く。
/// </summary>
public sealed partial class OfflineSocialPostComposer : ISocialPostGenerator
{
    public const string Mode = "ローカルAIが使えないため、定型文で下書きを作りました。";

    public Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new SocialPostDraft(Compose(request), Mode));

    private static string Compose(SocialPostRequest request)
    {
        var topic = RemoveForbiddenTerms(request.TopicSummary, request.ForbiddenTerms);
        var text = new StringBuilder();
        text.AppendLine("今日の一卦。");
        if (topic.Length > 0) text.AppendLine(topic);
        text.AppendLine("卦の形から、いまの流れと次の一手を読み解きます。");
        text.AppendLine();
        text.Append(Hashtags(request));
        return RemoveForbiddenTerms(text.ToString(), request.ForbiddenTerms);
    }

    /// <summary>
    /// 禁止語をすべて取り除く。空白で区切られた語（姓・名など二文字以上）も一つずつ取り除く。
    /// </summary>
    internal static string RemoveForbiddenTerms(string text, IReadOnlyList<string>? forbiddenTerms)
    {
        var terms = (forbiddenTerms ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .SelectMany(t => t.Split([' ', '\u3000', '\t'], StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length >= 2).Prepend(t.Trim()))
            .Distinct()
            .OrderByDescending(t => t.Length)
            .ToList();
        string previous;
        do
        {
            previous = text;
            foreach (var term in terms)
            {
                text = text.Replace(term, "", StringComparison.Ordinal);
            }
        }
        while (text != previous);

        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => Spaces().Replace(l, " ").Trim());
        return string.Join("\n", lines).Trim();
    }

    internal static string Hashtags(SocialPostRequest request)
        => string.Join(" ", request.HashtagSeeds
            .Select(s => s.Trim().TrimStart('#').Replace(" ", ""))
            .Where(s => s.Length > 0)
            .Distinct()
            .Select(s => "#" + s));

    [GeneratedRegex("[ \t\u3000]{2,}")]
    private static partial Regex Spaces();
}

/// <summary>
/// ローカルAIに SNS 投稿の下書きを書かせる。禁止語は書かないよう伝え、返答からも取り除く。
/// サーバーが使えないときはオフラインの定型文に任せる。
/// </summary>
public sealed class LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer offline) : ISocialPostGenerator
{
    public const string Mode = "ローカルAIで下書きを作りました。";

    private const string SystemPrompt =
        "あなたは占い師の SNS 投稿を書く日本語の編集者です。渡された話題から、140字程度の親しみやすい投稿文を一つ書いてください。"
        + "個人名・相談内容・断定的な予言は書かないこと。出力は投稿文の本文のみとし、最後に渡されたハッシュタグを付けること。";

    public async Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        // The server runs on this PC, so the terms are named to it; its answer is still scrubbed.
        var prompt = $"話題: {request.TopicSummary}\nハッシュタグ: {OfflineSocialPostComposer.Hashtags(request)}";
        if (request.ForbiddenTerms is { Count: > 0 } terms) prompt += $"\n書かない語: {string.Join("、", terms)}";
        var answer = await host.ChatAsync(
            [new LlamaChatMessage("system", SystemPrompt), new LlamaChatMessage("user", prompt)],
            temperature: 0.7, maxTokens: 512, cancellationToken: cancellationToken);
        var draft = answer is null ? "" : OfflineSocialPostComposer.RemoveForbiddenTerms(answer, request.ForbiddenTerms);
        return draft.Length == 0
            ? await offline.GenerateAsync(request, cancellationToken)
            : new SocialPostDraft(draft, Mode);
    }
}
