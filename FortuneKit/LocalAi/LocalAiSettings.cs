namespace FortuneKit.LocalAi;

/// <summary>
/// ローカルAIの置き場所。ServerPath は llama-server の実行ファイル（.dll なら dotnet で起動する）、
/// ModelPath はモデル（GGUF）ファイル、サーバーは Host:Port で待ち受ける。
/// </summary>
public sealed record LocalAiSettings(string ServerPath, string ModelPath, int Port, string Host = "127.0.0.1")
{
    public bool ServerExists => File.Exists(ServerPath);

    public bool ModelExists => File.Exists(ModelPath);

    public Uri BaseAddress => new($"http://{Host}:{Port}/");
}
