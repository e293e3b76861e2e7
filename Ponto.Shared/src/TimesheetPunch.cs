/*
 * Immutable value record for one punch: label, time and status as text, plus optional minutes.
 */
namespace Ponto.Shared;

public record TimesheetPunch(string Label, string Time, string Status, int? DurationMinutes = null);
