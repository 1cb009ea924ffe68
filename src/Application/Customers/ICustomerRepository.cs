/*
 * Keeps customers and their reading sessions. InitializeAsync must run before any other call.
 */
namespace FortuneKit.Application.Customers;

/// <summary>
/// Callers reach stored customers and their reading sessions only through this contract, which the
/// tests drive through SqliteCustomerRepository. The tests expect GetByIdAsync to return null for
/// an unknown id, UpdateAsync to throw InvalidOperationException for one, and DeleteAsync to remove
/// that customer's sessions as well.
/// </summary>
public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    Task<CustomerDetailDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default);
    Task<CustomerDetailDto> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default);
    Task DeleteAsync(string customerId, CancellationToken cancellationToken = default);
    Task<CustomerDetailDto?> GetByIdAsync(string customerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default);
    Task<ReadingSessionDto> CreateReadingSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// With the default empty customerId, the tests expect the sessions of every customer, newest
    /// first.
    /// </summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(
        string customerId = "", int limit = 100, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsPageAsync(
        string customerId, int limit, int offset, CancellationToken cancellationToken = default);
}
