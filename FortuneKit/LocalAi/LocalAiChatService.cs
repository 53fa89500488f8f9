using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>常駐アシスタント。ローカルAIが使えないときは unavailableReply を返す。</summary>
public sealed class LocalAiChatService(LlamaServerHost host, string unavailableReply) : ILocalAiChat
{
    public async Task<string> AskAsync(string question, string systemPrompt, IReadOnlyList<LocalAiChatTurn> history, CancellationToken cancellationToken = default)
    {
        var messages = new List<LlamaChatMessage> { new("system", systemPrompt) };
        foreach (var turn in history)
        {
            messages.Add(new(turn.IsUser ? "user" : "assistant", turn.Text));
        }

        messages.Add(new("user", question));
        var answer = await host.ChatAsync(messages, cancellationToken: cancellationToken);
        return answer ?? unavailableReply;
    }
}
