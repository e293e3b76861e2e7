/*
 * Positional records carry photo-punch review data: one incoming review decision, plus outgoing
 * shapes for pending items and reviewed history.
 */
namespace Ponto.Shared;

public record PhotoPunchReviewRequest(
    Guid? EmployeeId,
    bool Approve,
    DateTime? SelectedTimestampLocal,
    string? Reason);

public record PhotoPunchReviewDto(
    Guid Id,
    string Cpf,
    string CapturedLocal,
    string? DeviceId,
    bool HasPhoto,
    Guid? SuggestedEmployeeId);

/// <summary>
/// Timestamps here are preformatted strings, unlike the nullable DateTime in the request.
/// </summary>
public record PhotoPunchHistoryDto(
    Guid Id,
    string Cpf,
    string CapturedLocal,
    string Status,
    string ReviewedBy,
    string ReviewedLocal,
    string? EmployeeName,
    string? SelectedTimestampLocal,
    string? Reason);
