namespace RenreTix.Presentation.Models;

/// <summary>お客様一覧の1行。</summary>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);
