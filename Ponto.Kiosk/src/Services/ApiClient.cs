/*
 * Wraps one HttpClient for the configured server and serves two callers. The kiosk authenticates
 * with a device token kept in KioskCredentialStore and sent as a default bearer header. An
 * administrator session uses a login token that Auth attaches per request. Activation stores the
 * company id, company name and token, then installs the token. On construction, a stored token is
 * reused only if a company id is also stored. Device calls cover template download, fingerprint
 * enrollment claims and results, time entries and photo requests.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Ponto.Shared;

namespace Ponto.Kiosk.Services;

/// <summary>Cliente da API.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching for every payload
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// This is the administrator login token, kept apart from the kiosk token. Only requests built
    /// by Auth carry it.
    /// </summary>
    private string? _token;

    public ApiClient(KioskSettings settings)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        string? token = KioskCredentialStore.ReadToken();
        // A token without a company id is removed from the store, which leaves the kiosk
        // unactivated.
        if (token is not null && KioskCredentialStore.ReadCompanyId() is null)
        {
            KioskCredentialStore.ClearToken();
            token = null;
        }
        SetKioskToken(token);
    }

    /// <summary>
    /// This is read from the store on each access and is not cached.
    /// </summary>
    public Guid? CompanyId => KioskCredentialStore.ReadCompanyId();

    /// <summary>
    /// Throws on any non-2xx status. The stored company name is overwritten only when the server
    /// returns a non-blank one.
    /// </summary>
    public async Task ValidateKioskAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage response = await _http.GetAsync("api/device/ping", ct);
        response.EnsureSuccessStatusCode();
        KioskPingResponse? ping = await response.Content.ReadFromJsonAsync<KioskPingResponse>(Json, ct);
        if (!string.IsNullOrWhiteSpace(ping?.CompanyName))
            KioskCredentialStore.SaveCompanyName(ping.CompanyName);
    }

    public async Task ActivateKioskAsync(string serial, CancellationToken ct = default)
    {
        KioskActivationRequest request = new(serial.Trim(), KioskCredentialStore.GetMachineId());
        using HttpResponseMessage response = await _http.PostAsJsonAsync("api/kiosk/activate", request, Json, ct);
        // Uses the server's "error" string when the body is a JSON object that has one. A non-JSON
        // or empty body falls back to the generic message. The HTTP status code is carried on the
        // exception.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(ct);
            string message = "Não foi possível ativar o quiosque.";
            try
            {
                JsonElement document = JsonDocument.Parse(body).RootElement;
                if (document.ValueKind == JsonValueKind.Object
                    && document.TryGetProperty("error", out JsonElement error)
                    && error.ValueKind == JsonValueKind.String)
                    message = error.GetString() ?? message;
            }
            catch (JsonException) { }
            throw new HttpRequestException(message, null, response.StatusCode);
        }

        KioskActivationResponse activation = await response.Content.ReadFromJsonAsync<KioskActivationResponse>(Json, ct)
            ?? throw new InvalidOperationException("O servidor retornou uma ativação vazia.");
        // The company id is written before the token, so an interruption between the writes cannot
        // leave a token that the constructor would discard.
        KioskCredentialStore.SaveCompanyId(activation.CompanyId);
        KioskCredentialStore.SaveCompanyName(activation.CompanyName);
        KioskCredentialStore.SaveToken(activation.KioskToken);
        SetKioskToken(activation.KioskToken);
    }

    public void ClearKioskToken()
    {
        KioskCredentialStore.ClearToken();
        SetKioskToken(null);
    }

    /// <summary>
    /// A literal JSON null body yields an empty list, while a failing status throws.
    /// </summary>
    public async Task<List<TemplateDto>> GetTemplatesAsync(CancellationToken ct)
        => await _http.GetFromJsonAsync<List<TemplateDto>>("api/device/templates", Json, ct) ?? new();

    public async Task<List<TemplateDto>> GetFingerprintEnrollmentGalleryAsync(CancellationToken ct)
        => await _http.GetFromJsonAsync<List<TemplateDto>>("api/device/fingerprint-enrollment-gallery", Json, ct) ?? new();

    /// <summary>
    /// A 204 response means nothing is pending for this device and returns null. The device id is
    /// escaped because it goes into the query string.
    /// </summary>
    public async Task<FingerprintEnrollmentClaimDto?> GetPendingFingerprintEnrollmentAsync(string deviceId, CancellationToken ct)
    {
        string relativeUrl = "api/device/fingerprint-enrollments/next?deviceId="
            + Uri.EscapeDataString(deviceId);
        using HttpResponseMessage response = await _http.GetAsync(relativeUrl, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<FingerprintEnrollmentClaimDto>(Json, ct);
    }

    public async Task<FingerprintEnrollmentDeviceStatusDto> GetFingerprintEnrollmentStatusAsync(
        Guid id, string deviceId, CancellationToken ct)
    {
        string url = $"api/device/fingerprint-enrollments/{id}/status?deviceId={Uri.EscapeDataString(deviceId)}";
        return await _http.GetFromJsonAsync<FingerprintEnrollmentDeviceStatusDto>(url, Json, ct)
            ?? throw new InvalidOperationException("O servidor retornou um estado biométrico vazio.");
    }

    public async Task CompleteFingerprintEnrollmentAsync(
        Guid id, string deviceId, IReadOnlyList<byte[]>? templates, string? error, CancellationToken ct,
        IReadOnlyList<int>? fingerIndices = null)
    {
        // Long error text is cut to 1000 characters; a 1500-character message sends only its first
        // 1000. A null template list is sent as a null array.
        if (error?.Length > 1000) error = error[..1000];
        FingerprintEnrollmentResultRequest request = new(deviceId, null, error,
            templates?.Select(Convert.ToBase64String).ToArray(), fingerIndices);
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            $"api/device/fingerprint-enrollments/{id}/complete", request, Json, ct);
        // The raw response body and the numeric status go into the exception message.
        if (!response.IsSuccessStatusCode)
        {
            string details = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"O servidor recusou o resultado do cadastro biométrico ({(int)response.StatusCode}): {details}",
                null, response.StatusCode);
        }
    }

    /// <summary>
    /// A 409 response carries a rejection reason, which is returned as a normal result. A 400 or
    /// 404 returns null without reading the body. Any other failure throws.
    /// </summary>
    public async Task<DeviceEntryResponse?> PostEntryAsync(DeviceEntryRequest req, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("api/device/time-entries", req, Json, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            return await resp.Content.ReadFromJsonAsync<DeviceEntryResponse>(Json, ct); // rejeição com motivo
        if (resp.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DeviceEntryResponse>(Json, ct);
    }

    public async Task SubmitPhotoRequestAsync(SubmitPhotoPunchRequest request, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync("api/device/photo-requests", request, Json, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A failed status throws a generic invalid-credentials message. On success the login token
    /// replaces any earlier one.
    /// </summary>
    public async Task LoginAsync(string user, string pass)
    {
        using var resp = await _http.PostAsJsonAsync("api/auth/login", new LoginRequest(user, pass), Json);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Usuário ou senha inválidos.");
        var data = await resp.Content.ReadFromJsonAsync<LoginResponse>(Json);
        _token = data!.Token;
    }

    /// <summary>
    /// Only the administrator token is dropped; the kiosk token in the default headers stays.
    /// </summary>
    public void Logout() => _token = null;

    public async Task<List<EmployeeDto>> GetEmployeesAsync()
    {
        using var req = Auth(HttpMethod.Get, "api/employees");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<EmployeeDto>>(Json) ?? new();
    }

    public async Task EnrollFingerprintAsync(Guid employeeId, byte[] template, int fingerIndex)
    {
        using var req = Auth(HttpMethod.Post, $"api/employees/{employeeId}/fingerprints");
        req.Content = JsonContent.Create(new FingerprintEnrollRequest(Convert.ToBase64String(template), fingerIndex), options: Json);
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
    }

    public async Task EnrollFingerprintBatchAsync(
        Guid employeeId, IReadOnlyList<byte[]> templates, int fingerIndex, CancellationToken ct)
    {
        using var req = Auth(HttpMethod.Post, $"api/employees/{employeeId}/fingerprints/batch");
        req.Content = JsonContent.Create(
            new FingerprintEnrollBatchRequest(
                templates.Select(Convert.ToBase64String).ToArray(), fingerIndex),
            options: Json);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A per-request Authorization header overrides HttpClient's default one. When no admin token
    /// is set, the kiosk default header, if present, is what the request sends.
    /// </summary>
    private HttpRequestMessage Auth(HttpMethod m, string url)
    {
        var r = new HttpRequestMessage(m, url);
        if (_token != null) r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return r;
    }

    /// <summary>
    /// This changes the header for every later request on the shared client, and null removes it.
    /// </summary>
    private void SetKioskToken(string? token)
        => _http.DefaultRequestHeaders.Authorization = token is null
            ? null
            : new AuthenticationHeaderValue("Bearer", token);

    private sealed record KioskActivationRequest(string Serial, string MachineId);
    private sealed record KioskPingResponse(string? CompanyName);
    private sealed record KioskActivationResponse(string KioskToken, Guid CompanyId, string CompanyName);
}
