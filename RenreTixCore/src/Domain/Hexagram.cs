/*
 * Describes one hexagram and answers line-polarity and palace-element queries from its own fields.
 */
namespace RenreTix.Core.Domain;

public sealed record Hexagram(
    int No,
    string Name,
    string Reading,
    string Lines6,
    Trigram Lower,
    Trigram Upper,
    Trigram Palace,
    Generation Generation,
    int ShiPos,
    int YingPos,
    bool IsLiuChong,
    bool IsLiuHe)
{
    /// <summary>
    /// pos is 1-based: pos 1 reads Lines6[0], where '1' means yang.
    /// </summary>
    public bool IsYangAt(int pos) => Lines6[pos - 1] == '1';
    public Element PalaceElement => Wuxing.OfTrigram(Palace);
}
