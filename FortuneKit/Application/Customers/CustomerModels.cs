using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>顧客検索の条件。Text は氏名・かなの部分一致（空なら全件）。</summary>
public sealed record CustomerSearchQuery(string Text, int Take, int Skip);

/// <summary>顧客一覧の 1 行。LastReadingTheme は最後に記録した鑑定のテーマ（なければ null）。CreatedAt は登録日時。</summary>
public sealed record CustomerSummaryDto(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string? LastReadingTheme,
    DateTimeOffset CreatedAt);

public sealed record CreateCustomerRequest(
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string BirthPlace,
    string Memo);

public sealed record CreateCustomerResult(string CustomerId);

public sealed record UpdateCustomerRequest(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string BirthPlace,
    string Memo);

/// <summary>顧客の鑑定履歴に 1 件記録する内容。Theme は一覧に出す鑑定名。</summary>
public sealed record CreateReadingSessionRequest(
    string CustomerId,
    string RuleSetId,
    string Theme,
    string Question,
    string CastSummary,
    string ResultSummary,
    string Advice,
    string Memo);

/// <summary>鑑定履歴の 1 件（流派・鑑定名・記録日時）。</summary>
public sealed record ReadingSessionDto(string RuleSetId, string Theme, DateTimeOffset CreatedAt);
