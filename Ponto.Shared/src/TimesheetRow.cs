/*
 * Immutable record of one employee's day, holding punches as text, worked and expected minutes, an
 * optional balance and optional punch details.
 */
namespace Ponto.Shared;

public record TimesheetRow(
    DateOnly Date,
    Guid EmployeeId,
    string EmployeeName,
    string Punches,
    int WorkedMinutes,
    int ExpectedMinutes,
    int? BalanceMinutes,
    string Notes,
    IReadOnlyList<TimesheetPunch>? PunchDetails = null,
    string? WorkStart = null,
    string? WorkEnd = null,
    int BreakMinutes = 0);
