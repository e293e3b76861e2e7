namespace Ponto.Kiosk.Fingerprint;

/// <summary>
/// Fabrica o leitor conforme o KioskSettings: Simulated ou Vendor; qualquer outro
/// valor falha na hora.
/// </summary>
public static class FingerprintReaderFactory
{
    /// <summary>
    /// Matching ignores case, so "Simulated", "SIMULATED" and "simulated" all select the same
    /// reader.
    /// </summary>
    public static IFingerprintReader Create(KioskSettings settings) =>
        settings.FingerprintProvider.ToLowerInvariant() switch
        {
            "simulated" => new SimulatedFingerprintReader(),
            "vendor"    => new VendorSdkFingerprintReader(settings.FutronicFarn),
            _           => throw new InvalidOperationException(
                "FingerprintProvider inválido: '" + settings.FingerprintProvider + "'. Use Simulated ou Vendor.")
        };
}
