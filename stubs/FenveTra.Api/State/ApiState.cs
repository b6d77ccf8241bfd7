// Stand-in for the FenveTra API (not the product's server): the whole in-memory state, loaded from
// seed.json at start and lost at exit. Every read or change of the collections happens under
// `lock (state.Sync)`; the helpers below take the lock themselves (it is re-entrant), so a route
// may also hold it around several steps.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenveTra.Api.State;

public sealed partial class ApiState
{
    public object Sync { get; } = new();

    public Organization Organization { get; }
    public License License { get; }
    public List<Account> Accounts { get; }
    public List<Agent> Agents { get; }
    public List<Device> Devices { get; } = [];
    public List<AuditEntry> Audit { get; } = [];
    public LoginThrottle LoginThrottle { get; } = new();

    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    private ApiState(SeedFile seed)
    {
        Organization = seed.Organization;
        License = seed.License;
        Accounts = seed.Accounts;
        Agents = seed.Agents;
        Invoices = seed.Invoices ?? [];
        BillingSettings = seed.BillingSettings ?? new();
        ModelCatalog = seed.ModelCatalog ?? [];
        LoadWorkspaceSeed(seed);
        LoadAssistantSeed(seed);
        LoadIntegrationsSeed(seed);
    }

    public static ApiState Load(string seedPath)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new JsonStringEnumConverter() },
        };
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(seedPath), options)
            ?? throw new InvalidDataException($"Seed file {seedPath} is empty.");
        return new ApiState(seed);
    }

    public Account? FindAccountByEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        lock (Sync)
            return Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public Account? FindAccount(Guid id)
    {
        lock (Sync) return Accounts.FirstOrDefault(a => a.Id == id);
    }

    /// <summary>Records a sign-in from a device (created on first use, re-activated if revoked).</summary>
    public Device RecordDeviceSignIn(Account account, Guid deviceId, string? deviceName, DateTimeOffset now)
    {
        if (deviceId == Guid.Empty) deviceId = Guid.NewGuid();
        var name = string.IsNullOrWhiteSpace(deviceName) ? "Appareil inconnu" : deviceName.Trim();
        lock (Sync)
        {
            var device = Devices.FirstOrDefault(d => d.AccountId == account.Id && d.Id == deviceId);
            if (device is null)
            {
                device = new Device { Id = deviceId, AccountId = account.Id, FirstSeenAt = now };
                Devices.Add(device);
            }
            device.Name = name;
            device.LastLoginAt = now;
            device.RevokedAt = null;
            return device;
        }
    }

    /// <summary>Opens a session and returns its bearer token (only its hash is stored).</summary>
    public string OpenSession(Account account, Guid deviceId, DateTimeOffset now)
    {
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        lock (Sync)
            _sessions[HashToken(token)] = new Session
            {
                TokenHash = HashToken(token),
                AccountId = account.Id,
                DeviceId = deviceId,
                CreatedAt = now,
            };
        return token;
    }

    /// <summary>The unrevoked session that the token names, or null.</summary>
    public Session? FindActiveSession(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sync)
            return _sessions.TryGetValue(HashToken(token), out var session) && session.RevokedAt is null ? session : null;
    }

    public void RevokeSession(Session session, DateTimeOffset now)
    {
        lock (Sync) session.RevokedAt ??= now;
    }

    /// <summary>Revokes every open session of the account; returns how many were open.</summary>
    public int RevokeSessions(Guid accountId, DateTimeOffset now)
    {
        lock (Sync)
        {
            var open = _sessions.Values.Where(s => s.AccountId == accountId && s.RevokedAt is null).ToList();
            foreach (var session in open) session.RevokedAt = now;
            return open.Count;
        }
    }

    public AuditEntry AddAudit(
        string category, string action, Account? actor, string? actorLabel,
        string? target, string? detail, HttpContext? http)
    {
        var entry = new AuditEntry(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            category,
            action,
            actor?.Id,
            actor?.Email ?? actorLabel ?? "anonyme",
            target,
            detail,
            http?.Connection.RemoteIpAddress?.ToString(),
            http?.TraceIdentifier ?? Guid.NewGuid().ToString("N"));
        lock (Sync) Audit.Add(entry);
        return entry;
    }

    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
