/*
 * Positional record wrapping a single Status string for a fingerprint enrollment device.
 */
namespace Ponto.Shared;

public record FingerprintEnrollmentDeviceStatusDto(string Status);
