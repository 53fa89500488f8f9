namespace RenreTix.Core.Domain;

/// <summary>五行。</summary>
public enum Element { Wood, Fire, Earth, Metal, Water }
