/*
 * Carries a recess date plus an optional start time, which may be null.
 */
namespace Ponto.Shared;

public record CompanyRecessRequest(DateOnly Date, TimeOnly? StartsAt);
