// Stand-in for the FenveTra API (not the product's server): the MCP part of the "Toolsets &
// Skills" page, for accounts with the MCP grant — the simulated Hermes engine's MCP servers (add,
// test, enable/disable, remove, OAuth authorisation through the stand-in's own /oauth/authorize
// page) and the MCP catalogue (install-request → confirmation token → install, done within the
// install call so that the reloaded page shows the server). Payloads are the snake_case JSON that
// DashboardForm.IntegrationsPage.cs reads; the add request is the contracts' McpServerCreateRequest.
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

/// <summary>The body of POST api/mcp/oauth/start.</summary>
public sealed record McpOAuthStartRequest(string? Name, string? Platform, Guid? UserId, Guid? WorkspaceId);

/// <summary>The body of POST api/mcp/catalog/install-request and api/mcp/catalog/install.</summary>
public sealed record McpCatalogInstallBody(
    string? Name, string? Source, bool? Confirmed, Dictionary<string, string?>? Environment, string? ConfirmationToken);

public static class IntegrationsMcpRoutes
{
    private const string Category = ApiState.IntegrationsAuditCategory;
    private const string OAuthPendingMessage = "Autorisation OAuth requise : utilisez « Connecter OAuth ».";
    private const int MaximumValueLength = 4096;
    private static readonly Regex ServerName = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.All);
    private static readonly Regex VariableName = new("^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant);

    internal static void MapMcpRoutes(this WebApplication app, RouteGroupBuilder api)
    {
        var mcp = api.MapGroup("/mcp")
            .RequireIntegrationGrant(ApiState.CanManageMcp, "MCP",
                "Ce compte n’a pas la permission MCP. Un SuperAdmin peut l’accorder dans Administration → Utilisateurs → Droits & quotas.",
                "mcp_permission_required");
        mcp.MapGet("", Servers);
        mcp.MapPost("/servers", AddServer);
        mcp.MapPost("/test", TestServer);
        mcp.MapPost("/set-enabled", SetServerEnabled);
        mcp.MapPost("/remove", RemoveServer);
        mcp.MapPost("/oauth/start", StartOAuth);
        mcp.MapGet("/catalog", Catalog);
        mcp.MapPost("/catalog/install-request", RequestCatalogInstall);
        mcp.MapPost("/catalog/install", InstallFromCatalog);

        // Opened in the browser by "Connecter OAuth": no bearer, the flow id is the secret.
        app.MapGet("/oauth/authorize", AuthorizePage);
    }

    // ---- Servers ----

    private static object ServerView(McpServer s) => new
    {
        name = s.Name,
        transport = s.Transport,
        url = s.Transport == "http" ? s.Url : null,
        command = s.Transport == "stdio" ? s.Command : null,
        auth = s.Auth,
        enabled = s.Enabled,
        source = s.Source,
        toolCount = ApiState.IsMcpServerConnected(s) ? s.Tools?.Count : null,
        error = s.Error ?? (s.Auth == "oauth" && !s.OAuthConnected ? OAuthPendingMessage : null),
    };

    private static IResult Servers(ApiState state)
    {
        lock (state.Sync) return Results.Json(new { servers = state.McpServers.Select(ServerView).ToList() });
    }

    private static IResult AddServer(McpServerCreateRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var name = request.Name?.Trim() ?? "";
        var url = string.IsNullOrWhiteSpace(request.Url) ? null : request.Url.Trim();
        var command = string.IsNullOrWhiteSpace(request.Command) ? null : request.Command.Trim();
        var args = (request.Args ?? []).Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        var env = request.Env ?? new Dictionary<string, string>();
        var auth = request.Auth?.Trim().ToLowerInvariant() ?? "none";

        string? problem = null;
        if (!ServerName.IsMatch(name))
            problem = "Nom invalide : 64 caractères au plus, lettres, chiffres, « . », « _ » ou « - », sans espace.";
        else if (url is not null == command is not null)
            problem = "Indiquez soit une URL HTTP, soit une commande stdio.";
        else if (auth is not ("none" or "header" or "oauth"))
            problem = "Authentification inconnue : none, header ou oauth.";
        else if (url is not null)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || url.Length > 2048
                || !(parsed.Scheme == Uri.UriSchemeHttps || (parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback))
                || !string.IsNullOrEmpty(parsed.UserInfo))
                problem = "L’URL doit être une adresse https complète (http seulement sur cette machine), sans identifiants.";
            else if (env.Count > 0 || args.Count > 0)
                problem = "Arguments et variables d’environnement ne s’appliquent qu’à un serveur stdio.";
            else if (auth == "header" && (string.IsNullOrWhiteSpace(request.BearerToken) || request.BearerToken.Length > MaximumValueLength || request.BearerToken.Any(char.IsControl)))
                problem = "Le jeton Bearer est obligatoire pour l’authentification « header ».";
            else if (auth != "header" && !string.IsNullOrEmpty(request.BearerToken))
                problem = "Un jeton Bearer n’est accepté qu’avec l’authentification « header ».";
        }
        else
        {
            if (command!.Length > 512 || command.Any(char.IsControl))
                problem = "Commande invalide.";
            else if (auth != "none" || !string.IsNullOrEmpty(request.BearerToken))
                problem = "Un serveur stdio n’utilise pas d’authentification HTTP.";
            else if (args.Count > 64 || args.Any(a => a.Length > 1024 || a.Any(char.IsControl)))
                problem = "Arguments invalides (64 au plus, un par ligne).";
            else if (env.Count > 64 || env.Any(p => !VariableName.IsMatch(p.Key) || p.Value is null || p.Value.Length > MaximumValueLength || p.Value.Any(c => c is '\r' or '\n' or '\0')))
                problem = "Variables d’environnement invalides : NOM=VALEUR, le nom en lettres, chiffres et « _ ».";
        }
        if (problem is not null)
        {
            state.AddAudit(Category, "Ajout de serveur MCP refusé", caller.Account, null, name, problem, http);
            return ApiErrors.BadRequest(problem, "mcp_server_invalid");
        }

        lock (state.Sync)
        {
            if (state.FindMcpServer(name) is not null || state.FindMcpCatalogEntry(name) is not null)
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le nom « {name} » est déjà pris par un serveur ou un connecteur du catalogue.", "mcp_server_exists");
            var server = new McpServer
            {
                Name = name,
                Transport = url is not null ? "http" : "stdio",
                Url = url,
                Command = command,
                Args = args,
                Env = new Dictionary<string, string>(env, StringComparer.Ordinal),
                Auth = auth,
                BearerToken = auth == "header" ? request.BearerToken : null,
                Enabled = true,
                Source = "config",
                CreatedByUserId = caller.Account.Id,
            };
            state.McpServers.Add(server);
            state.AddAudit(Category, "Serveur MCP ajouté", caller.Account, null, name,
                (server.Transport == "http" ? $"HTTP {url} · authentification {auth}" : $"stdio « {command} » · {args.Count} argument(s)")
                + (env.Count > 0 ? $" · variables : {string.Join(", ", env.Keys.Order(StringComparer.Ordinal))}" : ""), http);
            return Results.Json(ServerView(server), statusCode: StatusCodes.Status201Created);
        }
    }

    /// <summary>
    /// Hermes connects to the server: a disabled server, an OAuth server not yet authorised or a
    /// server whose plugin is off fails; the tools found at the last listing are reported.
    /// </summary>
    private static IResult TestServer(string? name, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            var server = state.FindMcpServer(name);
            if (server is null) return ApiErrors.NotFound($"Aucun serveur MCP ne s’appelle « {name} ».");
            string? failure = !server.Enabled ? "Le serveur est désactivé."
                : server.Auth == "oauth" && !server.OAuthConnected ? OAuthPendingMessage
                : null;
            server.LastTestedAt = DateTimeOffset.UtcNow;
            if (failure is null) server.Error = null;
            else if (server.Enabled) server.Error = failure;
            state.AddAudit(Category, failure is null ? "Test MCP réussi" : "Test MCP échoué", caller.Account, null, server.Name,
                failure ?? (server.Tools is null ? "Outils non listés" : $"{server.Tools.Count} outil(s)"), http);
            return failure is null
                ? Results.Json(new { success = true, toolCount = server.Tools?.Count })
                : Results.Json(new { success = false });
        }
    }

    /// <summary>The form fields of set-enabled and remove (application/x-www-form-urlencoded).</summary>
    private static async Task<(IFormCollection? Form, IResult? Refusal)> ReadFormAsync(HttpContext http)
    {
        if (!http.Request.HasFormContentType)
            return (null, ApiErrors.Error(StatusCodes.Status415UnsupportedMediaType,
                "Le corps doit être un formulaire (application/x-www-form-urlencoded).", "unsupported_media_type"));
        return (await http.Request.ReadFormAsync(), null);
    }

    private static IResult? FindEditableServer(ApiState state, string? name, out McpServer server)
    {
        server = null!;
        var found = state.FindMcpServer(name);
        if (found is null) return ApiErrors.NotFound($"Aucun serveur MCP ne s’appelle « {name} ».");
        if (found.Source == "plugin")
            return ApiErrors.Error(StatusCodes.Status409Conflict,
                $"Le serveur « {found.Name} » est fourni par le plugin « {found.PluginName} » : gérez-le depuis ce plugin.", "mcp_server_plugin_managed");
        server = found;
        return null;
    }

    private static async Task<IResult> SetServerEnabled(Caller caller, ApiState state, HttpContext http)
    {
        var (form, refusal) = await ReadFormAsync(http);
        if (refusal is not null) return refusal;
        if (!bool.TryParse(form!["enabled"].ToString(), out var enabled))
            return ApiErrors.BadRequest("Le champ « enabled » doit valoir true ou false.");
        lock (state.Sync)
        {
            if (FindEditableServer(state, form["name"].ToString(), out var server) is { } notFound) return notFound;
            if (server.Enabled != enabled)
            {
                server.Enabled = enabled;
                state.AddAudit(Category, enabled ? "Serveur MCP activé" : "Serveur MCP désactivé", caller.Account, null, server.Name, null, http);
            }
            return Results.Json(ServerView(server));
        }
    }

    private static async Task<IResult> RemoveServer(Caller caller, ApiState state, HttpContext http)
    {
        var (form, refusal) = await ReadFormAsync(http);
        if (refusal is not null) return refusal;
        lock (state.Sync)
        {
            if (FindEditableServer(state, form!["name"].ToString(), out var server) is { } notFound) return notFound;
            state.DropMcpServer(server);
            state.AddAudit(Category, "Serveur MCP supprimé", caller.Account, null, server.Name,
                server.Source == "catalog" ? "Connecteur du catalogue désinstallé" : $"Transport {server.Transport}", http);
            return Results.Json(new { name = server.Name, removed = true });
        }
    }

    // ---- OAuth ----

    private static IResult StartOAuth(McpOAuthStartRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (request.UserId is { } userId && userId != caller.Account.Id)
            return ApiErrors.Forbidden("L’autorisation ne peut être demandée que pour votre propre compte.", "mcp_oauth_user_mismatch");
        if (request.Platform is { } platform && !string.Equals(platform, "fenvetra", StringComparison.OrdinalIgnoreCase))
            return ApiErrors.BadRequest("Plateforme inconnue.", "mcp_oauth_platform_unknown");
        lock (state.Sync)
        {
            var server = state.FindMcpServer(request.Name);
            if (server is null) return ApiErrors.NotFound($"Aucun serveur MCP ne s’appelle « {request.Name} ».");
            if (server.Auth != "oauth" || server.Transport != "http")
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le serveur « {server.Name} » n’utilise pas OAuth.", "mcp_oauth_not_applicable");
            if (!server.Enabled)
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Activez le serveur « {server.Name} » avant de l’autoriser.", "mcp_server_disabled");
            var flow = state.StartMcpOAuthFlow(server, caller.Account, DateTimeOffset.UtcNow);
            state.AddAudit(Category, "Autorisation OAuth MCP demandée", caller.Account, null, server.Name,
                $"Lien valable jusqu’à {flow.ExpiresAt:HH:mm} UTC", http);
            var origin = $"{http.Request.Scheme}://{http.Request.Host}";
            return Results.Json(new { status = "redirect", authorizationUrl = $"{origin}/oauth/authorize?flow={flow.Id}" });
        }
    }

    /// <summary>The stand-in's authorisation page: opening the link grants the access and connects the server.</summary>
    private static IResult AuthorizePage(string? flow, ApiState state, HttpContext http)
    {
        var now = DateTimeOffset.UtcNow;
        lock (state.Sync)
        {
            var found = state.FindMcpOAuthFlow(flow);
            if (found is null)
                return Page(StatusCodes.Status404NotFound, "Lien d’autorisation inconnu",
                    "Ce lien ne correspond à aucune demande. Relancez « Connecter OAuth » depuis FenveTra.");
            var server = state.FindMcpServer(found.ServerName);
            if (found.CompletedAt is not null)
                return Page(StatusCodes.Status200OK, "Autorisation déjà accordée",
                    $"Le serveur MCP « {found.ServerName} » est déjà connecté. Vous pouvez fermer cette page.");
            if (found.ExpiresAt <= now)
                return Page(StatusCodes.Status410Gone, "Lien expiré",
                    "Ce lien d’autorisation a expiré. Relancez « Connecter OAuth » depuis FenveTra.");
            if (server is null || server.Auth != "oauth")
                return Page(StatusCodes.Status404NotFound, "Serveur introuvable",
                    $"Le serveur MCP « {found.ServerName} » n’existe plus ou n’utilise plus OAuth.");

            found.CompletedAt = now;
            server.OAuthConnected = true;
            server.Error = null;
            state.AddAudit(Category, "Autorisation OAuth MCP accordée", state.FindAccount(found.AccountId), null, server.Name,
                "Autorisation donnée dans le navigateur", http);
            return Page(StatusCodes.Status200OK, "Autorisation accordée",
                $"Le serveur MCP « {server.Name} » est connecté à Hermes. Fermez cette page et actualisez « Toolsets & Skills » dans FenveTra.");
        }
    }

    private static IResult Page(int status, string title, string message) => Results.Content($"""
        <!DOCTYPE html>
        <html lang="fr">
        <head><meta charset="utf-8"><title>FenveTra — {Html.Encode(title)}</title></head>
        <body>
          <h1>{Html.Encode(title)}</h1>
          <p>{Html.Encode(message)}</p>
        </body>
        </html>
        """, "text/html; charset=utf-8", statusCode: status);

    // ---- Catalogue ----

    private static IResult Catalog(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(new
            {
                entries = state.McpCatalog.Select(e => new
                {
                    name = e.Name,
                    description = e.Description,
                    transport = e.Transport,
                    source = e.Source,
                    installed = state.IsMcpCatalogEntryInstalled(e),
                    required_environment = e.RequiredEnvironment,
                }).ToList(),
            });
    }

    /// <summary>The catalogue entry the body names, if it may be installed now, with its variables; or the refusal.</summary>
    private static IResult? CheckInstallable(ApiState state, string? name, string? source, out McpCatalogEntry entry, out List<ApiState.CatalogVariable> variables)
    {
        entry = null!;
        variables = [];
        var found = state.FindMcpCatalogEntry(name);
        if (found is null || (source is not null && !string.Equals(source, found.Source, StringComparison.OrdinalIgnoreCase)))
            return ApiErrors.NotFound($"Le connecteur « {name} » n’est pas publié dans le catalogue.");
        if (state.IsMcpCatalogEntryInstalled(found))
            return ApiErrors.Error(StatusCodes.Status409Conflict, $"Le connecteur « {found.Name} » est déjà installé.", "mcp_already_installed");
        var read = ApiState.ReadCatalogVariables(found, out var problem);
        if (read is null)
            return ApiErrors.Error(StatusCodes.Status409Conflict,
                $"Le manifeste du connecteur « {found.Name} » est invalide ({problem}) : installation impossible.", "mcp_catalog_schema_invalid");
        entry = found;
        variables = read;
        return null;
    }

    /// <summary>The values for the entry's variables, without the empty optional ones; or the refusal.</summary>
    private static IResult? CheckEnvironment(List<ApiState.CatalogVariable> variables, Dictionary<string, string?> values, out Dictionary<string, string> environment)
    {
        environment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in values.Keys)
            if (!variables.Any(v => v.Name == key))
                return ApiErrors.BadRequest($"Variable inconnue pour ce connecteur : {key}.", "mcp_variable_unknown");
        foreach (var variable in variables)
        {
            var value = values.GetValueOrDefault(variable.Name);
            if (string.IsNullOrWhiteSpace(value))
            {
                if (variable.Required)
                    return ApiErrors.BadRequest($"La variable « {variable.Name} » est obligatoire.", "mcp_variable_required");
                continue;
            }
            if (value.Length > MaximumValueLength || value.Any(c => c is '\r' or '\n' or '\0'))
                return ApiErrors.BadRequest($"La valeur de « {variable.Name} » est invalide.", "mcp_variable_invalid");
            environment[variable.Name] = value;
        }
        return null;
    }

    private static IResult RequestCatalogInstall(McpCatalogInstallBody body, Caller caller, ApiState state, HttpContext http)
    {
        if (body.Confirmed != true)
            return ApiErrors.BadRequest("Confirmez l’installation avant de la demander.", "confirmation_required");
        lock (state.Sync)
        {
            if (CheckInstallable(state, body.Name, body.Source, out var entry, out var variables) is { } refusal) return refusal;
            Dictionary<string, string>? environment = null;
            if (body.Environment is not null)
            {
                if (CheckEnvironment(variables, body.Environment, out var checkedEnvironment) is { } invalid) return invalid;
                environment = checkedEnvironment;
            }
            else if (variables.Count > 0)
            {
                return Results.Json(new { status = "needs_configuration" });
            }
            var confirmation = state.AddMcpInstallConfirmation(entry, caller.Account, environment, DateTimeOffset.UtcNow);
            state.AddAudit(Category, "Installation MCP confirmée", caller.Account, null, entry.Name,
                "Jeton de confirmation valable 10 minutes", http);
            return Results.Json(new { status = "ready", confirmationToken = confirmation.Token });
        }
    }

    /// <summary>
    /// Installs the connector. The body is either a confirmation token from
    /// install-request (with the values approved with it), or the entry, its source and the
    /// variables entered in the client's configuration dialog.
    /// </summary>
    private static IResult InstallFromCatalog(McpCatalogInstallBody body, Caller caller, ApiState state, HttpContext http)
    {
        var now = DateTimeOffset.UtcNow;
        lock (state.Sync)
        {
            string? name = body.Name;
            string? source = body.Source;
            Dictionary<string, string?>? values = body.Environment;
            if (!string.IsNullOrWhiteSpace(body.ConfirmationToken))
            {
                var confirmation = state.TakeMcpInstallConfirmation(body.ConfirmationToken.Trim(), now);
                if (confirmation is null || confirmation.AccountId != caller.Account.Id)
                    return ApiErrors.Error(StatusCodes.Status409Conflict,
                        "La confirmation a expiré ou a déjà servi : relancez l’installation.", "mcp_confirmation_invalid");
                if (name is not null && !string.Equals(name.Trim(), confirmation.EntryName, StringComparison.OrdinalIgnoreCase))
                    return ApiErrors.BadRequest("La confirmation porte sur un autre connecteur.", "mcp_confirmation_mismatch");
                if (values is not null && confirmation.EnvironmentHash is not null)
                {
                    var sent = values.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToDictionary(p => p.Key, p => p.Value!, StringComparer.Ordinal);
                    if (ApiState.HashEnvironment(sent) != confirmation.EnvironmentHash)
                        return ApiErrors.Error(StatusCodes.Status409Conflict,
                            "Les variables ont changé depuis la confirmation : relancez l’installation.", "mcp_confirmation_mismatch");
                }
                name = confirmation.EntryName;
                values ??= confirmation.Environment?.ToDictionary(p => p.Key, p => (string?)p.Value, StringComparer.Ordinal);
            }
            else if (string.IsNullOrWhiteSpace(name) || values is null)
            {
                return ApiErrors.BadRequest(
                    "Une confirmation est nécessaire : demandez d’abord l’installation (install-request).", "confirmation_required");
            }

            if (CheckInstallable(state, name, source, out var entry, out var variables) is { } refusal) return refusal;
            if (CheckEnvironment(variables, values ?? new(), out var environment) is { } invalid) return invalid;
            var failure = state.InstallMcpCatalogEntry(entry, caller.Account, environment);
            state.AddAudit(Category, failure is null ? "Installation MCP terminée" : "Installation MCP échouée", caller.Account, null, entry.Name,
                failure ?? $"{entry.Tools.Count} outil(s)" + (environment.Count > 0 ? $" · variables : {string.Join(", ", environment.Keys.Order(StringComparer.Ordinal))}" : ""), http);
            if (failure is not null) return ApiErrors.BadRequest(failure, "mcp_install_failed");
            return Results.Json(ServerView(state.FindMcpServer(entry.Name)!));
        }
    }
}
