/*
 * A short use of the data layer: opens the encrypted database named by the arguments, adds a
 * customer with a reading session, books one appointment and completes another, then prints what
 * the repositories hold.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;

// Both repositories share one connection factory, so they read and write the same encrypted file,
// and each runs InitializeAsync before any other call on it. Rows from earlier runs stay in the
// file, so running the program again adds another customer and two more appointments, and the
// printed counts grow. Without both a path and a key, the program writes the usage line and exits
// with code 2.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <database path> <key>");
    return 2;
}

var factory = new SqliteConnectionFactory(new SqliteDataOptions(args[0], args[1]));
ICustomerRepository customers = new SqliteCustomerRepository(factory);
IPracticeRepository practice = new SqlitePracticeRepository(factory);
await customers.InitializeAsync();
await practice.InitializeAsync();

var customer = await customers.CreateAsync(new CreateCustomerRequest(
    "山田花子", "ヤマダハナコ", new DateOnly(1990, 4, 1), new TimeOnly(7, 30), Gender.Female, "東京", ""));
// The session keeps its own copies of the customer's name, birth date text and gender name, taken
// here from the created customer.
await customers.CreateReadingSessionAsync(new CreateReadingSessionRequest(
    customer.CustomerId, "basic", "恋愛", customer.DisplayName, "1990-04-01", customer.Gender.ToString(), "良い流れです。", "{}"));

var now = DateTimeOffset.Now;
await practice.CreateAsync(new CreateAppointmentRequest(customer.DisplayName, now.AddDays(7), 5000, "仕事", "予約", ""));
var done = await practice.CreateAsync(new CreateAppointmentRequest(customer.DisplayName, now, 8000, "恋愛", "予約", ""));
// UpdateAsync overwrites every field, so the unchanged ones are passed back from the created
// appointment, and only the status and memo change. Setting the status to 完了 is what makes this
// appointment count as revenue in the summary printed below.
await practice.UpdateAsync(new UpdateAppointmentRequest(
    done.AppointmentId, done.CustomerName, done.ScheduledAt, done.Fee, done.Theme, "完了", "鑑定済み"));

var found = await customers.SearchAsync(new CustomerSearchQuery("", 50, 0));
Console.WriteLine($"customers: {found.Count}");
foreach (var c in found)
{
    Console.WriteLine($"  {c.CustomerId} {c.DisplayName} {c.BirthDate:yyyy-MM-dd} last theme: {c.LastReadingTheme}");
}

Console.WriteLine($"sessions of {customer.CustomerId}:");
foreach (var s in await customers.ListReadingSessionsAsync(customer.CustomerId))
{
    Console.WriteLine($"  {s.ReadingSessionId} {s.Theme} {s.ReadingText}");
}

Console.WriteLine("appointments:");
foreach (var a in await practice.ListUpcomingAsync())
{
    Console.WriteLine($"  {a.ScheduledAt:yyyy-MM-dd HH:mm} {a.CustomerName} {a.Theme} {a.Fee} {a.Status}");
}

var summary = await practice.GetRevenueSummaryAsync();
Console.WriteLine($"this month: {summary.MonthCount} completed, {summary.MonthRevenue} yen; "
    + $"all time: {summary.TotalCount} completed, {summary.TotalRevenue} yen; upcoming: {summary.UpcomingCount}");
return 0;
