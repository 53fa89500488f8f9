// Stand-in for llama.cpp's llama-server, for tests and machines without it. No model is run:
// it checks that the -m model file exists, serves GET /health and POST /v1/chat/completions
// (OpenAI-compatible shape) on --host/--port, and answers with a tidy copy of the last user message.
// Other llama-server options are accepted and ignored.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// Reads only the values after -m/--model, --host and --port, and exits with code 1 before
// listening if the model path is absent or missing. It then serves requests one at a time forever,
// each with the status and UTF-8 JSON body that Answer returns.
string? model = null;
var host = "127.0.0.1";
var port = 8080;
for (var i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "-m" or "--model": model = args[++i]; break;
        case "--host": host = args[++i]; break;
        case "--port": port = int.Parse(args[++i]); break;
    }
}

if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine($"error: model file not found: {model}");
    return 1;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}:{port}/");
listener.Start();
Console.WriteLine($"stand-in llama-server listening on http://{host}:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static (int Status, string Body) Answer(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    if (request.HttpMethod == "GET" && path == "/health")
        return (200, """{"status":"ok"}""");
    if (request.HttpMethod != "POST" || path != "/v1/chat/completions")
        return (404, """{"error":{"code":404,"message":"File Not Found"}}""");

    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    string? last = null;
    try
    {
        using var json = JsonDocument.Parse(reader.ReadToEnd());
        foreach (var message in json.RootElement.GetProperty("messages").EnumerateArray())
        {
            if (message.GetProperty("role").GetString() == "user") last = message.GetProperty("content").GetString();
        }
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return (400, """{"error":{"code":400,"message":"invalid request"}}""");
    }

    if (last is null)
        return (400, """{"error":{"code":400,"message":"no user message"}}""");

    var content = Tidy(last);
    return (200, JsonSerializer.Serialize(new
    {
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = "stand-in",
        choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content } } },
    }));
}

static string Tidy(string text)
{
    var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => Regex.Replace(l, "[ \t\u3000]+", " ").Trim());
    return Regex.Replace(string.Join("\n", lines), "\n{3,}", "\n\n").Trim();
}
