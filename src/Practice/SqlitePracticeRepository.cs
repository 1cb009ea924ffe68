/*
 * Keeps appointments in one SQLite table and serves the practice's booking and revenue operations
 * over it. Every method opens its own connection through the factory, runs its SQL synchronously
 * with Dapper, and returns a task that has already completed. Statuses are normalized to three
 * stored values before they are written, and the revenue queries match those values exactly. Times
 * are stored as round-trip ISO text, so the first seven characters give the year and month used
 * for grouping.
 */
using System.Globalization;
using Dapper;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;

namespace FortuneKit.Data.Practice;

public sealed class SqlitePracticeRepository(ISqliteConnectionFactory connectionFactory) : IPracticeRepository
{
    /// <summary>
    /// Safe to run on every start, because both statements use IF NOT EXISTS. The index on
    /// scheduled_at serves the ordering by time.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.Open();
        connection.Execute("""
CREATE TABLE IF NOT EXISTS appointments (
    appointment_id TEXT PRIMARY KEY,
    customer_name TEXT NOT NULL,
    scheduled_at TEXT NOT NULL,
    fee INTEGER NOT NULL DEFAULT 0,
    theme TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT '予約',
    memo TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_appointments_when ON appointments(scheduled_at);
""");
        return Task.CompletedTask;
    }

    public Task<AppointmentDto> CreateAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        // The id is "A-" followed by 32 hex digits, cut to 18 characters, so it keeps the first 16
        // hex digits of the Guid.
        var dto = new AppointmentDto(
            $"A-{Guid.NewGuid():N}"[..18],
            request.CustomerName,
            request.ScheduledAt,
            request.Fee,
            request.Theme,
            NormalizeStatus(request.Status),
            request.Memo);

        using var connection = connectionFactory.Open();
        connection.Execute("""
INSERT INTO appointments
    (appointment_id, customer_name, scheduled_at, fee, theme, status, memo, created_at)
VALUES
    (@AppointmentId, @CustomerName, @ScheduledAt, @Fee, @Theme, @Status, @Memo, @CreatedAt);
""",
            new
            {
                dto.AppointmentId,
                dto.CustomerName,
                ScheduledAt = dto.ScheduledAt.ToString("O"),
                dto.Fee,
                dto.Theme,
                dto.Status,
                dto.Memo,
                CreatedAt = DateTimeOffset.Now.ToString("O")
            });

        return Task.FromResult(dto);
    }

    public Task<AppointmentDto> UpdateAsync(UpdateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        var status = NormalizeStatus(request.Status);
        using var connection = connectionFactory.Open();
        // Every column except created_at is overwritten, so the original insert time is kept.
        var affected = connection.Execute("""
UPDATE appointments SET
    customer_name = @CustomerName,
    scheduled_at = @ScheduledAt,
    fee = @Fee,
    theme = @Theme,
    status = @Status,
    memo = @Memo
WHERE appointment_id = @AppointmentId;
""",
            new
            {
                request.AppointmentId,
                request.CustomerName,
                ScheduledAt = request.ScheduledAt.ToString("O"),
                request.Fee,
                request.Theme,
                Status = status,
                request.Memo
            });

        // Zero affected rows means no appointment has this id, so the method throws instead of
        // returning a result.
        if (affected == 0)
        {
            throw new InvalidOperationException("更新対象の予約が見つかりません。");
        }

        // The result is built from the request and the normalized status, not read back from the
        // table.
        return Task.FromResult(new AppointmentDto(
            request.AppointmentId,
            request.CustomerName,
            request.ScheduledAt,
            request.Fee,
            request.Theme,
            status,
            request.Memo));
    }

    public Task DeleteAsync(string appointmentId, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.Open();
        // Deleting an unknown id affects no rows and raises no error.
        connection.Execute("DELETE FROM appointments WHERE appointment_id = @appointmentId;", new { appointmentId });
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AppointmentDto>> SearchAsync(AppointmentSearchQuery query, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.Open();
        // An empty or null keyword or status turns that filter off; otherwise the keyword matches
        // anywhere in name, theme or memo, with % and _ taken as plain text, and the status is
        // normalized as it is when written. Limit is clamped to 1–500, so 0 becomes 1 and 1000
        // becomes 500, and a negative offset becomes 0.
        var rows = connection.Query<AppointmentRow>("""
SELECT * FROM appointments
WHERE (@keyword = '' OR customer_name LIKE @pattern ESCAPE '\' OR theme LIKE @pattern ESCAPE '\' OR memo LIKE @pattern ESCAPE '\')
  AND (@status = '' OR status = @status)
ORDER BY scheduled_at DESC
LIMIT @limit OFFSET @offset;
""",
            new
            {
                keyword = query.Keyword ?? "",
                pattern = $"%{query.Keyword?.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%",
                status = string.IsNullOrEmpty(query.Status) ? "" : NormalizeStatus(query.Status),
                limit = Math.Clamp(query.Limit, 1, 500),
                offset = Math.Max(query.Offset, 0)
            });

        // Each row goes through AppointmentRow, which parses the stored text time back into a
        // DateTimeOffset.
        return Task.FromResult<IReadOnlyList<AppointmentDto>>(rows.Select(r => r.ToDto()).ToArray());
    }

    /// <summary>
    /// Empty keyword and status mean no filter applies, so this returns the latest scheduled_at
    /// values first, up to the clamped limit.
    /// </summary>
    public Task<IReadOnlyList<AppointmentDto>> ListUpcomingAsync(int limit = 50, CancellationToken cancellationToken = default)
        => SearchAsync(new AppointmentSearchQuery("", "", limit, 0), cancellationToken);

    public Task<RevenueSummaryDto> GetRevenueSummaryAsync(CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.Open();
        // The current month is taken in local time as "yyyy-MM" in the Gregorian calendar, matching
        // the first seven characters of stored times.
        var thisMonth = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var now = DateTimeOffset.Now.ToString("O");

        var monthCount = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM appointments WHERE substr(scheduled_at,1,7) = @m AND status = '完了';",
            new { m = thisMonth });
        // SUM over no rows yields NULL, so the value is read as long? and replaced by 0.
        var monthRevenue = connection.ExecuteScalar<long?>(
            "SELECT SUM(fee) FROM appointments WHERE substr(scheduled_at,1,7) = @m AND status = '完了';",
            new { m = thisMonth }) ?? 0;
        var totalCount = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM appointments WHERE status = '完了';");
        var totalRevenue = connection.ExecuteScalar<long?>(
            "SELECT SUM(fee) FROM appointments WHERE status = '完了';") ?? 0;
        // Counts only appointments in the default status whose stored time is not earlier, as
        // text, than now.
        var upcoming = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM appointments WHERE scheduled_at >= @now AND status = '予約';",
            new { now });

        return Task.FromResult(new RevenueSummaryDto(monthCount, monthRevenue, totalCount, totalRevenue, upcoming));
    }

    public Task<IReadOnlyList<MonthlyRevenueDto>> GetMonthlyRevenueAsync(int months = 12, CancellationToken cancellationToken = default)
    {
        using var connection = connectionFactory.Open();
        // Sorting newest first lets LIMIT keep the most recent months; the result is then
        // re-sorted oldest first. Months with no completed sessions do not appear.
        var rows = connection.Query<(string Month, int Count, long Revenue)>("""
SELECT substr(scheduled_at,1,7) AS Month, COUNT(*) AS Count, COALESCE(SUM(fee),0) AS Revenue
FROM appointments
WHERE status = '完了'
GROUP BY substr(scheduled_at,1,7)
ORDER BY Month DESC
LIMIT @months;
""", new { months });

        return Task.FromResult<IReadOnlyList<MonthlyRevenueDto>>(
            rows.Select(r => new MonthlyRevenueDto(r.Month, r.Count, r.Revenue)).OrderBy(r => r.Month).ToArray());
    }

    /// <summary>
    /// Trims the input and maps it to one of three stored values. Both cancel spellings become
    /// '取消', and any other text falls back to '予約', which is also the column default.
    /// </summary>
    private static string NormalizeStatus(string status) => status.Trim() switch
    {
        "完了" => "完了",
        "取消" or "キャンセル" => "取消",
        _ => "予約"
    };

    /// <summary>
    /// Property names mirror the snake_case columns so Dapper can map SELECT * rows by name.
    /// </summary>
    private sealed class AppointmentRow
    {
        public string appointment_id { get; init; } = "";
        public string customer_name { get; init; } = "";
        public string scheduled_at { get; init; } = "";
        public long fee { get; init; }
        public string theme { get; init; } = "";
        public string status { get; init; } = "";
        public string memo { get; init; } = "";

        /// <summary>
        /// fee arrives as long, SQLite's integer type, and is narrowed to int for the DTO.
        /// </summary>
        public AppointmentDto ToDto() => new(
            appointment_id,
            customer_name,
            DateTimeOffset.Parse(scheduled_at),
            (int)fee,
            theme,
            status,
            memo);
    }
}
