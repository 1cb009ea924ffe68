/*
 * The records that callers exchange with the practice repository: appointments, the requests that
 * write them, the search query, and the revenue figures.
 */
namespace FortuneKit.Application.Practice;

public sealed record AppointmentDto(
    string AppointmentId, string CustomerName, DateTimeOffset ScheduledAt, int Fee,
    string Theme, string Status, string Memo);

public sealed record CreateAppointmentRequest(
    string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Memo);

public sealed record UpdateAppointmentRequest(
    string AppointmentId, string CustomerName, DateTimeOffset ScheduledAt, int Fee,
    string Theme, string Status, string Memo);

public sealed record AppointmentSearchQuery(string? Keyword, string? Status, int Limit, int Offset);

public sealed record RevenueSummaryDto(int MonthCount, long MonthRevenue, int TotalCount, long TotalRevenue, int UpcomingCount);

public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);
