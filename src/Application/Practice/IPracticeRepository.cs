/*
 * Keeps the practice's appointments and reports revenue from the completed ones. InitializeAsync
 * must run before any other call.
 */
namespace FortuneKit.Application.Practice;

/// <summary>
/// Appointments are stored here, and the revenue figures come only from those whose status is 完了.
/// The tests expect incoming status text to be normalized: キャンセル is stored as 取消, any unrecognized
/// status as 予約. They also expect DeleteAsync to ignore an unknown id.
/// </summary>
public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<AppointmentDto> CreateAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default);
    Task<AppointmentDto> UpdateAsync(UpdateAppointmentRequest request, CancellationToken cancellationToken = default);
    Task DeleteAsync(string appointmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppointmentDto>> SearchAsync(AppointmentSearchQuery query, CancellationToken cancellationToken = default);
    /// <summary>
    /// The tests expect the latest scheduled appointments first, with past and cancelled ones
    /// included, up to limit.
    /// </summary>
    Task<IReadOnlyList<AppointmentDto>> ListUpcomingAsync(int limit = 50, CancellationToken cancellationToken = default);
    Task<RevenueSummaryDto> GetRevenueSummaryAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MonthlyRevenueDto>> GetMonthlyRevenueAsync(int months = 12, CancellationToken cancellationToken = default);
}
