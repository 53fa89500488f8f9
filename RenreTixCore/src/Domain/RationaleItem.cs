namespace RenreTix.Core.Domain;

/// <summary>
/// 断卦理由条目。
/// </summary>
/// <param name="Code">机器读取标识名；</param>
/// <param name="Text">自然语言表示的解释文本；</param>
public sealed record RationaleItem(string Code, string Text);
