namespace FortuneKit.Application.Operations;

/// <summary>鑑定文の仕上げ結果。Mode は画面の状態表示に出す一文（どの経路で整えたか）。</summary>
public sealed record PolishReadingTextResult(string Text, string Mode);

/// <summary>鑑定文を整える（ローカルAI、またはオフラインの体裁整え）。</summary>
public interface ILocalTextPolisher
{
    Task<PolishReadingTextResult> PolishAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>これまでの対話の一発言。IsUser が false ならアシスタントの発言。</summary>
public sealed record LocalAiChatTurn(bool IsUser, string Text);

/// <summary>アシスタントに尋ね、回答を返す（AI が使えなければ案内文）。</summary>
public interface ILocalAiChat
{
    Task<string> AskAsync(string question, string systemPrompt, IReadOnlyList<LocalAiChatTurn> history, CancellationToken cancellationToken = default);
}

/// <summary>SNS 投稿文の材料。ForbiddenTerms（氏名・占的の質問文など）は下書きに一切出さない。</summary>
public sealed record SocialPostRequest(string TopicSummary, IReadOnlyList<string> HashtagSeeds, IReadOnlyList<string>? ForbiddenTerms);

/// <summary>SNS 投稿の下書き。Mode は画面の状態表示に出す一文。</summary>
public sealed record SocialPostDraft(string Text, string Mode);

public interface ISocialPostGenerator
{
    Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default);
}

public sealed class PolishReadingTextUseCase(ILocalTextPolisher polisher)
{
    public Task<PolishReadingTextResult> ExecuteAsync(string text, CancellationToken cancellationToken = default)
        => polisher.PolishAsync(text, cancellationToken);
}

public sealed class AskAiAssistantUseCase(ILocalAiChat chat)
{
    public Task<string> ExecuteAsync(string question, string systemPrompt, IReadOnlyList<LocalAiChatTurn> history, CancellationToken cancellationToken = default)
        => chat.AskAsync(question.Trim(), systemPrompt, history, cancellationToken);
}

public sealed class GenerateSocialPostUseCase(ISocialPostGenerator generator)
{
    public Task<SocialPostDraft> ExecuteAsync(string topicSummary, IReadOnlyList<string> hashtagSeeds, IReadOnlyList<string>? forbiddenTerms, CancellationToken cancellationToken = default)
        => generator.GenerateAsync(new SocialPostRequest(topicSummary, hashtagSeeds, forbiddenTerms), cancellationToken);
}
