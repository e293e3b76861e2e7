/*
 * Immutable records for employee data: one read shape that reports fingerprint count and photo
 * presence, and request shapes for saving an employee or updating only its work days.
 */
namespace Ponto.Shared;

public record EmployeeDto(
    Guid Id,
    string Name,
    string? Registration,
    string Role,
    string WorkStart,
    string WorkEnd,
    int BreakMinutes,
    bool IsActive,
    int FingerprintCount,
    bool HasPhoto,
    int WorkDays);

/// <summary>
/// HasBreak and WorkDays have defaults, so callers may leave them out; WorkDays is then null.
/// </summary>
public record EmployeeSaveRequest(
    string Name,
    string? Registration,
    string Role,
    string WorkStart,
    string WorkEnd,
    int BreakMinutes,
    bool IsActive,
    string? PhotoBase64,
    string Cpf,
    bool HasBreak = true,
    int? WorkDays = null);

public record EmployeeWorkDaysRequest(int WorkDays);
