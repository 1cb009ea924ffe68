/*
 * Tests of the appointment and revenue jobs, each through IPracticeRepository over the real
 * encrypted factory.
 */
using System.Globalization;
using Dapper;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Practice;

namespace FortuneKit.Data.Tests;

/// <summary>
/// Each test books through the Book helper into a fresh TempDatabase, with times offset from _now,
/// which is taken once per test instance. Book defaults to status 予約 and a fee of 5000.
/// </summary>
public sealed class SqlitePracticeRepositoryTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly IPracticeRepository _repository;
    private readonly DateTimeOffset _now = DateTimeOffset.Now;

    public SqlitePracticeRepositoryTests()
    {
        _repository = new SqlitePracticeRepository(_db.Factory());
    }

    public void Dispose() => _db.Dispose();

    private Task<AppointmentDto> Book(string name, DateTimeOffset when, string status = "予約", int fee = 5000,
        string theme = "", string memo = "")
        => _repository.CreateAsync(new CreateAppointmentRequest(name, when, fee, theme, status, memo));

    [Fact]
    public async Task InitializeAsync_CreatesTheTableAndIndex()
    {
        await _repository.InitializeAsync();

        using var connection = _db.Factory().Open();
        var names = connection.Query<string>("SELECT name FROM sqlite_master;").ToHashSet();
        Assert.Subset(names, new HashSet<string> { "appointments", "idx_appointments_when" });
    }

    [Fact]
    public async Task CreateAsync_BooksTheAppointmentWithANormalizedStatus()
    {
        await _repository.InitializeAsync();

        // The padded status is stored trimmed, as 完了, which the listing compared below shows.
        var booked = await Book("山田", _now, " 完了 ");
        Assert.Matches("^A-[0-9a-f]{16}$", booked.AppointmentId);
        Assert.Equal([booked with { Status = "完了" }], await _repository.ListUpcomingAsync());

        // キャンセル maps to 取消, and 保留, which is not a recognized status, falls back to 予約.
        Assert.Equal("取消", (await Book("B", _now, "キャンセル")).Status);
        Assert.Equal("予約", (await Book("D", _now, "保留")).Status);
    }

    [Fact]
    public async Task UpdateAsync_OverwritesAllButCreatedAtAndThrowsForAnUnknownId()
    {
        await _repository.InitializeAsync();
        var booked = await Book("山田", _now);
        // Reads created_at straight from the table, because AppointmentDto does not carry it.
        string CreatedAt()
        {
            using var connection = _db.Factory().Open();
            return connection.ExecuteScalar<string>("SELECT created_at FROM appointments;")!;
        }
        var createdAt = CreatedAt();

        var updated = await _repository.UpdateAsync(new UpdateAppointmentRequest(
            booked.AppointmentId, "鈴木", _now.AddDays(1), 8000, "仕事", "キャンセル", "変更"));

        // The update normalizes its status too, so キャンセル becomes 取消, while the created_at text
        // stays the same.
        Assert.Equal(new AppointmentDto(booked.AppointmentId, "鈴木", _now.AddDays(1), 8000, "仕事", "取消", "変更"), updated);
        Assert.Equal([updated], await _repository.ListUpcomingAsync());
        Assert.Equal(createdAt, CreatedAt());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.UpdateAsync(
            new UpdateAppointmentRequest("A-missing", "x", _now, 0, "", "予約", "")));
    }

    [Fact]
    public async Task DeleteAsync_RemovesTheAppointmentAndIgnoresAnUnknownId()
    {
        await _repository.InitializeAsync();
        var gone = await Book("山田", _now);
        var kept = await Book("鈴木", _now);

        await _repository.DeleteAsync(gone.AppointmentId);
        // Deleting an id that does not exist must complete without throwing.
        await _repository.DeleteAsync("A-missing");

        Assert.Equal([kept], await _repository.ListUpcomingAsync());
    }

    [Fact]
    public async Task SearchAsync_FiltersByKeywordAndStatusLatestFirstWithClampedPaging()
    {
        await _repository.InitializeAsync();
        var byName = await Book("星野", _now.AddDays(1));
        var byTheme = await Book("佐藤", _now.AddDays(3), "完了", theme: "星占い");
        var byMemo = await Book("田中", _now.AddDays(2), memo: "星の話");
        await Book("高橋", _now.AddDays(4), "完了");

        Task<IReadOnlyList<AppointmentDto>> Search(string? keyword, string? status, int limit = 10, int offset = 0)
            => _repository.SearchAsync(new AppointmentSearchQuery(keyword, status, limit, offset));

        // Latest scheduled first: byTheme at +3 days, byMemo at +2, byName at +1, matched by
        // theme, memo and name respectively. The fourth booking does not contain 星.
        Assert.Equal([byTheme, byMemo, byName], await Search("星", null));
        Assert.Equal([byMemo, byName], await Search("星", "予約"));
        // Of the two 完了 bookings, the one at +4 days comes first, so offset 1 with limit 1 yields
        // byTheme.
        Assert.Equal([byTheme], await Search("", "完了", limit: 1, offset: 1));
        // An empty status, like a null one, applies no filter, and offset -1 acts as zero. On the
        // next line, limit 0 still gives one row.
        Assert.Equal(4, (await Search(null, "", limit: 1000, offset: -1)).Count);
        Assert.Single(await Search(null, null, limit: 0));
    }

    [Fact]
    public async Task ListUpcomingAsync_ReturnsTheLatestScheduledUpToTheLimit()
    {
        await _repository.InitializeAsync();
        await Book("A", _now.AddDays(-1), "完了");
        var latest = await Book("B", _now.AddDays(2), "取消");
        var next = await Book("C", _now.AddDays(1));

        // Ordered by scheduled time, latest first, so the cancelled booking two days ahead leads,
        // and the limit of 2 cuts off the past, completed one.
        Assert.Equal([latest, next], await _repository.ListUpcomingAsync(2));
    }

    [Fact]
    public async Task GetRevenueSummaryAsync_SumsCompletedThisMonthAndInAllAndCountsFutureBookings()
    {
        await _repository.InitializeAsync();
        var thisMonth = new DateTimeOffset(_now.Year, _now.Month, 1, 0, 0, 0, _now.Offset);
        await Book("A", thisMonth, "完了", fee: 5000);
        await Book("B", thisMonth.AddMonths(-1), "完了", fee: 7000);
        await Book("C", thisMonth, "取消", fee: 9000);
        await Book("D", _now.AddDays(1), fee: 3000);
        await Book("E", _now.AddDays(-1), fee: 3000);
        await Book("F", thisMonth.AddMonths(1), "完了", fee: 1000);

        // This month's completed bookings are A alone: count 1, revenue 5000. All completed
        // bookings are A, B and F: count 3, revenue 5000 + 7000 + 1000 = 13000, with cancelled C
        // left out. Upcoming counts only D, a future 予約 booking; E is past, and F, though in the
        // future, is 完了.
        Assert.Equal(new RevenueSummaryDto(1, 5000, 3, 13000, 1), await _repository.GetRevenueSummaryAsync());

        // A PC set to the Japanese calendar still finds this month; the change ends with this async method.
        CultureInfo.CurrentCulture = new CultureInfo("ja-JP") { DateTimeFormat = { Calendar = new JapaneseCalendar() } };
        // Under the Japanese calendar this culture formats years as era years, so repeating the
        // assertion checks that finding this month does not depend on the current culture's
        // calendar.
        Assert.Equal(new RevenueSummaryDto(1, 5000, 3, 13000, 1), await _repository.GetRevenueSummaryAsync());
    }

    [Fact]
    public async Task GetMonthlyRevenueAsync_KeepsTheMostRecentMonthsOldestFirst()
    {
        await _repository.InitializeAsync();
        var may = new DateTimeOffset(2026, 5, 10, 10, 0, 0, TimeSpan.FromHours(9));
        await Book("A", may.AddMonths(-2), "完了", fee: 1000);
        await Book("B", may.AddMonths(-1), "完了", fee: 2000);
        await Book("C", may, "完了", fee: 3000);
        await Book("D", may.AddDays(5), "完了", fee: 4000);
        await Book("E", may.AddMonths(1), "予約", fee: 9000);

        // With months = 2 only April and May are kept, oldest first, and the earlier 1000 is
        // dropped. May holds C and D: 2 bookings, 3000 + 4000 = 7000. E is still 予約, so it adds no
        // revenue and no month of its own.
        var months = await _repository.GetMonthlyRevenueAsync(2);

        Assert.Equal([new MonthlyRevenueDto("2026-04", 1, 2000), new MonthlyRevenueDto("2026-05", 2, 7000)], months);
    }
}
