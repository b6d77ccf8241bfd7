namespace FenveTra.Contracts;

/// <summary>A variable that a catalogue MCP connector needs before it is installed.</summary>
public sealed record HermesCatalogEnvironmentVariable(string Name, string Prompt, bool Required, bool Secret);

/// <summary><paramref name="Env"/> and <paramref name="Args"/> apply to a stdio server, <paramref name="Url"/> to an HTTP one.</summary>
public sealed record McpServerCreateRequest(
    string Name,
    string? Url,
    string? Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    string Auth,
    string? BearerToken);

/// <summary>Turns an MCP server or a plugin on or off.</summary>
public sealed record McpEnabledRequest(bool Enabled);

public sealed record McpCatalogInstallRequest(string Name, IReadOnlyDictionary<string, string> Environment, bool Confirmed);

public sealed record LlmHealthDto
{
    public string Summary { get; init; } = "";
    public string? Status { get; init; }
    public bool Success { get; init; }
    public IReadOnlyList<string> Blockers { get; init; } = [];
}
