/*
 * The records that callers exchange with the customer repository: customers, the requests that
 * write them, the search query, and reading sessions.
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

public sealed record CustomerDetailDto(
    string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime,
    Gender Gender, string BirthPlace, string Memo, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

public sealed record CustomerListItemDto(
    string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime,
    Gender Gender, string LastReadingTheme, DateTimeOffset UpdatedAt, string BirthPlace);

public sealed record CreateCustomerRequest(
    string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime,
    Gender Gender, string BirthPlace, string Memo);

public sealed record UpdateCustomerRequest(
    string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime,
    Gender Gender, string BirthPlace, string Memo);

public sealed record CustomerSearchQuery(string? Keyword, int Limit, int Offset);

/// <summary>
/// BirthDate and Gender are the text copied into the session as given.
/// </summary>
public sealed record CreateReadingSessionRequest(
    string CustomerId, string RuleSetId, string Theme, string CustomerName,
    string BirthDate, string Gender, string ReadingText, string ChartSnapshotJson);

public sealed record ReadingSessionDto(
    string ReadingSessionId, string CustomerId, string RuleSetId, string Theme, DateTimeOffset CreatedAt,
    string CustomerName, string BirthDate, string Gender, string ReadingText, string ChartSnapshotJson);
