/*
 * Kiosk configuration bound from the "Kiosk" section of appsettings.json in the application's base
 * directory. Any property missing from that section keeps the default value set here.
 */
using Microsoft.Extensions.Configuration;

namespace Ponto.Kiosk;

public sealed class KioskSettings
{
    public string ServerUrl { get; set; } = "https://localhost:7100";
    public string DeviceId { get; set; } = "PORTARIA-01";
    public string FingerprintProvider { get; set; } = "Vendor";
    public int FutronicFarn { get; set; } = 166;
    public int CameraIndex { get; set; } = 0;
    public int SyncIntervalSeconds { get; set; } = 30;

    public static KioskSettings Load()
    {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        // The file is required and loading fails without it. If the section itself is absent, Get
        // returns null and a fully default instance is used.
        return config.GetSection("Kiosk").Get<KioskSettings>() ?? new KioskSettings();
    }
}
