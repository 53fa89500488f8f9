namespace FortuneKit.Pdf;

/// <summary>同梱フォントの登録。</summary>
public static class PdfFonts
{
    private static readonly HashSet<string> Registered = [];

    /// <summary>
    /// fontDir にある files を family の名で登録する（太さはファイルから読む）。無いファイルは飛ばし、
    /// 同じファイルは一度だけ読む。
    /// </summary>
    public static void EnsureRegistered(string family, string fontDir, string[] files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(fontDir, file);
            lock (Registered)
            {
                if (!File.Exists(path) || !Registered.Add(family + "|" + path)) continue;
                using var stream = File.OpenRead(path);
                QuestPDF.FontManager.RegisterFontWithCustomName(family, stream);
            }
        }
    }
}
