/*
 * The greeting, closing and disclaimer templates of the mail reading pack, and a store that keeps
 * them as one JSON file. {customerName} and {category} are filled in when the PDF is made.
 */
using System.Text.Json;

namespace RenreTix.Application.Operations;

/// <summary>メール鑑定の定型文（挨拶・結び・注意書き）。</summary>
public sealed record MailTemplateSet(string Greeting, string Closing, string Disclaimer)
{
    public static MailTemplateSet Default { get; } = new(
        "{customerName} 様\nこのたびは「{category}」のメール鑑定をご依頼いただき、ありがとうございます。立てた卦から読み取れたことをお届けします。",
        "ご不明な点がございましたら、このメールにご返信ください。{customerName} 様の毎日が穏やかでありますように。",
        "本鑑定は断易（五行易）の古典技法に基づく読み物であり、結果や出来事をお約束するものではありません。健康・法律・お金に関わる判断は、専門家へご相談ください。");
}

/// <summary>JSONファイルに定型文を保存する。無い・読めない時は既定の定型文。</summary>
public sealed class JsonMailTemplateStore : IMailTemplateStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public JsonMailTemplateStore(string path) => _path = path;

    public MailTemplateSet Load()
    {
        try
        {
            if (!File.Exists(_path)) { return MailTemplateSet.Default; }
            var loaded = JsonSerializer.Deserialize<MailTemplateSet>(File.ReadAllText(_path), Options);
            if (loaded is null) { return MailTemplateSet.Default; }
            // A missing field falls back to that field's default text.
            return new MailTemplateSet(
                loaded.Greeting ?? MailTemplateSet.Default.Greeting,
                loaded.Closing ?? MailTemplateSet.Default.Closing,
                loaded.Disclaimer ?? MailTemplateSet.Default.Disclaimer);
        }
        catch
        {
            return MailTemplateSet.Default;
        }
    }

    public void Save(MailTemplateSet templates)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(templates, Options));
    }
}
