/*
 * Immutable records for fingerprint enrollment requests and replies, where templates travel as
 * Base64 strings, singly or in lists, tagged with an integer finger index.
 */
namespace Ponto.Shared;

public record FingerprintEnrollRequest(string TemplateBase64, int FingerIndex);
public record FingerprintEnrollBatchRequest(IReadOnlyList<string> TemplatesBase64, int FingerIndex);

public record FingerprintEnrollmentCreateRequest(Guid EmployeeId, int FingerIndex);

public record FingerprintEnrollmentClaimDto(
    Guid Id,
    Guid EmployeeId,
    string EmployeeName,
    int FingerIndex,
    string? DeviceId);

/// <summary>
/// Both list parameters default to null, so callers may pass only the device, single template and
/// error.
/// </summary>
public record FingerprintEnrollmentResultRequest(
    string? DeviceId,
    string? TemplateBase64,
    string? Error,
    IReadOnlyList<string>? TemplatesBase64 = null,
    IReadOnlyList<int>? TemplateFingerIndices = null);

public record FingerprintEnrollmentStatusDto(
    Guid Id,
    string Status,
    string? Error,
    string EmployeeName,
    int FingerIndex);
