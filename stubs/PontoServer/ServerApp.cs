// Stand-in for the Ponto server, which is not in this repo: only the calls the kiosk makes, plus the
// admin calls that let a person drive the kiosk's jobs. State lives in memory, seeded from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using Ponto.Shared;

namespace Ponto.Server;

public sealed record SeedCompany(Guid Id, string Name);
public sealed record SeedSerial(string Serial, bool Blocked);
public sealed record SeedAdmin(string Username, string Password);
public sealed record SeedEmployee(
    Guid Id, string Name, string? Registration, string Role, string WorkStart, string WorkEnd,
    int BreakMinutes, int WorkDays, string Cpf, bool IsActive);
public sealed record Seed(SeedCompany Company, List<SeedSerial> Serials, SeedAdmin Admin, List<SeedEmployee> Employees);

public sealed record ActivationRequest(string Serial, string MachineId);
public sealed record ActivationResponse(string KioskToken, Guid CompanyId, string CompanyName);

public static class ServerApp
{
    private static readonly EntryType[] DayWithBreak =
        [EntryType.Entrada, EntryType.SaidaIntervalo, EntryType.RetornoIntervalo, EntryType.Saida];
    private static readonly EntryType[] DayWithoutBreak = [EntryType.Entrada, EntryType.Saida];

    private sealed record Template(Guid EmployeeId, int FingerIndex, string TemplateBase64);
    private sealed record Entry(Guid ClientId, Guid EmployeeId, DateTime TimestampUtc, EntryType Type);
    private sealed class Enrollment(Guid employeeId, int fingerIndex)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid EmployeeId { get; } = employeeId;
        public int FingerIndex { get; } = fingerIndex;
        public string Status { get; set; } = "Pending";
        public string? Error { get; set; }
        public string? DeviceId { get; set; }
    }

    public static WebApplication Create(string url)
    {
        var seed = JsonSerializer.Deserialize<Seed>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("seed.json está vazio.");
        var gate = new object();
        var blockedSerials = seed.Serials.Where(s => s.Blocked).Select(s => s.Serial).ToHashSet();
        var kioskTokens = new Dictionary<string, string>();
        var adminTokens = new Dictionary<string, DateTime>();
        var templates = new List<Template>();
        var entries = new List<Entry>();
        var photoRequests = new List<SubmitPhotoPunchRequest>();
        var enrollments = new List<Enrollment>();

        SeedEmployee? Employee(Guid id) => seed.Employees.FirstOrDefault(e => e.Id == id);
        string? Bearer(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
        }
        bool IsKiosk(HttpContext http) => Bearer(http) is { } token
            && kioskTokens.TryGetValue(token, out var serial) && !blockedSerials.Contains(serial);
        bool IsAdmin(HttpContext http) => Bearer(http) is { } token
            && adminTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
        string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        TemplateDto ToDto(Template t)
        {
            var e = Employee(t.EmployeeId)!;
            return new(e.Id, e.Name, e.Registration, e.Role, e.WorkStart, e.WorkEnd, e.BreakMinutes, t.TemplateBase64);
        }
        // A new capture of a finger replaces the templates that finger had.
        void StoreTemplates(Guid employeeId, IReadOnlyList<string> list, Func<int, int> fingerOf)
        {
            var fingers = list.Select((_, i) => fingerOf(i)).ToHashSet();
            templates.RemoveAll(t => t.EmployeeId == employeeId && fingers.Contains(t.FingerIndex));
            templates.AddRange(list.Select((t, i) => new Template(employeeId, fingerOf(i), t)));
        }
        FingerprintEnrollmentStatusDto StatusOf(Enrollment e) =>
            new(e.Id, e.Status, e.Error, Employee(e.EmployeeId)!.Name, e.FingerIndex);

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        // Every handler reads and writes the shared state under one lock.
        IEndpointFilter Guard(Func<HttpContext, bool> allowed) => new GateFilter(gate, allowed);

        var open = app.MapGroup("api").AddEndpointFilter(Guard(_ => true));
        open.MapPost("kiosk/activate", (ActivationRequest request) =>
        {
            var serial = seed.Serials.FirstOrDefault(s => string.Equals(s.Serial, request.Serial?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (serial is null) return Results.BadRequest(new { error = "Serial de ativação não encontrado." });
            if (blockedSerials.Contains(serial.Serial)) return Results.BadRequest(new { error = "Este serial está bloqueado." });
            var token = NewToken();
            kioskTokens[token] = serial.Serial;
            return Results.Ok(new ActivationResponse(token, seed.Company.Id, seed.Company.Name));
        });

        open.MapPost("auth/login", (LoginRequest request) =>
        {
            if (request.Username != seed.Admin.Username || request.Password != seed.Admin.Password)
                return Results.Unauthorized();
            var token = NewToken();
            var expires = DateTime.UtcNow.AddHours(8);
            adminTokens[token] = expires;
            return Results.Ok(new LoginResponse(token, expires));
        });

        var device = app.MapGroup("api/device").AddEndpointFilter(Guard(IsKiosk));
        device.MapGet("ping", () => Results.Ok(new { companyName = seed.Company.Name }));
        device.MapGet("templates", () =>
            templates.Where(t => Employee(t.EmployeeId)!.IsActive).Select(ToDto).ToList());
        device.MapGet("fingerprint-enrollment-gallery", () => templates.Select(ToDto).ToList());

        device.MapPost("time-entries", (DeviceEntryRequest request) =>
        {
            if (entries.FirstOrDefault(e => e.ClientId == request.ClientId) is { } sent)
                return Results.Ok(new DeviceEntryResponse(true, sent.Type, Employee(sent.EmployeeId)!.Name,
                    sent.TimestampUtc, sent.TimestampUtc.ToLocalTime()));
            if (Employee(request.EmployeeId) is not { } employee) return Results.NotFound();
            var local = request.TimestampUtc.ToLocalTime();
            var day = employee.BreakMinutes > 0 ? DayWithBreak : DayWithoutBreak;
            var done = entries.Count(e => e.EmployeeId == employee.Id && e.TimestampUtc.ToLocalTime().Date == local.Date);
            if (done >= day.Length)
                return Results.Conflict(new DeviceEntryResponse(false, day[^1], employee.Name, request.TimestampUtc, local, Rejected: true));
            var entry = new Entry(request.ClientId, employee.Id, request.TimestampUtc, day[done]);
            entries.Add(entry);
            return Results.Ok(new DeviceEntryResponse(false, entry.Type, employee.Name, entry.TimestampUtc, local));
        });

        device.MapPost("photo-requests", (SubmitPhotoPunchRequest request) =>
        {
            if (photoRequests.All(p => p.ClientId != request.ClientId)) photoRequests.Add(request);
            return Results.Ok();
        });

        device.MapGet("fingerprint-enrollments/next", (string deviceId) =>
        {
            if (enrollments.FirstOrDefault(e => e.Status == "Pending") is not { } next) return Results.NoContent();
            next.Status = "InProgress";
            next.DeviceId = deviceId;
            return Results.Ok(new FingerprintEnrollmentClaimDto(
                next.Id, next.EmployeeId, Employee(next.EmployeeId)!.Name, next.FingerIndex, deviceId));
        });

        device.MapGet("fingerprint-enrollments/{id:guid}/status", (Guid id, string deviceId) =>
            enrollments.FirstOrDefault(e => e.Id == id && e.DeviceId == deviceId) is { } e
                ? Results.Ok(new FingerprintEnrollmentDeviceStatusDto(e.Status))
                : Results.NotFound());

        device.MapPost("fingerprint-enrollments/{id:guid}/complete", (Guid id, FingerprintEnrollmentResultRequest request) =>
        {
            if (enrollments.FirstOrDefault(e => e.Id == id && e.DeviceId == request.DeviceId) is not { } e)
                return Results.NotFound();
            if (e.Status != "InProgress")
                return Results.Conflict(new { error = $"O cadastro não está em andamento ({e.Status})." });
            var list = request.TemplatesBase64 ?? (request.TemplateBase64 is { } one ? [one] : []);
            if (request.TemplateFingerIndices is { } indices && indices.Count != list.Count)
                return Results.BadRequest(new { error = "Cada template precisa do seu dedo." });
            if (list.Count == 0)
            {
                e.Status = "Failed";
                e.Error = request.Error ?? "O quiosque não enviou nenhum template.";
                return Results.Ok();
            }
            StoreTemplates(e.EmployeeId, list, i => request.TemplateFingerIndices?[i] ?? e.FingerIndex);
            e.Status = "Completed";
            return Results.Ok();
        });

        var admin = app.MapGroup("api").AddEndpointFilter(Guard(IsAdmin));
        admin.MapGet("employees", () => seed.Employees.Select(e => new EmployeeDto(
            e.Id, e.Name, e.Registration, e.Role, e.WorkStart, e.WorkEnd, e.BreakMinutes, e.IsActive,
            templates.Count(t => t.EmployeeId == e.Id), false, e.WorkDays)).ToList());

        admin.MapPost("employees/{id:guid}/fingerprints/batch", (Guid id, FingerprintEnrollBatchRequest request) =>
        {
            if (Employee(id) is null) return Results.NotFound();
            StoreTemplates(id, request.TemplatesBase64, _ => request.FingerIndex);
            return Results.NoContent();
        });

        admin.MapPost("fingerprint-enrollments", (FingerprintEnrollmentCreateRequest request) =>
        {
            if (Employee(request.EmployeeId) is null) return Results.NotFound();
            var enrollment = new Enrollment(request.EmployeeId, request.FingerIndex);
            enrollments.Add(enrollment);
            return Results.Ok(StatusOf(enrollment));
        });

        admin.MapGet("fingerprint-enrollments/{id:guid}", (Guid id) =>
            enrollments.FirstOrDefault(e => e.Id == id) is { } e ? Results.Ok(StatusOf(e)) : Results.NotFound());

        admin.MapPost("fingerprint-enrollments/{id:guid}/cancel", (Guid id) =>
        {
            if (enrollments.FirstOrDefault(e => e.Id == id) is not { } e) return Results.NotFound();
            if (e.Status is "Completed" or "Failed")
                return Results.Conflict(new { error = $"O cadastro já terminou ({e.Status})." });
            e.Status = "Cancelled";
            return Results.Ok(StatusOf(e));
        });

        admin.MapGet("photo-requests", () => photoRequests.Select(p => new PhotoPunchReviewDto(
            p.ClientId, p.Cpf, p.CapturedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), p.DeviceId,
            !string.IsNullOrEmpty(p.PhotoBase64), seed.Employees.FirstOrDefault(e => e.Cpf == p.Cpf)?.Id)).ToList());

        admin.MapPost("kiosk-serials/{serial}/block", (string serial) =>
        {
            if (seed.Serials.FirstOrDefault(s => s.Serial == serial) is not { } known) return Results.NotFound();
            blockedSerials.Add(known.Serial);
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>Refuses with 401 unless allowed, then runs the handler under the state's lock.</summary>
    private sealed class GateFilter(object gate, Func<HttpContext, bool> allowed) : IEndpointFilter
    {
        // The handlers are synchronous and their bodies are read before the filter runs, so the
        // whole call happens under the lock.
        public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            lock (gate)
                return allowed(context.HttpContext) ? next(context) : ValueTask.FromResult<object?>(Results.Unauthorized());
        }
    }
}
