/*
 * Tests of the customer jobs, each through ICustomerRepository over the real encrypted factory.
 */
using System.Text.RegularExpressions;
using Dapper;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Customers;
using FortuneKit.Domain;

namespace FortuneKit.Data.Tests;

/// <summary>
/// Each test gets a fresh TempDatabase, so no rows carry over, and builds the repository over its
/// factory; Dispose deletes the folder afterwards. Apart from the upgrade test, every test calls
/// InitializeAsync before anything else, as the contract requires.
/// </summary>
public sealed class SqliteCustomerRepositoryTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly ICustomerRepository _repository;

    public SqliteCustomerRepositoryTests()
    {
        _repository = new SqliteCustomerRepository(_db.Factory());
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Every customer made here shares the same birth data, so only the name, kana and memo tell
    /// them apart in searches.
    /// </summary>
    private static CreateCustomerRequest NewCustomer(string name, string kana = "", string memo = "")
        => new(name, kana, new DateOnly(1990, 4, 1), new TimeOnly(7, 30), Gender.Female, "東京", memo);

    /// <summary>
    /// Sessions copy a fixed name and birth text, so only the customer id and theme vary between
    /// them.
    /// </summary>
    private Task<ReadingSessionDto> NewSession(string customerId, string theme)
        => _repository.CreateReadingSessionAsync(new CreateReadingSessionRequest(
            customerId, "rules-1", theme, "山田花子", "1990-04-01", "Female", "text", "{}"));

    [Fact]
    public async Task InitializeAsync_CreatesTablesAndIndexes()
    {
        await _repository.InitializeAsync();

        using var connection = _db.Factory().Open();
        var names = connection.Query<string>("SELECT name FROM sqlite_master;").ToArray();
        // Subset rather than Equal, because sqlite_master also lists entries SQLite makes itself,
        // such as the automatic indexes behind TEXT primary keys.
        Assert.Subset(names.ToHashSet(),
            new HashSet<string> { "customers", "reading_sessions", "idx_customers_name", "idx_sessions_customer" });
    }

    [Fact]
    public async Task InitializeAsync_UpgradesAnOlderDatabaseAndRepairsEraBirthDatesOnce()
    {
        using (var connection = _db.Factory().Open())
        {
            // The tables are built by hand in an older layout: reading_sessions lacks the copied
            // customer columns, and each birth date is stored as an era year, month and day with
            // no era named.
            connection.Execute("""
                CREATE TABLE customers (
                    customer_id TEXT PRIMARY KEY, display_name TEXT NOT NULL, kana TEXT NOT NULL DEFAULT '',
                    birth_date TEXT NOT NULL, birth_time TEXT NULL, gender TEXT NOT NULL DEFAULT 'Unknown',
                    birth_place TEXT NOT NULL DEFAULT '', memo TEXT NOT NULL DEFAULT '',
                    last_reading_theme TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE reading_sessions (
                    reading_session_id TEXT PRIMARY KEY, customer_id TEXT NOT NULL, rule_set_id TEXT NOT NULL,
                    theme TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL);
                INSERT INTO customers (customer_id, display_name, birth_date, gender, memo, created_at, updated_at) VALUES
                    ('many', 'A', '5-3-10', 'Other', '常連', '2024-01-01T00:00:00+09:00', '2024-01-01T00:00:00+09:00'),
                    ('one', 'B', '45-6-1', 'Male', '', '2024-01-01T00:00:00+09:00', '2024-01-01T00:00:00+09:00'),
                    ('month', 'C', '5-13-1', 'Male', '', '2024-01-01T00:00:00+09:00', '2024-01-01T00:00:00+09:00'),
                    ('day', 'D', '2-2-30', 'Male', '', '2024-01-01T00:00:00+09:00', '2024-01-01T00:00:00+09:00');
                """);
        }

        // The second InitializeAsync must neither fail on the already upgraded tables nor add a
        // second note, as the single 【要確認】 match below checks.
        await _repository.InitializeAsync();
        await _repository.InitializeAsync();

        using (var connection = _db.Factory().Open())
        {
            var columns = connection.Query<string>("SELECT name FROM pragma_table_info('reading_sessions');");
            Assert.Subset(columns.ToHashSet(),
                new HashSet<string> { "customer_name", "birth_date", "gender", "reading_text", "chart_snapshot_json" });
            // 'month' has month 13 and 'day' has February 30, which no era reading makes valid, so
            // both texts must stay exactly as they were.
            var left = connection.Query<string>(
                "SELECT birth_date FROM customers WHERE customer_id IN ('month', 'day') ORDER BY customer_id;");
            Assert.Equal(["2-2-30", "5-13-1"], left);
        }

        // '5-3-10' read as year 5 of the current era, Reiwa, gives 2023, so the date is rewritten.
        // Heisei, Showa and Taisho also had a year 5, so a newline and a 【要確認】 note listing those
        // three readings are appended to the existing memo. The unknown gender text 'Other' comes
        // back as Gender.Unknown.
        var many = await _repository.GetByIdAsync("many");
        Assert.Equal(new DateOnly(2023, 3, 10), many!.BirthDate);
        Assert.Equal(Gender.Unknown, many.Gender);
        Assert.StartsWith("常連\n【要確認】", many.Memo);
        Assert.Contains("令和5年＝2023年", many.Memo);
        Assert.Contains("平成5年（1993年）・昭和5年（1930年）・大正5年（1916年）", many.Memo);
        Assert.Single(Regex.Matches(many.Memo, "【要確認】"));

        // '45-6-1' must become Showa 45, that is 1970, with the memo left empty, since among those
        // eras only Showa reached a 45th year.
        var one = await _repository.GetByIdAsync("one");
        Assert.Equal(new DateOnly(1970, 6, 1), one!.BirthDate);
        Assert.Equal("", one.Memo);
    }

    [Fact]
    public async Task CreateAsync_StoresTheCustomerThatGetByIdAndCountReadBack()
    {
        await _repository.InitializeAsync();

        var created = await _repository.CreateAsync(NewCustomer("山田花子", "ヤマダハナコ"));

        Assert.Matches("^C-[0-9a-f]{16}$", created.CustomerId);
        Assert.Equal(1, await _repository.CountAsync());
        // The DTO returned by CreateAsync must equal what a later read gives, timestamps included.
        Assert.Equal(created, await _repository.GetByIdAsync(created.CustomerId));
        Assert.Null(await _repository.GetByIdAsync("C-missing"));
    }

    [Fact]
    public async Task UpdateAsync_OverwritesTheCustomerAndThrowsForAnUnknownId()
    {
        await _repository.InitializeAsync();
        var created = await _repository.CreateAsync(NewCustomer("山田花子"));

        var updated = await _repository.UpdateAsync(new UpdateCustomerRequest(
            created.CustomerId, "鈴木花子", "スズキハナコ", new DateOnly(1991, 5, 2), null, Gender.Male, "大阪", "転居"));

        Assert.Equal(updated, await _repository.GetByIdAsync(created.CustomerId));
        Assert.Equal(("鈴木花子", new DateOnly(1991, 5, 2), (TimeOnly?)null, Gender.Male, "転居"),
            (updated.DisplayName, updated.BirthDate, updated.BirthTime, updated.Gender, updated.Memo));
        // Only CreatedAt survives the update; every other field is overwritten, including the
        // birth time set to null.
        Assert.Equal(created.CreatedAt, updated.CreatedAt);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.UpdateAsync(new UpdateCustomerRequest(
            "C-missing", "x", "", new DateOnly(2000, 1, 1), null, Gender.Unknown, "", "")));
    }

    [Fact]
    public async Task DeleteAsync_RemovesTheCustomerWithTheirSessionsOnly()
    {
        await _repository.InitializeAsync();
        var gone = await _repository.CreateAsync(NewCustomer("山田花子"));
        var kept = await _repository.CreateAsync(NewCustomer("鈴木一郎"));
        await NewSession(gone.CustomerId, "恋愛");
        var keptSession = await NewSession(kept.CustomerId, "仕事");

        await _repository.DeleteAsync(gone.CustomerId);

        Assert.Null(await _repository.GetByIdAsync(gone.CustomerId));
        // Listing all sessions leaves only the kept customer's one, so deleting a customer takes
        // their sessions and nobody else's.
        Assert.Equal([keptSession], await _repository.ListReadingSessionsAsync());
    }

    [Fact]
    public async Task SearchAsync_MatchesNameKanaOrMemoNewestUpdatedFirstWithClampedPaging()
    {
        await _repository.InitializeAsync();
        var byName = await _repository.CreateAsync(NewCustomer("星野"));
        var byKana = await _repository.CreateAsync(NewCustomer("佐藤", kana: "ホシ"));
        var byMemo = await _repository.CreateAsync(NewCustomer("田中", memo: "星を見る"));
        await _repository.CreateAsync(NewCustomer("高橋"));

        // 星 is found in byName's name and byMemo's memo, and byMemo comes first because it was
        // created later and so updated most recently. byKana is not matched, because its kana is
        // ホシ, not 星.
        var star = await _repository.SearchAsync(new CustomerSearchQuery("星", 10, 0));
        Assert.Equal([byMemo.CustomerId, byName.CustomerId], star.Select(c => c.CustomerId));
        var kana = await _repository.SearchAsync(new CustomerSearchQuery("ホシ", 10, 0));
        Assert.Equal([byKana.CustomerId], kana.Select(c => c.CustomerId));

        // The tests expect a negative offset to act as zero and a limit of 1000 to return all four
        // rows. A limit of 0 still returns one row, the most recently created customer.
        Assert.Equal(4, (await _repository.SearchAsync(new CustomerSearchQuery(null, 1000, -5))).Count);
        var first = Assert.Single(await _repository.SearchAsync(new CustomerSearchQuery("", 0, -1)));
        Assert.Equal("高橋", first.DisplayName);
    }

    [Fact]
    public async Task CreateReadingSessionAsync_StoresACopyAndStampsTheCustomer()
    {
        await _repository.InitializeAsync();
        var customer = await _repository.CreateAsync(NewCustomer("山田花子"));
        await _repository.CreateAsync(NewCustomer("後から登録"));

        var session = await NewSession(customer.CustomerId, "恋愛");

        Assert.Matches("^R-[0-9a-f]{16}$", session.ReadingSessionId);
        Assert.Equal([session], await _repository.ListReadingSessionsAsync(customer.CustomerId));
        var top = (await _repository.SearchAsync(new CustomerSearchQuery("", 10, 0)))[0];
        // Creating the session stamps the customer's LastReadingTheme and sets UpdatedAt to the
        // session's CreatedAt. That lifts this customer above the one created after it.
        Assert.Equal((customer.CustomerId, "恋愛", session.CreatedAt), (top.CustomerId, top.LastReadingTheme, top.UpdatedAt));
    }

    [Fact]
    public async Task ListReadingSessions_FiltersByCustomerNewestFirstAndPages()
    {
        await _repository.InitializeAsync();
        var a = await _repository.CreateAsync(NewCustomer("A"));
        var b = await _repository.CreateAsync(NewCustomer("B"));
        var first = await NewSession(a.CustomerId, "1");
        var second = await NewSession(b.CustomerId, "2");
        var third = await NewSession(a.CustomerId, "3");

        // Sessions come newest first, both when filtered to customer A and when listed for
        // everyone.
        Assert.Equal([third, first], await _repository.ListReadingSessionsAsync(a.CustomerId));
        Assert.Equal([third, second, first], await _repository.ListReadingSessionsAsync());
        // Paging over all three with an empty id: limit 1 and offset 1 skips third and gives
        // second. Limit 0 with offset -3 still yields one row from the start, which is third.
        Assert.Equal([second], await _repository.ListReadingSessionsPageAsync("", 1, 1));
        Assert.Equal([third], await _repository.ListReadingSessionsPageAsync("", 0, -3));
    }
}
