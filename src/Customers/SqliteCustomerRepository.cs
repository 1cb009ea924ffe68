/*
 * Stores customers and their reading sessions in two SQLite tables, opening a fresh connection
 * from the factory for every call and closing it before returning. InitializeAsync must run first:
 * it creates the schema, adds any columns an older database lacks, and then rewrites birth dates
 * that were saved with an era year instead of a four-digit year. Dates are stored as yyyy-MM-dd
 * text and times as HH:mm. Timestamps are stored as round-trip "O" strings, and the private row
 * classes turn that text back into DTOs. All work runs synchronously and is returned as
 * already-finished tasks.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;

namespace FortuneKit.Data.Customers;

public sealed class SqliteCustomerRepository : ICustomerRepository
{
    /// <summary>
    /// Gives every method its own connection, so no connection or transaction state is kept between
    /// calls.
    /// </summary>
    private readonly ISqliteConnectionFactory _connectionFactory;

    public SqliteCustomerRepository(ISqliteConnectionFactory connectionFactory)
        => _connectionFactory = connectionFactory;

    /// <summary>
    /// The order matters: the tables must exist before EnsureColumn can inspect them, and the
    /// repair needs the customers table.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS customers (
                customer_id TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                kana TEXT NOT NULL DEFAULT '',
                birth_date TEXT NOT NULL,
                birth_time TEXT NULL,
                gender TEXT NOT NULL DEFAULT 'Unknown',
                birth_place TEXT NOT NULL DEFAULT '',
                memo TEXT NOT NULL DEFAULT '',
                last_reading_theme TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS reading_sessions (
                reading_session_id TEXT PRIMARY KEY,
                customer_id TEXT NOT NULL REFERENCES customers(customer_id),
                rule_set_id TEXT NOT NULL,
                theme TEXT NOT NULL DEFAULT '',
                customer_name TEXT NOT NULL DEFAULT '',
                birth_date TEXT NOT NULL DEFAULT '',
                gender TEXT NOT NULL DEFAULT '',
                reading_text TEXT NOT NULL DEFAULT '',
                chart_snapshot_json TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_customers_name ON customers(display_name);
            CREATE INDEX IF NOT EXISTS idx_sessions_customer ON reading_sessions(customer_id);
            """);

        // Backward-compatible column additions for older local DBs.
        EnsureColumn(connection, "reading_sessions", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "reading_sessions", "birth_date", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "reading_sessions", "gender", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "reading_sessions", "reading_text", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "reading_sessions", "chart_snapshot_json", "TEXT NOT NULL DEFAULT ''");
        // This runs on every start but only picks rows whose birth_date is not yet four-digit-year
        // shaped, so a repaired row is never touched again and its memo notice is added only once.
        RepairLegacyEraBirthDates(connection);

        return Task.CompletedTask;
    }

    public Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        var count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers;");
        return Task.FromResult(count);
    }

    /// <summary>
    /// The id is "C-" followed by the first 16 hex digits of a new GUID, 18 characters in all. The
    /// method returns the DTO built in memory rather than reading the row back.
    /// </summary>
    public Task<CustomerDetailDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var customer = new CustomerDetailDto(
            CustomerId: $"C-{Guid.NewGuid():N}"[..18],
            DisplayName: request.DisplayName, Kana: request.Kana,
            BirthDate: request.BirthDate, BirthTime: request.BirthTime,
            Gender: request.Gender, BirthPlace: request.BirthPlace,
            Memo: request.Memo, CreatedAt: now, UpdatedAt: now);

        using var connection = _connectionFactory.Open();
        // Dates, times, gender and timestamps are turned into the same text forms that CustomerRow
        // parses when it reads them back.
        connection.Execute("""
            INSERT INTO customers
                (customer_id, display_name, kana, birth_date, birth_time, gender, birth_place, memo, created_at, updated_at)
            VALUES
                (@CustomerId, @DisplayName, @Kana, @BirthDate, @BirthTime, @Gender, @BirthPlace, @Memo, @CreatedAt, @UpdatedAt);
            """, new
        {
            customer.CustomerId, customer.DisplayName, customer.Kana,
            BirthDate = FormatBirthDate(customer.BirthDate),
            BirthTime = FormatBirthTime(customer.BirthTime),
            Gender = customer.Gender.ToString(),
            customer.BirthPlace, customer.Memo,
            CreatedAt = customer.CreatedAt.ToString("O"),
            UpdatedAt = customer.UpdatedAt.ToString("O")
        });

        return Task.FromResult(customer);
    }

    /// <summary>
    /// The first connection is disposed before GetByIdAsync opens its own, so two connections are
    /// never open at once.
    /// </summary>
    public async Task<CustomerDetailDto> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        using (var connection = _connectionFactory.Open())
        {
            connection.Execute("""
                UPDATE customers SET
                    display_name = @DisplayName,
                    kana = @Kana,
                    birth_date = @BirthDate,
                    birth_time = @BirthTime,
                    gender = @Gender,
                    birth_place = @BirthPlace,
                    memo = @Memo,
                    updated_at = @UpdatedAt
                WHERE customer_id = @CustomerId;
                """, new
            {
                request.CustomerId, request.DisplayName, request.Kana,
                BirthDate = FormatBirthDate(request.BirthDate),
                BirthTime = FormatBirthTime(request.BirthTime),
                Gender = request.Gender.ToString(),
                request.BirthPlace, request.Memo,
                UpdatedAt = DateTimeOffset.Now.ToString("O")
            });
        }

        // The UPDATE does not report whether any row matched. Reading the row back turns an
        // unknown id into an InvalidOperationException.
        return await GetByIdAsync(request.CustomerId, cancellationToken)
            ?? throw new InvalidOperationException($"Customer not found: {request.CustomerId}");
    }

    /// <summary>
    /// Deleting a customer also deletes all of their reading sessions.
    /// </summary>
    public Task DeleteAsync(string customerId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        using var tx = connection.BeginTransaction();
        // Sessions are deleted before the customer so that no session is left pointing at a
        // missing customer. The transaction commits both deletes together or neither.
        connection.Execute("DELETE FROM reading_sessions WHERE customer_id = @customerId;", new { customerId }, tx);
        connection.Execute("DELETE FROM customers WHERE customer_id = @customerId;", new { customerId }, tx);
        tx.Commit();
        return Task.CompletedTask;
    }

    public Task<CustomerDetailDto?> GetByIdAsync(string customerId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        var row = connection.QuerySingleOrDefault<CustomerRow>(
            "SELECT * FROM customers WHERE customer_id = @customerId;", new { customerId });
        // Returns null when no row has that id.
        return Task.FromResult(row?.ToDetail());
    }

    /// <summary>
    /// An empty or null keyword returns every customer. Otherwise a row matches when the keyword
    /// appears anywhere in display_name, kana or memo. Results come newest-updated first.
    /// </summary>
    public Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        var keyword = query.Keyword ?? "";
        var pattern = $"%{keyword.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
        // For example, a limit of 0 becomes 1, a limit of 1000 becomes 500, and a negative offset
        // becomes 0.
        var limit = Math.Clamp(query.Limit, 1, 500);
        var offset = Math.Max(query.Offset, 0);

        var rows = connection.Query<CustomerRow>("""
            SELECT * FROM customers
            WHERE (@keyword = '' OR display_name LIKE @pattern ESCAPE '\' OR kana LIKE @pattern ESCAPE '\' OR memo LIKE @pattern ESCAPE '\')
            ORDER BY updated_at DESC
            LIMIT @limit OFFSET @offset;
            """, new { keyword, pattern, limit, offset });

        return Task.FromResult<IReadOnlyList<CustomerListItemDto>>(rows.Select(r => r.ToListItem()).ToArray());
    }

    /// <summary>
    /// Name, birth date and gender are copied into the session as given, so the session keeps them
    /// even if the customer is edited later.
    /// </summary>
    public Task<ReadingSessionDto> CreateReadingSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
    {
        var session = new ReadingSessionDto(
            ReadingSessionId: $"R-{Guid.NewGuid():N}"[..18],
            CustomerId: request.CustomerId, RuleSetId: request.RuleSetId,
            Theme: request.Theme, CreatedAt: DateTimeOffset.Now,
            CustomerName: request.CustomerName, BirthDate: request.BirthDate,
            Gender: request.Gender, ReadingText: request.ReadingText,
            ChartSnapshotJson: request.ChartSnapshotJson);

        using var connection = _connectionFactory.Open();
        // The second statement stamps the customer with this theme and time, which moves them to
        // the top of SearchAsync's updated_at ordering. An unknown customer id still inserts the
        // session and simply updates no customer row.
        connection.Execute("""
            INSERT INTO reading_sessions
                (reading_session_id, customer_id, rule_set_id, theme, customer_name, birth_date,
                 gender, reading_text, chart_snapshot_json, created_at)
            VALUES
                (@ReadingSessionId, @CustomerId, @RuleSetId, @Theme, @CustomerName, @BirthDate,
                 @Gender, @ReadingText, @ChartSnapshotJson, @CreatedAt);
            UPDATE customers SET last_reading_theme = @Theme, updated_at = @CreatedAt WHERE customer_id = @CustomerId;
            """, new
        {
            session.ReadingSessionId, session.CustomerId, session.RuleSetId,
            session.Theme, session.CustomerName, session.BirthDate,
            session.Gender, session.ReadingText, session.ChartSnapshotJson,
            CreatedAt = session.CreatedAt.ToString("O")
        });

        return Task.FromResult(session);
    }

    public Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(
        string customerId = "", int limit = 100, CancellationToken cancellationToken = default)
        => ListReadingSessionsPageAsync(customerId, limit, 0, cancellationToken);

    /// <summary>
    /// An empty or null customerId lists sessions for all customers. Limit and offset are clamped
    /// the same way as in SearchAsync.
    /// </summary>
    public Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsPageAsync(
        string customerId, int limit, int offset, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.Open();
        var rows = connection.Query<ReadingSessionRow>("""
            SELECT reading_session_id, customer_id, rule_set_id, theme, customer_name, birth_date,
                   gender, reading_text, chart_snapshot_json, created_at
            FROM reading_sessions
            WHERE (@customerId = '' OR customer_id = @customerId)
            ORDER BY created_at DESC
            LIMIT @limit OFFSET @offset;
            """, new { customerId = customerId ?? "", limit = Math.Clamp(limit, 1, 500), offset = Math.Max(offset, 0) });

        return Task.FromResult<IReadOnlyList<ReadingSessionDto>>(rows.Select(r => r.ToDto()).ToArray());
    }

    /// <summary>
    /// The property names match the column names exactly so that Dapper can map the columns without
    /// aliases.
    /// </summary>
    private sealed class ReadingSessionRow
    {
        public string reading_session_id { get; init; } = "";
        public string customer_id { get; init; } = "";
        public string rule_set_id { get; init; } = "";
        public string theme { get; init; } = "";
        public string customer_name { get; init; } = "";
        public string birth_date { get; init; } = "";
        public string gender { get; init; } = "";
        public string reading_text { get; init; } = "";
        public string chart_snapshot_json { get; init; } = "";
        public string created_at { get; init; } = "";

        public ReadingSessionDto ToDto() => new(
            reading_session_id, customer_id, rule_set_id, theme,
            ParseTimestamp(created_at),
            customer_name, birth_date, gender, reading_text, chart_snapshot_json);
    }

    /// <summary>
    /// Defaults cover empty columns. A null birth_time stays null so that "no time known" can be
    /// told apart from midnight.
    /// </summary>
    private sealed class CustomerRow
    {
        public string customer_id { get; init; } = "";
        public string display_name { get; init; } = "";
        public string kana { get; init; } = "";
        public string birth_date { get; init; } = "";
        public string? birth_time { get; init; }
        public string gender { get; init; } = "Unknown";
        public string birth_place { get; init; } = "";
        public string memo { get; init; } = "";
        public string last_reading_theme { get; init; } = "";
        public string created_at { get; init; } = "";
        public string updated_at { get; init; } = "";

        /// <summary>
        /// Gender text that does not name a Gender member falls back to Gender.Unknown instead of
        /// throwing.
        /// </summary>
        public CustomerDetailDto ToDetail() => new(
            customer_id, display_name, kana,
            ParseBirthDate(birth_date), ParseBirthTime(birth_time),
            Enum.TryParse<Gender>(gender, out var g) ? g : Gender.Unknown,
            birth_place, memo, ParseTimestamp(created_at), ParseTimestamp(updated_at));

        public CustomerListItemDto ToListItem() => new(
            customer_id, display_name, kana,
            ParseBirthDate(birth_date), ParseBirthTime(birth_time),
            Enum.TryParse<Gender>(gender, out var g) ? g : Gender.Unknown,
            last_reading_theme, ParseTimestamp(updated_at), birth_place);
    }

    private static string FormatBirthDate(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string? FormatBirthTime(TimeOnly? time) => time?.ToString("HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// The exact yyyy-MM-dd format is tried first. Any other text goes to DateOnly.Parse, which
    /// throws FormatException on a value it cannot read, such as an era date the repair could not
    /// resolve.
    /// </summary>
    private static DateOnly ParseBirthDate(string value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateOnly.Parse(value, CultureInfo.InvariantCulture);
    private static TimeOnly? ParseBirthTime(string? value) => value is null ? null : TimeOnly.Parse(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format when it reads the value back.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// 和暦の年で保存された生年月日を西暦に自動修復する。
    /// </summary>
    /// <returns>修復した日付と通知文言（候補が一つなら空）。解決できない場合は null</returns>
    internal static (DateOnly Date, string Notice)? ResolveLegacyEraBirthDate(string value, DateOnly today)
    {
        // Matches only year-month-day with a 1–3 digit year, such as "5-3-10". Four-digit years
        // never match, so a normal date returns null here.
        var match = LegacyEraDatePattern.Match(value);
        if (!match.Success)
        {
            return null;
        }

        var eraYear = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // The day is only checked against each candidate year's month length in the loop below.
        if (eraYear < 1 || month is < 1 or > 12)
        {
            return null;
        }

        var candidates = new List<(string Era, DateOnly Date)>();
        for (var i = 0; i < JapaneseEras.Length; i++)
        {
            var (name, start, yearOffset) = JapaneseEras[i];
            // YearOffset is the Gregorian year before era year 1. For example, era year 5 gives
            // 2023 with the first row and 1993 with the second.
            var year = yearOffset + eraYear;
            if (day > DateTime.DaysInMonth(year, month))
            {
                continue;
            }

            var date = new DateOnly(year, month, day);
            // The table runs newest first, so each era ends where the previous row starts. The
            // first row has no end.
            var end = i == 0 ? DateOnly.MaxValue : JapaneseEras[i - 1].Start;
            // Tracing "5-3-10" with today 2025-01-01: 2023, 1993, 1930 and 1916 each fall inside
            // their own era, so all four are candidates. "45-6-1" leaves only 1970: 2063 is in the
            // future, 2033 is past the end of its era, and 1956 is past the end of its era as
            // well.
            if (date >= start && date < end && date <= today)
            {
                candidates.Add((name, date));
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // The newest era is chosen when several fit. The notice names that choice and lists the
        // other readings so the date can be corrected by hand.
        var (era, resolved) = candidates[0];
        // A single candidate means the date is certain, so no notice is written.
        var notice = candidates.Count == 1
            ? ""
            : $"【要確認】生年月日を自動修復しました（和暦設定PCでの保存不具合）。{era}{eraYear}年＝{resolved.Year}年として復元しています。"
              + string.Join("・", candidates.Skip(1).Select(c => $"{c.Era}{eraYear}年（{c.Date.Year}年）"))
              + "の場合は顧客編集で生年月日を修正してください。";
        return (resolved, notice);
    }

    private static void RepairLegacyEraBirthDates(IDbConnection connection)
    {
        // The GLOB picks every birth_date that is not four digits, dash, two digits, dash, two
        // digits, and so finds era-year values like "5-3-10". The rows are read into an array
        // before any UPDATE runs.
        var broken = connection.Query<(string CustomerId, string BirthDate, string Memo)>(
            """
            SELECT customer_id, birth_date, memo FROM customers
            WHERE birth_date NOT GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]';
            """).ToArray();
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var row in broken)
        {
            var resolved = ResolveLegacyEraBirthDate(row.BirthDate, today);
            // Rows that cannot be resolved are left as they are.
            if (resolved is not var (date, notice))
            {
                continue;
            }

            // An existing memo gets the notice on a new line. An empty memo becomes the notice
            // itself.
            var memo = notice.Length == 0
                ? row.Memo
                : row.Memo.Length == 0 ? notice : row.Memo + "\n" + notice;
            connection.Execute(
                "UPDATE customers SET birth_date = @BirthDate, memo = @Memo WHERE customer_id = @CustomerId;",
                new { BirthDate = FormatBirthDate(date), Memo = memo, row.CustomerId });
        }
    }

    /// <summary>
    /// Adds a column only if the table lacks it, compared without regard to case, so it can run on
    /// every start.
    /// </summary>
    private static void EnsureColumn(IDbConnection connection, string table, string column, string definition)
    {
        var columns = connection.Query<string>("SELECT name FROM pragma_table_info(@table);", new { table });
        if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            connection.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition};");
        }
    }

    /// <summary>
    /// The rows must stay ordered newest era first, because ResolveLegacyEraBirthDate takes each
    /// era's end from the row before it and prefers the first match.
    /// </summary>
    private static readonly (string Name, DateOnly Start, int YearOffset)[] JapaneseEras =
    [
        ("令和", new DateOnly(2019, 5, 1), 2018),
        ("平成", new DateOnly(1989, 1, 8), 1988),
        ("昭和", new DateOnly(1926, 12, 25), 1925),
        ("大正", new DateOnly(1912, 7, 30), 1911)
    ];
    private static readonly Regex LegacyEraDatePattern = new(@"^(\d{1,3})-(\d{1,2})-(\d{1,2})$", RegexOptions.CultureInvariant);
}
