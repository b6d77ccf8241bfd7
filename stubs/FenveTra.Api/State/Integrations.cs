// Stand-in for the FenveTra API (not the product's server): the "Toolsets & Skills" part of the
// in-memory state — toolsets, skills and a simulated Hermes engine (plugins, MCP servers, MCP
// catalogue, catalogue installs, OAuth authorisations). Plugins bring their toolset and MCP server
// with them while installed; a catalogue install adds its server. Who may manage MCP or plugins
// follows the desktop client's own policy.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenveTra.Contracts;

namespace FenveTra.Api.State;

public sealed partial class ApiState
{
    public const string IntegrationsAuditCategory = "Intégrations";

    private static readonly Regex EnvironmentVariableName = new("^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant);

    public List<Toolset> Toolsets { get; private set; } = [];
    public List<Skill> Skills { get; private set; } = [];
    public List<HermesPlugin> Plugins { get; private set; } = [];
    public List<McpServer> McpServers { get; private set; } = [];
    public List<McpCatalogEntry> McpCatalog { get; private set; } = [];
    public List<McpOAuthFlow> McpOAuthFlows { get; } = [];
    private readonly Dictionary<string, McpInstallConfirmation> _mcpInstallConfirmations = new(StringComparer.Ordinal);

    /// <summary>Called by the constructor with the seed file.</summary>
    private void LoadIntegrationsSeed(SeedFile seed)
    {
        var integrations = seed.Integrations ?? new IntegrationsSeed();
        Toolsets = integrations.Toolsets ?? [];
        Skills = integrations.Skills ?? [];
        Plugins = integrations.Plugins ?? [];
        McpServers = integrations.McpServers ?? [];
        McpCatalog = integrations.McpCatalog ?? [];
        foreach (var plugin in Plugins.Where(p => p.IsInstalled)) AttachPluginProvisions(plugin);
    }

    // ---- Access (DesktopIntegrationAccessPolicy: only Admin is exempt; User and Collaborator need the grant) ----

    public static bool CanManageMcp(Account account) => CanManageIntegration(account, account.CanManageMcp);

    public static bool CanManagePlugins(Account account) => CanManageIntegration(account, account.CanManagePlugins);

    private static bool CanManageIntegration(Account account, bool granted) =>
        !account.IsSuspended
        && (account.Role == UserRole.Admin || (account.Role is UserRole.User or UserRole.Collaborator && granted));

    // ---- Plugins ----

    /// <summary>A catalogue plugin by its display or catalogue name (for install).</summary>
    public HermesPlugin? FindCatalogPlugin(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var key = name.Trim();
        lock (Sync)
            return Plugins.FirstOrDefault(p => p.InCatalog
                && (string.Equals(p.CatalogName, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>An installed plugin by its installed name, its directory or its display name.</summary>
    public HermesPlugin? FindInstalledPlugin(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var key = name.Trim();
        lock (Sync)
            return Plugins.FirstOrDefault(p => p.IsInstalled
                && (string.Equals(p.CatalogName, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.InstalledDirectory, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Installs the catalogue's version of the plugin, enabled, with what it brings.</summary>
    public void InstallPlugin(HermesPlugin plugin, DateTimeOffset now)
    {
        lock (Sync)
        {
            plugin.InstalledVersion = plugin.CatalogVersion;
            plugin.InstalledCapabilities = [.. plugin.CatalogCapabilities];
            plugin.InstalledDirectory = plugin.CatalogName;
            plugin.InstalledSource = "user";
            plugin.InstalledAt = now;
            plugin.Enabled = true;
            AttachPluginProvisions(plugin);
        }
    }

    public void SetPluginEnabled(HermesPlugin plugin, bool enabled)
    {
        lock (Sync)
        {
            plugin.Enabled = enabled;
            AttachPluginProvisions(plugin);
        }
    }

    /// <summary>Brings the installed plugin to the catalogue's version and capabilities.</summary>
    public void UpdatePlugin(HermesPlugin plugin)
    {
        lock (Sync)
        {
            plugin.InstalledVersion = plugin.CatalogVersion;
            plugin.InstalledCapabilities = [.. plugin.CatalogCapabilities];
            AttachPluginProvisions(plugin);
        }
    }

    /// <summary>Uninstalls the plugin and drops its toolset, its MCP server and that server's OAuth flows.</summary>
    public void RemovePlugin(HermesPlugin plugin)
    {
        lock (Sync)
        {
            Toolsets.RemoveAll(t => t.PluginName == plugin.CatalogName);
            foreach (var server in McpServers.Where(s => s.PluginName == plugin.CatalogName).ToList()) DropMcpServer(server);
            plugin.InstalledVersion = null;
            plugin.InstalledDirectory = null;
            plugin.InstalledSource = null;
            plugin.InstalledCapabilities = [];
            plugin.InstalledAt = null;
            plugin.Enabled = false;
        }
    }

    /// <summary>The capabilities the catalogue's version adds to the installed one.</summary>
    public static List<string> AddedCapabilities(HermesPlugin plugin) =>
        plugin.CatalogCapabilities.Except(plugin.InstalledCapabilities, StringComparer.Ordinal).ToList();

    /// <summary>Adds (or refreshes) the toolset and MCP server an installed plugin brings, following its state.</summary>
    private void AttachPluginProvisions(HermesPlugin plugin)
    {
        if (plugin.ProvidesToolset is { } template)
        {
            var toolset = Toolsets.FirstOrDefault(t => t.PluginName == plugin.CatalogName);
            if (toolset is null)
            {
                toolset = new Toolset
                {
                    Name = template.Name,
                    Title = template.Title,
                    Description = template.Description,
                    Category = template.Category,
                    Tools = [.. template.Tools],
                    PluginName = plugin.CatalogName,
                };
                Toolsets.Add(toolset);
            }
            toolset.Enabled = plugin.Enabled;
        }
        if (plugin.ProvidesMcpServer is { } serverTemplate)
        {
            var server = McpServers.FirstOrDefault(s => s.PluginName == plugin.CatalogName);
            if (server is null)
            {
                server = new McpServer
                {
                    Name = serverTemplate.Name,
                    Transport = serverTemplate.Transport,
                    Url = serverTemplate.Url,
                    Command = serverTemplate.Command,
                    Args = [.. serverTemplate.Args],
                    Auth = "none",
                    Source = "plugin",
                    PluginName = plugin.CatalogName,
                    Tools = serverTemplate.Tools is null ? null : [.. serverTemplate.Tools],
                };
                McpServers.Add(server);
            }
            server.Enabled = plugin.Enabled;
        }
    }

    // ---- MCP servers ----

    public McpServer? FindMcpServer(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        lock (Sync) return McpServers.FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether Hermes can use the server now: enabled, authorised when it needs OAuth, and with no error.</summary>
    public static bool IsMcpServerConnected(McpServer server) =>
        server.Enabled && (server.Auth != "oauth" || server.OAuthConnected) && server.Error is null;

    /// <summary>The MCP servers Hermes can use now (the dashboard's "MCP connectés").</summary>
    public int CountConnectedMcpServers()
    {
        lock (Sync) return McpServers.Count(IsMcpServerConnected);
    }

    /// <summary>Removes a server with its pending OAuth flows.</summary>
    public void DropMcpServer(McpServer server)
    {
        lock (Sync)
        {
            McpServers.Remove(server);
            McpOAuthFlows.RemoveAll(f => f.CompletedAt is null && string.Equals(f.ServerName, server.Name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Opens an OAuth authorisation of the server for the account, valid ten minutes.</summary>
    public McpOAuthFlow StartMcpOAuthFlow(McpServer server, Account account, DateTimeOffset now)
    {
        var flow = new McpOAuthFlow
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            ServerName = server.Name,
            AccountId = account.Id,
            CreatedAt = now,
            ExpiresAt = now.AddMinutes(10),
        };
        lock (Sync) McpOAuthFlows.Add(flow);
        return flow;
    }

    public McpOAuthFlow? FindMcpOAuthFlow(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Sync) return McpOAuthFlows.FirstOrDefault(f => string.Equals(f.Id, id.Trim(), StringComparison.Ordinal));
    }

    // ---- MCP catalogue ----

    public McpCatalogEntry? FindMcpCatalogEntry(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        lock (Sync) return McpCatalog.FirstOrDefault(e => string.Equals(e.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public bool IsMcpCatalogEntryInstalled(McpCatalogEntry entry) => FindMcpServer(entry.Name) is not null;

    /// <summary>A catalogue variable as the server reads the published schema.</summary>
    public sealed record CatalogVariable(string Name, bool Required, bool Secret);

    /// <summary>
    /// The variables of a catalogue entry, read as the desktop client reads them (an array of names
    /// or of {name, prompt|description|label, required, secret}); null with the reason when the
    /// schema is invalid.
    /// </summary>
    public static List<CatalogVariable>? ReadCatalogVariables(McpCatalogEntry entry, out string? problem)
    {
        problem = null;
        var variables = new List<CatalogVariable>();
        if (entry.RequiredEnvironment is not { } schema || schema.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return variables;
        if (schema.ValueKind != JsonValueKind.Array) { problem = "le schéma des variables n’est pas une liste"; return null; }
        foreach (var item in schema.EnumerateArray())
        {
            string? name;
            var required = true;
            var secret = false;
            if (item.ValueKind == JsonValueKind.String)
            {
                name = item.GetString();
                secret = new[] { "KEY", "TOKEN", "SECRET", "PASSWORD", "PASS" }.Any(m => (name ?? "").ToUpperInvariant().Contains(m));
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                name = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                if (item.TryGetProperty("required", out var r) && r.ValueKind != JsonValueKind.Null)
                {
                    if (r.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { problem = "« required » doit valoir true ou false"; return null; }
                    required = r.ValueKind == JsonValueKind.True;
                }
                if (item.TryGetProperty("secret", out var s) && s.ValueKind != JsonValueKind.Null)
                {
                    if (s.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { problem = "« secret » doit valoir true ou false"; return null; }
                    secret = s.ValueKind == JsonValueKind.True;
                }
            }
            else { problem = "une variable n’est ni un nom ni un objet"; return null; }
            if (name is null || !EnvironmentVariableName.IsMatch(name)) { problem = "nom de variable invalide"; return null; }
            if (variables.Any(v => v.Name == name)) { problem = "variable en double : " + name; return null; }
            variables.Add(new CatalogVariable(name, required, secret));
        }
        return variables;
    }

    /// <summary>Keeps an install approval for ten minutes and returns its token.</summary>
    public McpInstallConfirmation AddMcpInstallConfirmation(McpCatalogEntry entry, Account account, Dictionary<string, string>? environment, DateTimeOffset now)
    {
        var confirmation = new McpInstallConfirmation
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            EntryName = entry.Name,
            AccountId = account.Id,
            Environment = environment,
            EnvironmentHash = environment is null ? null : HashEnvironment(environment),
            ExpiresAt = now.AddMinutes(10),
        };
        lock (Sync)
        {
            foreach (var expired in _mcpInstallConfirmations.Values.Where(c => c.ExpiresAt <= now).ToList())
                _mcpInstallConfirmations.Remove(expired.Token);
            _mcpInstallConfirmations[confirmation.Token] = confirmation;
        }
        return confirmation;
    }

    /// <summary>Takes (and spends) an unexpired approval; null when unknown or expired.</summary>
    public McpInstallConfirmation? TakeMcpInstallConfirmation(string token, DateTimeOffset now)
    {
        lock (Sync)
        {
            if (!_mcpInstallConfirmations.Remove(token, out var confirmation)) return null;
            return confirmation.ExpiresAt > now ? confirmation : null;
        }
    }

    public static string HashEnvironment(IReadOnlyDictionary<string, string> environment) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            environment.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)))));

    /// <summary>
    /// Installs a catalogue entry: Hermes checks the values (a *_URL variable must be an https
    /// address), then adds the server with the catalogue's tools. Returns the failure, or null.
    /// </summary>
    public string? InstallMcpCatalogEntry(McpCatalogEntry entry, Account account, Dictionary<string, string> environment)
    {
        lock (Sync)
        {
            var badUrl = environment.FirstOrDefault(p => p.Key.EndsWith("_URL", StringComparison.Ordinal)
                && !(Uri.TryCreate(p.Value, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps));
            if (badUrl.Key is not null)
                return $"Hermes n’a pas pu joindre le service : {badUrl.Key} doit être une adresse https complète.";

            McpServers.Add(new McpServer
            {
                Name = entry.Name,
                Transport = entry.Transport,
                Url = entry.Url,
                Command = entry.Command,
                Args = [.. entry.Args],
                Env = new Dictionary<string, string>(environment, StringComparer.Ordinal),
                Auth = "none",
                Enabled = true,
                Source = "catalog",
                Tools = [.. entry.Tools],
                CreatedByUserId = account.Id,
            });
            return null;
        }
    }
}
