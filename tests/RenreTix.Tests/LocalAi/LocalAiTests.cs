/*
 * Runs the polish, ask and social-post use cases against one LlamaServerHost, first with no model
 * file and then with a model file and the llama-server.dll copied beside the test binaries.
 * Settings picks a free loopback port and can write the model file into a per-test temporary
 * folder, which Dispose deletes. UseCases wires all three use cases to the same host, so one
 * availability answer governs them all. The first test expects the offline results: normalised
 * text with the disclaimer, a fixed reply and a composed post. The second expects results over
 * HTTP, then checks that the server stops answering once the host is disposed.
 */
using System.Net;
using System.Net.Sockets;
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace RenreTix.Tests.LocalAi;

/// <summary>The local-AI jobs joined as App.ConfigureServices joins them, with and without the stand-in llama-server.</summary>
public sealed class LocalAiTests : IDisposable
{
    /// <summary>
    /// Appended by OfflineTextPolisher; the offline test expects it after one blank line at the end
    /// of the polished text.
    /// </summary>
    private const string Disclaimer = "本鑑定は断易の古典技法に基づく参考情報としてお読みください。";
    private const string Unavailable = "このPCでは軽量AIが利用できません。";
    /// <summary>
    /// Phrases the post generator is given to keep out of a draft; both tests check each one is
    /// absent from the result.
    /// </summary>
    private static readonly string[] Forbidden = ["サンプル 花子", "転職の時期について"];
    /// <summary>
    /// Become the draft's hashtags in this order, so the offline draft must end with "#断易 #易占い
    /// #占い".
    /// </summary>
    private static readonly string[] Seeds = ["断易", "易占い", "占い"];
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and model file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("renretix-ai-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private LocalAiSettings Settings(bool withModel)
    {
        var model = Path.Combine(_dir, "model.gguf");
        if (withModel) File.WriteAllText(model, "stand-in model");
        // Port 0 makes the OS pick a free port; the listener is stopped at once so the server can
        // bind that number later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new LocalAiSettings(Path.Combine(AppContext.BaseDirectory, "llama-server.dll"), model, port);
    }

    private static (PolishReadingTextUseCase Polish, AskAiAssistantUseCase Ask, GenerateSocialPostUseCase Post) UseCases(LlamaServerHost host) => (
        new PolishReadingTextUseCase(new LlamaServerTextPolisher(host, "鑑定文を整えてください。", new OfflineTextPolisher(Disclaimer))),
        new AskAiAssistantUseCase(new LocalAiChatService(host, unavailableReply: Unavailable)),
        new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer())));

    [Fact]
    public async Task WithoutModel_AllThreeComeFromOfflinePathsAndTheInput()
    {
        using var host = new LlamaServerHost(Settings(withModel: false));
        var (polish, ask, post) = UseCases(host);

        // Worked case: the doubled spaces become one, "。。" and "、、" become single marks, the four
        // CRLF breaks become one blank line, and trailing spaces are trimmed before "\n\n" and the
        // disclaimer are added.
        var polished = await polish.ExecuteAsync("本卦は  天火同人。。\r\n\r\n\r\n\r\n用神は旺相です、、  ");
        Assert.Equal($"本卦は 天火同人。\n\n用神は旺相です、\n\n{Disclaimer}", polished.Text);
        Assert.Equal(OfflineTextPolisher.Mode, polished.Mode);

        // With an empty history and no model, the reply must be exactly the configured unavailable
        // text.
        Assert.Equal(Unavailable, await ask.ExecuteAsync("用神って何？", "system", []));

        // The topic holds a name and a question that appear in Forbidden, while "本卦 天火同人" must
        // survive intact.
        var draft = await post.ExecuteAsync("断易 本卦 天火同人 占的 花子の転職の時期について", Seeds, Forbidden);
        Assert.Equal(OfflineSocialPostComposer.Mode, draft.Mode);
        Assert.Contains("本卦 天火同人", draft.Text);
        Assert.EndsWith("#断易 #易占い #占い", draft.Text);
        Assert.DoesNotContain("花子", draft.Text);
        Assert.DoesNotContain("転職の時期について", draft.Text);
        // Checked after all three calls, so none of the fallbacks started the server.
        Assert.False(host.IsAvailable());
    }

    [Fact]
    public async Task WithStandInServer_AnswersComeOverHttpAndDisposeEndsTheServer()
    {
        var settings = Settings(withModel: true);
        using var host = new LlamaServerHost(settings);
        var (polish, ask, post) = UseCases(host);

        // Over HTTP only whitespace is normalised, and no disclaimer is added, unlike the offline
        // path.
        var polished = await polish.ExecuteAsync("本卦は  天火同人。\n\n\n\n用神は旺相です。");
        Assert.Equal(new PolishReadingTextResult("本卦は 天火同人。\n\n用神は旺相です。", LlamaServerTextPolisher.Mode), polished);
        Assert.True(host.IsAvailable());

        var answer = await ask.ExecuteAsync("  旬空の見方は？ ", "system", [new LocalAiChatTurn(true, "前の質問"), new LocalAiChatTurn(false, "前の回答")]);
        // The expected answer is the question with its surrounding spaces trimmed.
        Assert.Equal("旬空の見方は？", answer);

        // The stand-in echoes the prompt, names and question included; the generator scrubs them.
        var draft = await post.ExecuteAsync("断易 本卦 天火同人 サンプル 花子 転職の時期について", Seeds, Forbidden);
        Assert.Equal(LlamaServerSocialPostGenerator.Mode, draft.Mode);
        Assert.Contains("天火同人", draft.Text);
        Assert.DoesNotContain("花子", draft.Text);
        Assert.DoesNotContain("サンプル", draft.Text);
        Assert.DoesNotContain("転職の時期について", draft.Text);

        // Disposed by hand before the end of the method; the using declaration disposes it a
        // second time on exit.
        host.Dispose();
        using var http = new HttpClient();
        // No listener remains on the port, so the health request fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(settings.BaseAddress + "health"));
    }
}
