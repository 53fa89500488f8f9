using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>常駐アシスタント。ローカルAIが使えないときは unavailableReply を返す。</summary>
public sealed class LocalAiChatService(LlamaServerHost host, string unavailableReply) : ILocalAiChat
{
    public async Task<AiAssistantAnswer> AskAsync(string question, string systemPrompt, IReadOnlyList<LocalAiChatTurn>? history = null, CancellationToken cancellationToken = default)
    {
        var messages = new List<LlamaChatMessage> { new("system", systemPrompt) };
        foreach (var turn in history ?? [])
        {
            messages.Add(new(turn.IsUser ? "user" : "assistant", turn.Text));
        }

        messages.Add(new("user", question));
        var answer = await host.ChatAsync(messages, cancellationToken: cancellationToken);
        return answer is null ? new AiAssistantAnswer(unavailableReply, false) : new AiAssistantAnswer(answer, true);
    }
}
