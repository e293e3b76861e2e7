/*
 * Positional records for punch data: employee templates with work hours, device punch requests
 * with their results, and photo punches identified by Cpf instead of an employee id.
 */
namespace Ponto.Shared;

public record TemplateDto(
    Guid EmployeeId,
    string EmployeeName,
    string? Registration,
    string? Role,
    string WorkStart,
    string WorkEnd,
    int BreakMinutes,
    string TemplateBase64);

public record DeviceEntryRequest(
    Guid ClientId,
    Guid EmployeeId,
    DateTime TimestampUtc,
    string PhotoBase64,
    string? DeviceId);

/// <summary>
/// The last three parameters have defaults, so callers may pass only the first four values.
/// </summary>
public record DeviceEntryResponse(
    bool Duplicate,
    EntryType Type,
    string EmployeeName,
    DateTime TimestampUtc,
    DateTime? TimestampLocal = null,
    bool Rejected = false,
    string? Message = null);

public record SubmitPhotoPunchRequest(
    Guid ClientId,
    string Cpf,
    DateTime CapturedUtc,
    string PhotoBase64,
    string? DeviceId);
