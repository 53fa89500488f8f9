// QuestPDF stand-in (not QuestPDF): font registration and the PDFsharp font resolver behind it.
// Families registered here resolve to their files by weight; any other family (or a weight with no file)
// falls back to the IPAmj Mincho / VL Gothic TrueType fonts of the system (Debian: fonts-ipamj-mincho,
// fonts-vlgothic), which hold every character the reports print (IPAex lacks 螣), with bold simulated
// where the weight asks for it.
using PdfSharp.Fonts;

namespace QuestPDF
{
    public static class FontManager
    {
        /// <summary>Registers a TrueType font under a family name; its weight is read from the file (OS/2 usWeightClass).</summary>
        public static void RegisterFontWithCustomName(string fontName, Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            Rendering.FontRegistry.Add(fontName, ms.ToArray());
        }
    }
}

namespace QuestPDF.Rendering
{
    internal sealed class FontRegistry : IFontResolver
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, List<(int Weight, string Face)>> Families = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, byte[]> Faces = new();

        static FontRegistry() => GlobalFontSettings.FontResolver = new FontRegistry();

        /// <summary>Installs the resolver (once, before the first render).</summary>
        internal static void EnsureInstalled() { }

        /// <summary>The name under which MigraDoc and XFont ask for a family at a weight.</summary>
        internal static string Key(string? family, int weight) => $"{family ?? "IPAmjMincho"}#{weight}";

        internal static void Add(string family, byte[] data)
        {
            var weight = WeightOf(data);
            lock (Gate)
            {
                var faces = Families.TryGetValue(family, out var list) ? list : Families[family] = [];
                if (faces.Any(f => f.Weight == weight)) return;
                var face = $"{family}-{weight}";
                Faces[face] = data;
                faces.Add((weight, face));
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var hash = familyName.LastIndexOf('#');
            var family = hash < 0 ? familyName : familyName[..hash];
            var weight = hash < 0 ? 400 : int.Parse(familyName[(hash + 1)..]);
            if (isBold) weight = Math.Max(weight, 700);
            lock (Gate)
            {
                if (Families.TryGetValue(family, out var faces) && faces.Count > 0)
                {
                    var best = faces.OrderBy(f => Math.Abs(f.Weight - weight)).First();
                    return new FontResolverInfo(best.Face, weight >= 600 && best.Weight < 600, isItalic);
                }
            }
            var gothic = family.Contains("Gothic", StringComparison.OrdinalIgnoreCase) || family.Contains("Sans", StringComparison.OrdinalIgnoreCase);
            return new FontResolverInfo(gothic ? "VL-Gothic-Regular" : "ipamjm", weight >= 600, isItalic);
        }

        public byte[]? GetFont(string faceName)
        {
            lock (Gate)
            {
                if (Faces.TryGetValue(faceName, out var data)) return data;
                var path = FindSystemFont(faceName + ".ttf")
                    ?? throw new FileNotFoundException($"No Japanese font {faceName}.ttf found (install fonts-ipamj-mincho and fonts-vlgothic).");
                return Faces[faceName] = File.ReadAllBytes(path);
            }
        }

        private static string? FindSystemFont(string file)
        {
            string[] roots = ["/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts)];
            return roots.Where(r => r.Length > 0 && Directory.Exists(r))
                .SelectMany(r => Directory.EnumerateFiles(r, file, SearchOption.AllDirectories))
                .FirstOrDefault();
        }

        /// <summary>usWeightClass of the OS/2 table (400 when the file has none).</summary>
        private static int WeightOf(byte[] f)
        {
            int U16(int at) => (f[at] << 8) | f[at + 1];
            var tables = U16(4);
            for (var i = 0; i < tables; i++)
            {
                var rec = 12 + (16 * i);
                if (f[rec] == 'O' && f[rec + 1] == 'S' && f[rec + 2] == '/' && f[rec + 3] == '2')
                    return U16((int)((uint)(f[rec + 8] << 24 | f[rec + 9] << 16 | f[rec + 10] << 8 | f[rec + 11])) + 4);
            }
            return 400;
        }
    }
}
