namespace RenreTix.Application.Operations;

/// <summary>手帳の構成。節月の表と年の 12 か月の日盤から成る読み取り専用 record。</summary>
public sealed record BramerelTechoContent(
    int Year,
    string CustomerName,
    string ProfileName,
    IReadOnlyList<BramerelTechoSetsuRow> SetsuMonths,
    IReadOnlyList<BramerelTechoMonth> Months);
