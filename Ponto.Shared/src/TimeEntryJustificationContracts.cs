/*
 * Records for sending a justification reason and returning it with author and creation time.
 */
namespace Ponto.Shared;

public record TimeEntryJustificationRequest(string Reason);

public record TimeEntryJustificationDto(
    Guid Id,
    string Reason,
    string CreatedBy,
    DateTime CreatedLocal);
