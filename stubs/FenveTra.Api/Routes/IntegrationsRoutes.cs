// Stand-in for the FenveTra API (not the product's server): the "Toolsets & Skills" page —
// toolsets and skills for every account, the verified plugin catalogue of the simulated Hermes
// engine for accounts with the Plugins grant (this file), MCP servers and the MCP catalogue for
// accounts with the MCP grant (IntegrationsMcpRoutes.cs). The plugin and MCP payloads are the
// snake_case JSON that DashboardForm.IntegrationsPage.cs reads with JsonElement.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;

namespace FenveTra.Api.Routes;

/// <summary>The body the plugin actions post: <c>{name}</c>.</summary>
public sealed record PluginActionRequest(string? Name);

public static class IntegrationsRoutes
{
    private const string Category = ApiState.IntegrationsAuditCategory;

    public static void MapIntegrationsRoutes(this WebApplication app, RouteGroupBuilder api)
    {
        api.MapGet("/toolsets", Toolsets);
        api.MapGet("/skills", Skills);

        var plugins = api.MapGroup("/hermes/plugins")
            .RequireIntegrationGrant(ApiState.CanManagePlugins, "Plugins",
                "Ce compte n’a pas la permission Plugins. Un SuperAdmin peut l’accorder dans Administration → Utilisateurs → Droits & quotas.",
                "plugins_permission_required");
        plugins.MapGet("/catalog", PluginCatalog);
        plugins.MapPost("/install", InstallPlugin);
        plugins.MapPost("/enable", (PluginActionRequest request, Caller caller, ApiState state, HttpContext http) => SetPluginEnabled(request, true, caller, state, http));
        plugins.MapPost("/disable", (PluginActionRequest request, Caller caller, ApiState state, HttpContext http) => SetPluginEnabled(request, false, caller, state, http));
        plugins.MapPost("/update", UpdatePlugin);
        plugins.MapPost("/remove", RemovePlugin);

        app.MapMcpRoutes(api);
    }

    /// <summary>Refuses with 403 (and a line in the journal) the accounts that the grant check rejects.</summary>
    internal static RouteGroupBuilder RequireIntegrationGrant(
        this RouteGroupBuilder group, Func<Account, bool> allowed, string grant, string message, string code)
    {
        group.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            if (http.Items[typeof(Caller)] is Caller caller && allowed(caller.Account)) return await next(context);
            var state = http.RequestServices.GetRequiredService<ApiState>();
            var account = (http.Items[typeof(Caller)] as Caller)?.Account;
            state.AddAudit(Category, "Accès refusé", account, null, $"{http.Request.Method} {http.Request.Path}",
                $"Permission {grant} absente", http);
            return ApiErrors.Forbidden(message, code);
        });
        return group;
    }

    // ---- Toolsets and skills ----

    private static IResult Toolsets(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(new
            {
                toolsets = state.Toolsets.Select(t => new
                {
                    name = t.Name,
                    title = t.Title,
                    description = t.Description,
                    category = t.Category,
                    enabled = t.Enabled,
                    source = t.PluginName is null ? "Hermes" : $"plugin {t.PluginName}",
                    tools = t.Tools,
                }).ToList(),
            });
    }

    private static IResult Skills(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(new
            {
                skills = state.Skills.Select(s => new
                {
                    name = s.Name,
                    title = s.Title,
                    description = s.Description,
                    category = s.Category,
                    enabled = s.Enabled,
                    source = s.Source,
                }).ToList(),
            });
    }

    // ---- Plugins ----

    private static object PluginView(HermesPlugin p) => new
    {
        name = p.Name,
        catalog_name = p.CatalogName,
        description = p.Description,
        tier = p.Tier,
        installed = p.IsInstalled,
        catalog_managed = p.IsInstalled && p.InCatalog,
        installed_plugin_name = p.IsInstalled ? p.CatalogName : null,
        installed_plugin_directory = p.InstalledDirectory,
        installed_plugin_source = p.InstalledSource,
        update_available = p.IsInstalled && p.InCatalog && p.InstalledVersion != p.CatalogVersion,
        runtime_status = p.IsInstalled ? (p.Enabled ? "enabled" : "disabled") : null,
    };

    private static IResult PluginCatalog(ApiState state)
    {
        lock (state.Sync) return Results.Json(new { entries = state.Plugins.Select(PluginView).ToList() });
    }

    private static IResult InstallPlugin(PluginActionRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return ApiErrors.BadRequest("Indiquez le plugin à installer.", "plugin_name_required");
        lock (state.Sync)
        {
            var plugin = state.FindCatalogPlugin(request.Name);
            if (plugin is null)
                return ApiErrors.NotFound($"Le plugin « {request.Name.Trim()} » n’est pas publié dans le catalogue vérifié.");
            if (plugin.IsInstalled)
                return ApiErrors.Error(StatusCodes.Status409Conflict, $"Le plugin « {plugin.Name} » est déjà installé.", "plugin_already_installed");
            state.InstallPlugin(plugin, DateTimeOffset.UtcNow);
            state.AddAudit(Category, "Plugin installé", caller.Account, null, plugin.CatalogName,
                $"Version {plugin.InstalledVersion} · capacités : {string.Join(", ", plugin.InstalledCapabilities)}", http);
            return Results.Json(PluginView(plugin));
        }
    }

    /// <summary>The installed, catalogue-managed plugin the request names, or the refusal.</summary>
    private static IResult? FindManagedPlugin(ApiState state, string? name, out HermesPlugin plugin)
    {
        plugin = null!;
        if (string.IsNullOrWhiteSpace(name)) return ApiErrors.BadRequest("Indiquez le plugin concerné.", "plugin_name_required");
        var found = state.FindInstalledPlugin(name);
        if (found is null)
            return ApiErrors.Error(StatusCodes.Status404NotFound, $"Aucun plugin installé ne s’appelle « {name.Trim()} ».", "plugin_not_installed");
        if (!found.InCatalog)
            return ApiErrors.Error(StatusCodes.Status409Conflict,
                $"Le plugin « {found.Name} » a été installé hors du catalogue vérifié : il se gère directement sur le serveur Hermes.",
                "plugin_not_catalog_managed");
        plugin = found;
        return null;
    }

    private static IResult SetPluginEnabled(PluginActionRequest request, bool enabled, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            if (FindManagedPlugin(state, request.Name, out var plugin) is { } refusal) return refusal;
            if (plugin.Enabled != enabled)
            {
                state.SetPluginEnabled(plugin, enabled);
                state.AddAudit(Category, enabled ? "Plugin activé" : "Plugin désactivé", caller.Account, null, plugin.CatalogName,
                    $"Version {plugin.InstalledVersion}", http);
            }
            return Results.Json(PluginView(plugin));
        }
    }

    private static IResult UpdatePlugin(PluginActionRequest request, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            if (FindManagedPlugin(state, request.Name, out var plugin) is { } refusal) return refusal;
            if (plugin.InstalledSource != "user")
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le plugin « {plugin.Name} » est fourni avec Hermes : il est mis à jour avec le moteur.", "plugin_bundled");
            if (plugin.InstalledVersion == plugin.CatalogVersion)
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le plugin « {plugin.Name} » est déjà à jour (version {plugin.InstalledVersion}).", "plugin_up_to_date");

            // The page's confirmation of the update is the consent to the capabilities it adds.
            var added = ApiState.AddedCapabilities(plugin);
            var previous = plugin.InstalledVersion;
            state.UpdatePlugin(plugin);
            state.AddAudit(Category, "Plugin mis à jour", caller.Account, null, plugin.CatalogName,
                $"{previous} → {plugin.InstalledVersion}" + (added.Count > 0 ? $" · capacités acceptées : {string.Join(", ", added)}" : ""), http);
            // Every plugin change needs the gateway to load it; a plugin without hot reload waits
            // for the next controlled restart of the engine.
            return Results.Json(new { restartRequired = true, gatewayReloaded = plugin.HotReload });
        }
    }

    private static IResult RemovePlugin(PluginActionRequest request, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            if (FindManagedPlugin(state, request.Name, out var plugin) is { } refusal) return refusal;
            if (plugin.InstalledSource != "user")
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le plugin « {plugin.Name} » est fourni avec Hermes et ne peut pas être retiré ; désactivez-le si besoin.", "plugin_bundled");
            var version = plugin.InstalledVersion;
            state.RemovePlugin(plugin);
            state.AddAudit(Category, "Plugin retiré", caller.Account, null, plugin.CatalogName, $"Version {version}", http);
            return Results.Json(PluginView(plugin));
        }
    }
}
