// QuestPDF stand-in (not QuestPDF): the page sizes and colours that RenreTix and FortuneKit.Pdf name.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
