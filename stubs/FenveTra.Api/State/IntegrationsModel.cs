// Stand-in for the FenveTra API (not the product's server): the records of the "Toolsets & Skills"
// area — toolsets, skills, and the simulated Hermes engine's plugins, MCP servers, MCP catalogue,
// install confirmations and OAuth authorisations. The seed fills the first five through
// the "integrations" key of seed.json (IntegrationsSeed).
using System.Text.Json;

namespace FenveTra.Api.State;

/// <summary>The "integrations" key of seed.json.</summary>
public sealed class IntegrationsSeed
{
    public List<Toolset>? Toolsets { get; set; }
    public List<Skill>? Skills { get; set; }
    public List<HermesPlugin>? Plugins { get; set; }
    public List<McpServer>? McpServers { get; set; }
    public List<McpCatalogEntry>? McpCatalog { get; set; }
}

/// <summary>A group of tools the agents can call.</summary>
public sealed class Toolset
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public bool Enabled { get; set; } = true;
    public List<string> Tools { get; set; } = [];
    /// <summary>The catalogue name of the plugin that brings it (null: built into Hermes).</summary>
    public string? PluginName { get; set; }
}

/// <summary>A skill (a know-how the agents apply).</summary>
public sealed class Skill
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Source { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// A plugin of the verified catalogue (or one installed outside it: <see cref="InCatalog"/> false).
/// Installed when <see cref="InstalledVersion"/> is set.
/// </summary>
public sealed class HermesPlugin
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Name in the catalogue; the installed plugin's name too.</summary>
    public string CatalogName { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>officiel, partenaire or communautaire.</summary>
    public string? Tier { get; set; }
    public bool InCatalog { get; set; } = true;
    public string CatalogVersion { get; set; } = "";
    /// <summary>What the catalogue's version of the plugin may do.</summary>
    public List<string> CatalogCapabilities { get; set; } = [];
    /// <summary>False: a change needs an engine restart; true: the gateway reloads it at once.</summary>
    public bool HotReload { get; set; } = true;

    public string? InstalledVersion { get; set; }
    public string? InstalledDirectory { get; set; }
    /// <summary>user (installed by an account: may be updated and removed) or bundled (shipped with Hermes).</summary>
    public string? InstalledSource { get; set; }
    public List<string> InstalledCapabilities { get; set; } = [];
    public bool Enabled { get; set; }
    public DateTimeOffset? InstalledAt { get; set; }

    /// <summary>The toolset the plugin adds while installed.</summary>
    public Toolset? ProvidesToolset { get; set; }
    /// <summary>The MCP server the plugin runs while installed (source "plugin").</summary>
    public McpServer? ProvidesMcpServer { get; set; }

    public bool IsInstalled => InstalledVersion is not null;
}

/// <summary>An MCP server configured in Hermes.</summary>
public sealed class McpServer
{
    public string Name { get; set; } = "";
    /// <summary>http or stdio.</summary>
    public string Transport { get; set; } = "http";
    public string? Url { get; set; }
    public string? Command { get; set; }
    public List<string> Args { get; set; } = [];
    /// <summary>Secret values: never served.</summary>
    public Dictionary<string, string> Env { get; set; } = new(StringComparer.Ordinal);
    /// <summary>none, header (bearer token) or oauth.</summary>
    public string Auth { get; set; } = "none";
    /// <summary>Secret: never served.</summary>
    public string? BearerToken { get; set; }
    public bool OAuthConnected { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>config (added by hand), catalog (installed from the MCP catalogue) or plugin.</summary>
    public string Source { get; set; } = "config";
    /// <summary>The catalogue name of the plugin that runs it (source "plugin").</summary>
    public string? PluginName { get; set; }
    /// <summary>The tools Hermes found on the server (null: never listed, e.g. a server added by hand).</summary>
    public List<string>? Tools { get; set; }
    /// <summary>The last connection error, cleared by a successful test or authorisation.</summary>
    public string? Error { get; set; }
    public DateTimeOffset? LastTestedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
}

/// <summary>A connector of the MCP catalogue.</summary>
public sealed class McpCatalogEntry
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Transport { get; set; } = "stdio";
    public string Source { get; set; } = "fenvetra";
    public string? Url { get; set; }
    public string? Command { get; set; }
    public List<string> Args { get; set; } = [];
    /// <summary>
    /// The variable schema as published: an array of names or of {name, prompt, required, secret};
    /// any other shape is an invalid schema and the connector cannot be installed.
    /// </summary>
    public JsonElement? RequiredEnvironment { get; set; }
    public List<string> Tools { get; set; } = [];
}

/// <summary>A catalogue install approved by install-request, waiting for the install call.</summary>
public sealed class McpInstallConfirmation
{
    public string Token { get; set; } = "";
    public string EntryName { get; set; } = "";
    public Guid AccountId { get; set; }
    /// <summary>Hash of the variables approved with the token (null: none were sent).</summary>
    public string? EnvironmentHash { get; set; }
    public Dictionary<string, string>? Environment { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>An OAuth authorisation of an MCP server, completed by the stand-in's own authorisation page.</summary>
public sealed class McpOAuthFlow
{
    public string Id { get; set; } = "";
    public string ServerName { get; set; } = "";
    public Guid AccountId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
