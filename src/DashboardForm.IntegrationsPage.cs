/*
 * Builds the integrations page: it fetches toolsets, skills and, only when the user's permissions
 * allow, the plugin catalogue, the configured MCP servers and the MCP catalogue, all in parallel,
 * then lays out summary metrics, a filterable list of toolsets and skills, plugin cards and MCP
 * server and catalogue cards on one page stack that is committed at the end. Each endpoint result
 * carries an Available flag, and a section shows a notice card instead of items when its data is
 * unavailable. Action buttons post to the server, disable themselves while a confirmation or
 * request is in flight, and refresh the page on success. After an MCP catalogue install whose
 * outcome is unknown, a pending record is kept and the button's Tag routes a later click to a
 * replay of that saved request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

/// <summary>Application Desktop FenveTra.</summary>
public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Every section is built from results fetched before any control is created, so the page
    /// appears in one step at CommitPage rather than section by section.
    /// </summary>
    private async Task LoadIntegrationsPageAsync()
    {
        // The two permissions are checked separately. A missing permission replaces the matching
        // fetch with an already completed result whose Available is false, so no request is sent
        // and later sections show an access notice rather than an error notice.
        var canManageMcp = DesktopIntegrationAccessPolicy.CanManageMcp(_api.User);
        var canManagePlugins = DesktopIntegrationAccessPolicy.CanManagePlugins(_api.User);
        // Without a navigation cancellation source the fetches run with CancellationToken.None and
        // keep going even if the user leaves the page.
        var navigationToken = _navigationCancellation?.Token ?? CancellationToken.None;
        var toolsetsTask = FetchPageEndpointAsync<JsonElement>(
            "api/toolsets", "toolsets Hermes", navigationToken);
        var skillsTask = FetchPageEndpointAsync<JsonElement>(
            "api/skills", "skills Hermes", navigationToken);
        var pluginsTask = canManagePlugins
            ? FetchPageEndpointAsync<JsonElement>(
                "api/hermes/plugins/catalog", "catalogue des plugins Hermes",
                navigationToken)
            : Task.FromResult(new PageEndpointResult<JsonElement>(default, false));
        var mcpTask = canManageMcp
            ? FetchPageEndpointAsync<JsonElement>(
                "api/mcp", "serveurs MCP Hermes", navigationToken)
            : Task.FromResult(new PageEndpointResult<JsonElement>(default, false));
        var mcpCatalogTask = canManageMcp
            ? FetchPageEndpointAsync<JsonElement>(
                "api/mcp/catalog", "catalogue MCP", navigationToken)
            : Task.FromResult(new PageEndpointResult<JsonElement>(default, false));
        // Waiting on all five together makes the total wait that of the slowest endpoint, not
        // their sum. Once this returns every task has finished, so the later awaits on these tasks
        // only read stored results.
        await Task.WhenAll(toolsetsTask, skillsTask, pluginsTask, mcpTask, mcpCatalogTask);
        // If the user moved to another page while the fetches ran, the results are dropped and
        // nothing is built, so this late load cannot replace the newer page.
        if (!_navigationLoads.IsCurrent(_navigationContext.Value))
        {
            return;
        }

        var toolsetsResult = await toolsetsTask;
        var skillsResult = await skillsTask;
        // An unavailable endpoint gives an empty list here. The metric cards below still tell that
        // case apart from a real empty list by checking Available, showing "—" rather than "0".
        var toolsets = toolsetsResult.Available
            ? HermesCatalogFormatter.ExtractItems(toolsetsResult.Value)
            : Array.Empty<JsonElement>();
        var skills = skillsResult.Available
            ? HermesCatalogFormatter.ExtractItems(skillsResult.Value)
            : Array.Empty<JsonElement>();
        var page = CreatePageStack();
        var header = WhiteCard(
            "Intégrations IA",
            "Retrouvez les capacités de votre espace et les connecteurs autorisés. Les droits MCP et plugins sont accordés séparément par le SuperAdmin ; les secrets restent protégés côté serveur.");
        page.Controls.Add(header);

        var summary = new ResponsiveCardGrid(210, 4)
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 14)
        };
        // The count is the number of extracted items: a toolsets response with three items shows
        // "3", an unavailable one shows "—".
        summary.Controls.Add(MetricCard(
            "Toolsets", toolsetsResult.Available ? toolsets.Count.ToString() : "—",
            "Capacités chargées", Color.FromArgb(225, 239, 255)));
        summary.Controls.Add(MetricCard(
            "Skills", skillsResult.Available ? skills.Count.ToString() : "—",
            "Compétences disponibles", Color.FromArgb(225, 243, 232)));
        JsonElement pluginEntries = default;
        // The plugin metric is the length of the "entries" array inside the catalogue object, so
        // five entries show "5". With the permission but an unavailable or differently shaped
        // response it shows "—". Without the permission the task holds the default result and the
        // metric shows "Protégés".
        var pluginSummary = pluginsTask.IsCompletedSuccessfully
            && (await pluginsTask).Available
            && (await pluginsTask).Value.ValueKind == JsonValueKind.Object
            && (await pluginsTask).Value.TryGetProperty("entries", out pluginEntries)
            && pluginEntries.ValueKind == JsonValueKind.Array
            ? pluginEntries.GetArrayLength().ToString()
            : canManagePlugins ? "—" : "Protégés";
        JsonElement mcpServers = default;
        // Same rule as the plugin metric, read from the "servers" array of the MCP response, with
        // "Protégés" when the MCP permission is missing.
        var mcpSummary = mcpTask.IsCompletedSuccessfully
            && (await mcpTask).Available
            && (await mcpTask).Value.ValueKind == JsonValueKind.Object
            && (await mcpTask).Value.TryGetProperty("servers", out mcpServers)
            && mcpServers.ValueKind == JsonValueKind.Array
            ? mcpServers.GetArrayLength().ToString()
            : canManageMcp ? "—" : "Protégés";
        summary.Controls.Add(MetricCard(
            "Plugins", pluginSummary, "Catalogue autorisé",
            Color.FromArgb(240, 231, 255)));
        summary.Controls.Add(MetricCard(
            "Connecteurs MCP", mcpSummary, "Accès de l’espace",
            Color.FromArgb(255, 239, 220)));
        page.Controls.Add(summary);

        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.White,
            Padding = new Padding(12, 10, 12, 8),
            Margin = new Padding(0, 0, 0, 14)
        };
        var search = new TextBox
        {
            Width = 360,
            Height = 32,
            PlaceholderText = "Rechercher une capacité ou une compétence…",
            Margin = new Padding(0, 0, 12, 0)
        };
        var stateFilter = new ComboBox
        {
            Width = 165,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 0, 12, 0)
        };
        // The selected index, not the text, is passed to ApplyCatalogSearch: 0 is every state, 1
        // active and 2 inactive, so this order has to match how that method reads the index.
        stateFilter.Items.AddRange(new object[] { "Tous les états", "Actifs", "Inactifs" });
        stateFilter.SelectedIndex = 0;
        filters.Controls.Add(search);
        filters.Controls.Add(stateFilter);
        PaintLoadingCard(filters, _activePalette);
        page.Controls.Add(filters);
        // Shared by the two local functions below. Each toolset or skill card is stored with its
        // searchable text and a nullable active state, and the filter shows or hides cards by
        // going over this list.
        var searchableCards = new List<(Panel Card, string Text, bool? Active)>();
        // The handlers are attached before any card exists. They read the list when the event
        // fires, so cards added afterwards are still covered by the filter.
        search.TextChanged += (_, _) => ApplyIntegrationFilters();
        stateFilter.SelectedIndexChanged += (_, _) => ApplyIntegrationFilters();
        // Toolsets are added before skills, which sets their order on the page and in the filter
        // list.
        AddSearchableIntegrations("Toolsets", toolsetsResult, toolsets);
        AddSearchableIntegrations("Skills", skillsResult, skills);

        // Shows only the listed cards whose text and state match the search box and the state
        // filter, with the catalogue page's rule (DesktopCatalogFilter).
        void ApplyIntegrationFilters() => ApplyCatalogSearch(searchableCards, search.Text.Trim(), stateFilter.SelectedIndex);

        // One heading card per list, then its items as cards in a responsive grid, each entered in
        // the filterable list with its title, name, description and enabled state.
        void AddSearchableIntegrations(string title, PageEndpointResult<JsonElement> result, IReadOnlyList<JsonElement> items)
        {
            // An unavailable endpoint gives one notice card, with no grid and no entries in the
            // filter list.
            if (!result.Available)
            {
                page.Controls.Add(WhiteCard(title, "Ce catalogue est temporairement indisponible. Réessayez dans quelques instants."));
                return;
            }
            page.Controls.Add(WhiteCard(title, items.Count == 0
                ? "Aucun élément disponible pour le moment."
                : $"{items.Count} élément(s) disponible(s) dans votre espace."));
            // With zero items only the heading card is added and no empty grid is created.
            if (items.Count == 0) return;
            var rows = new ResponsiveCardGrid(370, 2) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) };
            foreach (var item in items)
            {
                var card = JsonItemCard(item);
                var (text, active) = CatalogSearchEntry(item);
                searchableCards.Add((card, text, active));
                rows.Controls.Add(card);
            }
            page.Controls.Add(rows);
            // Runs the filter at once so that newly added cards follow the search text and state
            // already chosen, rather than all showing until the next keystroke.
            ApplyIntegrationFilters();
        }

        // The plugin section has three outcomes: a notice when the catalogue is unavailable, a
        // notice when the response is not an object holding an "entries" array, and otherwise a
        // header card followed by one card per entry.
        if (canManagePlugins)
        {
            var plugins = await pluginsTask;
            if (!plugins.Available)
            {
                page.Controls.Add(WhiteCard(
                    "Plugins Hermes indisponibles",
                    "Le catalogue Hermes ne répond pas actuellement. Vérifie ta permission Plugins et réessaie ; si le problème persiste, contacte le SuperAdmin."));
            }
            else if (plugins.Value.ValueKind == JsonValueKind.Object
                && plugins.Value.TryGetProperty("entries", out var catalogEntries)
                && catalogEntries.ValueKind == JsonValueKind.Array)
            {
                page.Controls.Add(WhiteCard(
                    "Plugins Hermes · catalogue vérifié",
                    $"{catalogEntries.GetArrayLength()} plugin(s) publié(s). Installation, activation, mise à jour et retrait modifient le moteur partagé et demandent confirmation."));
                foreach (var plugin in catalogEntries.EnumerateArray())
                {
                    // The display name falls back from "name" to "catalog_name" to a fixed label,
                    // so every card has a title.
                    var pluginName = ReadProperty(plugin, "name")
                        ?? ReadProperty(plugin, "catalog_name")
                        ?? "Plugin sans nom";
                    // The flags read here are true only for a JSON true. A missing property, a
                    // string "true" or a number all count as false.
                    var installed = plugin.TryGetProperty("installed", out var installedFlag)
                        && installedFlag.ValueKind == JsonValueKind.True;
                    var catalogManaged = plugin.TryGetProperty("catalog_managed", out var catalogFlag)
                        && catalogFlag.ValueKind == JsonValueKind.True;
                    // Toggle, update and remove send installedName, which falls back to the
                    // display name. The install button sends the display name instead.
                    var installedName = ReadProperty(plugin, "installed_plugin_name") ?? pluginName;
                    var installedDirectory = ReadProperty(plugin, "installed_plugin_directory") ?? installedName;
                    var installedSource = ReadProperty(plugin, "installed_plugin_source") ?? "";
                    var updateAvailable = plugin.TryGetProperty("update_available", out var updateFlag)
                        && updateFlag.ValueKind == JsonValueKind.True;
                    // Enabled only when runtime_status equals "enabled", ignoring case. A missing
                    // status counts as disabled, so the button then offers "Activer".
                    var enabled = string.Equals(
                        ReadProperty(plugin, "runtime_status"),
                        "enabled",
                        StringComparison.OrdinalIgnoreCase);
                    // Null or blank parts are dropped before joining. For example, a plugin that
                    // is not installed, with no tier, no runtime status, no update and the
                    // description "Outil", shows "Disponible · Outil".
                    var statusText = string.Join(" · ", new[]
                    {
                        installed
                            ? catalogManaged ? "Installé · catalogue vérifié" : "Installé hors catalogue vérifié"
                            : "Disponible",
                        ReadProperty(plugin, "tier"),
                        ReadProperty(plugin, "runtime_status"),
                        updateAvailable ? "Mise à jour disponible" : null,
                        ReadProperty(plugin, "description")
                    }.Where(value => !string.IsNullOrWhiteSpace(value)));
                    var card = WhiteCard(pluginName, statusText);
                    // Exactly one branch applies to each entry: not installed gives an install
                    // button, installed outside the checked catalogue gives an explanatory label
                    // with no actions, and installed from the catalogue gives an action row.
                    if (!installed)
                    {
                        var install = MakeActionButton(
                            "Installer depuis le catalogue vérifié");
                        install.Dock = DockStyle.Top;
                        // The button is disabled before the confirmation dialog, so a second click
                        // cannot start a second request. It is enabled again on cancel or failure;
                        // on success it stays disabled while RefreshPageAsync is awaited.
                        install.Click += async (_, _) =>
                        {
                            install.Enabled = false;
                            if (!Confirm(
                                $"Confirmer l’installation du plugin « {pluginName} » depuis le catalogue vérifié Hermes ?"))
                            {
                                install.Enabled = true;
                                return;
                            }

                            try
                            {
                                var response = await _api.Http.PostAsJsonAsync(
                                    "api/hermes/plugins/install", new { name = pluginName },
                                    DesktopJsonSerializerOptions.Default);
                                // A throw from this check, like a network failure from the post,
                                // lands in the catch below, which logs it, enables the button
                                // again and shows a message from PublicErrorMessage with this
                                // fallback text.
                                await EnsureApiSuccessAsync(
                                    response, "L’installation du plugin n’a pas été acceptée.");
                                ShowToast(
                                    "Plugin installé",
                                    $"{pluginName} est prêt dans Hermes.");
                                await RefreshPageAsync();
                            }
                            catch (Exception error)
                            {
                                _logger.Error(error, "Échec installation plugin catalogue Hermes");
                                install.Enabled = true;
                                ShowToast(
                                    "Installation impossible",
                                    PublicErrorMessage(error,
                                        $"Impossible d’installer le plugin {pluginName}."),
                                    true);
                            }
                        };
                        card.Controls.Add(install);
                    }
                    else if (!catalogManaged)
                    {
                        card.Controls.Add(new Label
                        {
                            Text = "Plugin installé hors catalogue vérifié : aucune action de mise à jour ou de retrait n’est proposée ici.",
                            Dock = DockStyle.Top,
                            AutoSize = true,
                            MaximumSize = new Size(1200, 0),
                            ForeColor = Muted,
                            Padding = new Padding(0, 8, 0, 0)
                        });
                    }
                    else
                    {
                        var actions = new FlowLayoutPanel
                        {
                            Dock = DockStyle.Top,
                            AutoSize = true,
                            WrapContents = true,
                            FlowDirection = FlowDirection.LeftToRight,
                            BackColor = Color.White,
                            Padding = new Padding(0, 10, 0, 0)
                        };
                        // The label and the action are fixed from the runtime status read when the
                        // card was built. Until the page is reloaded, a click sends that same
                        // action even if the plugin's state has changed elsewhere.
                        var toggle = MakeActionButton(enabled ? "Désactiver" : "Activer");
                        toggle.Click += async (_, _) =>
                        {
                            toggle.Enabled = false;
                            // The action becomes part of the path: an enabled plugin posts to
                            // "api/hermes/plugins/disable", a disabled one to
                            // "api/hermes/plugins/enable".
                            var action = enabled ? "disable" : "enable";
                            if (!Confirm(
                                $"Confirmer 'activer/désactiver' du plugin « {pluginName} » ? Cette action modifie le moteur Hermes partagé."))
                            {
                                toggle.Enabled = true;
                                return;
                            }

                            try
                            {
                                var response = await _api.Http.PostAsJsonAsync(
                                    $"api/hermes/plugins/{action}", new { name = installedName },
                                    DesktopJsonSerializerOptions.Default);
                                await EnsureApiSuccessAsync(
                                    response,
                                    "La demande concernant le plugin n’a pas été acceptée.");
                                ShowToast(
                                    action == "disable" ? "Plugin désactivé" : "Plugin activé",
                                    $"Opération terminée pour {pluginName}.");
                                await RefreshPageAsync();
                            }
                            catch (Exception error)
                            {
                                _logger.Error(error, "Échec activation/désactivation plugin Hermes");
                                toggle.Enabled = true;
                                ShowToast(
                                    "Opération impossible",
                                    PublicErrorMessage(error,
                                        "Impossible d’interagir avec ce plugin."),
                                    true);
                            }
                        };
                        actions.Controls.Add(toggle);
                        // Update is offered only when update_available is JSON true and the
                        // installed source is "user", ignoring case. Other sources get only the
                        // toggle.
                        if (updateAvailable
                            && string.Equals(installedSource, "user", StringComparison.OrdinalIgnoreCase))
                        {
                            var update = MakeActionButton("Mettre à jour");
                            update.Click += async (_, _) =>
                            {
                                update.Enabled = false;
                                if (!Confirm(
                                    $"Confirmer la mise à jour du plugin « {pluginName} » depuis le catalogue vérifié ? Cette action modifie le moteur Hermes partagé."))
                                {
                                    update.Enabled = true;
                                    return;
                                }
                                try
                                {
                                    var response = await _api.Http.PostAsJsonAsync(
                                        "api/hermes/plugins/update", new { name = installedName },
                                        DesktopJsonSerializerOptions.Default);
                                    await EnsureApiSuccessAsync(
                                        response,
                                        "La mise à jour du plugin n’a pas été acceptée.");
                                    ShowToast("Plugin mis à jour", $"{pluginName} est à jour.");
                                    await RefreshPageAsync();
                                }
                                catch (Exception error)
                                {
                                    _logger.Error(error, "Échec mise à jour plugin catalogue Hermes");
                                    update.Enabled = true;
                                    ShowToast(
                                        "Mise à jour impossible",
                                        PublicErrorMessage(error,
                                            $"Impossible de mettre à jour le plugin {pluginName}."),
                                        true);
                                }
                            };
                            actions.Controls.Add(update);
                        }
                        // Remove uses the same "user" source rule and does not depend on an update
                        // being available.
                        if (string.Equals(installedSource, "user", StringComparison.OrdinalIgnoreCase))
                        {
                            var remove = MakeActionButton("Retirer");
                            remove.BackColor = Color.FromArgb(160, 56, 56);
                            remove.Click += async (_, _) =>
                            {
                                remove.Enabled = false;
                                if (!Confirm(
                                    $"Retirer définitivement le plugin « {pluginName} » du moteur Hermes partagé ? Cette action ne peut pas être annulée.",
                                    true))
                                {
                                    remove.Enabled = true;
                                    return;
                                }
                                try
                                {
                                    var response = await _api.Http.PostAsJsonAsync(
                                        "api/hermes/plugins/remove", new { name = installedName },
                                        DesktopJsonSerializerOptions.Default);
                                    await EnsureApiSuccessAsync(
                                        response,
                                        "Le retrait du plugin n’a pas été accepté.");
                                    ShowToast("Plugin retiré", $"{pluginName} a été retiré.");
                                    await RefreshPageAsync();
                                }
                                catch (Exception error)
                                {
                                    _logger.Error(error, "Échec retrait plugin Hermes");
                                    remove.Enabled = true;
                                    ShowToast(
                                        "Retrait impossible",
                                        PublicErrorMessage(error,
                                            $"Impossible de retirer le plugin {pluginName}."),
                                        true);
                                }
                            };
                            actions.Controls.Add(remove);
                        }
                        card.Controls.Add(actions);
                    }
                    page.Controls.Add(card);
                }
            }
            else
            {
                page.Controls.Add(WhiteCard(
                    "Plugins Hermes",
                    "Hermes n’a pas renvoyé le format de catalogue attendu."));
            }
        }
        else
        {
            // Without the plugin permission this card replaces the whole plugin section and no
            // catalogue request was sent.
            page.Controls.Add(WhiteCard(
                "Plugins Hermes",
                "Accès non attribué à ce compte. Un SuperAdmin peut accorder séparément la permission Plugins dans Administration → Utilisateurs → Droits & quotas."));
        }

        // Without the MCP permission the page is committed here and the method ends, so neither
        // the server list nor the MCP catalogue is shown.
        if (!canManageMcp)
        {
            page.Controls.Add(WhiteCard(
                "Administration MCP",
                "Accès non attribué à ce compte. Un SuperAdmin peut accorder séparément la permission MCP dans Administration → Utilisateurs → Droits & quotas."));
            CommitPage(page);
            return;
        }

        var mcpForm = WhiteCard("Serveurs MCP Hermes", "Serveurs configurés, tests et catalogue du workspace partagé. Les identifiants de service restent côté API Smart AI.");
        var addButton = MakeActionButton("＋  Ajouter un serveur MCP");
        addButton.Dock = DockStyle.Top;
        // The add dialog sends the request and reloads the page itself once the server is added.
        addButton.Click += async (_, _) => await CreateMcpServerAsync();
        mcpForm.Controls.Add(addButton);
        page.Controls.Add(mcpForm);

        // An unavailable server list also commits and ends the method here, so the MCP catalogue
        // is not shown even when its own request succeeded.
        var mcpResult = await mcpTask;
        if (!mcpResult.Available)
        {
            page.Controls.Add(WhiteCard("Passerelle MCP indisponible", "Hermes n’a pas pu fournir les serveurs MCP. Vérifie la permission de ce compte et réessaie ; si le problème persiste, contacte le SuperAdmin."));
            CommitPage(page);
            return;
        }
        var root = mcpResult.Value;
        // A response that is not an object holding a "servers" array gives no server cards and no
        // notice, and the method goes on to the catalogue. An empty array gives one notice card.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("servers", out var servers) && servers.ValueKind == JsonValueKind.Array)
        {
            if (servers.GetArrayLength() == 0) page.Controls.Add(WhiteCard("Aucun serveur MCP", "Ajoute un serveur ou installe un connecteur du catalogue ci-dessous."));
            foreach (var server in servers.EnumerateArray())
            {
                var name = ReadProperty(server, "name") ?? "Serveur MCP";
                // Only a JSON true counts as enabled, so a missing or non-boolean "enabled" shows
                // the server as disabled and its toggle offers "Activer".
                var enabled = server.TryGetProperty("enabled", out var enabledValue) && enabledValue.ValueKind == JsonValueKind.True;
                // A missing source becomes "config". Only the exact, case-sensitive value "plugin"
                // leaves the card without any action buttons.
                var source = ReadProperty(server, "source") ?? "config";
                var statusText = HermesCatalogFormatter.FormatMcpServerDetails(server, enabled);
                var card = WhiteCard(name, statusText);
                if (source != "plugin")
                {
                    var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
                    // The OAuth button appears only when "auth" is "oauth" and "transport" is
                    // "http", both compared ignoring case.
                    if (string.Equals(ReadProperty(server, "auth"), "oauth", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(ReadProperty(server, "transport"), "http", StringComparison.OrdinalIgnoreCase))
                    {
                        var connect = MakeActionButton("Connecter OAuth");
                        connect.Width = 135;
                        connect.Click += async (_, _) =>
                        {
                            try
                            {
                                // The workspace id is sent as a Guid only when the current
                                // workspace string parses as one. A missing or unparsable value
                                // such as "abc" is sent as null.
                                var workspaceGuid = _api.User?.CurrentWorkspaceId is { } currentWorkspace
                                    && Guid.TryParse(currentWorkspace, out var parsedWorkspace)
                                        ? parsedWorkspace
                                        : (Guid?)null;
                                var authorizationResponse = await _api.Http.PostAsJsonAsync(
                                    "api/mcp/oauth/start",
                                    new
                                    {
                                        name,
                                        platform = "fenvetra",
                                        userId = _api.UserId,
                                        workspaceId = workspaceGuid
                                    },
                                    DesktopJsonSerializerOptions.Default);
                                await EnsureApiSuccessAsync(
                                    authorizationResponse,
                                    "OAuth n’a pas pu démarrer pour ce serveur MCP.");
                                using var authorizationStream = await authorizationResponse.Content
                                    .ReadAsStreamAsync();
                                using var authorizationDocument = await JsonDocument.ParseAsync(authorizationStream);
                                // The status is read with a length limit. Any value other than
                                // "redirect", including a missing one, ends the handler with a
                                // notice and opens no browser.
                                var statusValue = HermesCatalogFormatter.ReadSafeString(
                                    authorizationDocument.RootElement, "status",
                                    HermesCatalogFormatter.MaximumStatusLength);
                                if (!string.Equals(statusValue, "redirect", StringComparison.OrdinalIgnoreCase))
                                {
                                    ShowToast(
                                        "Connexion MCP",
                                        "OAuth a été préparé, mais ce serveur ne demande pas de navigateur.");
                                    return;
                                }
                                // The returned link must pass both the URL check, which gives null
                                // on rejection, and TryValidateOAuthNavigation. If either fails, a
                                // refusal notice is shown and nothing is opened.
                                var authorizationUrl = HermesCatalogFormatter
                                    .RequireSafeHermesInternalUrl(
                                        authorizationDocument.RootElement, "authorizationUrl");
                                if (authorizationUrl is null
                                    || !TryValidateOAuthNavigation(authorizationUrl, out var message))
                                {
                                    ShowToast(
                                        "Lien OAuth refusé",
                                        "Le serveur MCP a renvoyé un lien d’autorisation non conforme pour votre session.",
                                        true);
                                    return;
                                }
                                // The URL opens in the default browser, not as an executable path.
                                DesktopShell.Open(authorizationUrl.AbsoluteUri);
                                ShowToast(
                                    "Connexion MCP",
                                    "Le navigateur s’ouvre pour l’autorisation du connecteur.");
                            }
                            catch (Exception error)
                            {
                                _logger.Error(error, "Échec démarrage OAuth MCP");
                                var safeMessage = PublicErrorMessage(
                                    error,
                                    "Impossible de démarrer la connexion OAuth du serveur MCP.");
                                ShowToast("Connexion MCP", safeMessage, true);
                            }
                        };
                        actions.Controls.Add(connect);
                    }
                    var test = MakeActionButton("Tester"); test.Width = 95;
                    test.Click += async (_, _) => { try
                        {
                            // The name is escaped into the query string, so "mon serveur" becomes
                            // "mon%20serveur". EnsureSuccessStatusCode throws HttpRequestException
                            // on a non-success status, which ends in the generic failure notice.
                            using var result =
                                await _api.Http.PostAsJsonAsync(
                                    $"api/mcp/test?name={Uri.EscapeDataString(name)}",
                                    new EmptyRequest(),
                                    DesktopJsonSerializerOptions.Default);
                            result.EnsureSuccessStatusCode();
                            using var testStream = await result.Content.ReadAsStreamAsync();
                            using var testDocument = await JsonDocument.ParseAsync(testStream);
                            // The test counts as passed only when "success" is a JSON true. A
                            // missing property or any other value counts as a failure.
                            var testSuccess = testDocument.RootElement.TryGetProperty(
                                "success", out var testSuccessValue)
                                && testSuccessValue.ValueKind == JsonValueKind.True;
                            // The tool count is kept only when it is an Int32 from 0 to
                            // MaximumToolCount, otherwise it becomes -1. A reply with 7 shows
                            // "Connexion réussie (7 outil(s)).", while a negative, too large,
                            // string or missing count shows "outils non renseignés".
                            var toolCount = testDocument.RootElement.TryGetProperty(
                                "toolCount", out var toolCountValue)
                                && toolCountValue.ValueKind == JsonValueKind.Number
                                && toolCountValue.TryGetInt32(out var parsedToolCount)
                                && parsedToolCount is >= 0 and <= HermesCatalogFormatter.MaximumToolCount
                                ? parsedToolCount : -1;
                            // The notice is flagged as an error exactly when the test did not
                            // pass.
                            ShowToast("Test MCP", testSuccess ? $"Connexion réussie ({(toolCount < 0 ? "outils non renseignés" : $"{toolCount} outil(s)")})." : "Le test n’a pas réussi.", !testSuccess);
                        } catch (Exception error) { ShowToast("Test MCP", "Hermes n’a pas pu terminer le test du serveur.", true); _logger.Error(error, "Échec test MCP"); } };
                    var toggle = MakeActionButton(enabled ? "Désactiver" : "Activer"); toggle.Width = 120;
                    // Sends a form-encoded body rather than JSON, with the inverted state in lower
                    // case: for an enabled server, true.ToString() gives "False", so the body is
                    // "name=…&enabled=false". Success refreshes the page; any failure shows a
                    // fixed notice.
                    toggle.Click += async (_, _) => { try { using var form = new StringContent($"name={Uri.EscapeDataString(name)}&enabled={(!enabled).ToString().ToLowerInvariant()}", Encoding.UTF8, "application/x-www-form-urlencoded"); var response = await _api.Http.PostAsync("api/mcp/set-enabled", form); response.EnsureSuccessStatusCode(); ShowToast(enabled ? "MCP désactivé" : "MCP activé", name); await RefreshPageAsync(); } catch (Exception error) { ShowToast("Serveur MCP", "L’opération n’a pas pu être appliquée. Rechargez et réessayez.", true); _logger.Error(error, "Échec activation MCP"); } };
                    var delete = MakeActionButton("Supprimer"); delete.Width = 110; delete.BackColor = Color.FromArgb(160, 56, 56);
                    // The confirmation comes first and the button is never disabled, so declining
                    // does nothing at all. On confirmation the server name is sent as a form field
                    // to "api/mcp/remove".
                    delete.Click += async (_, _) => { if (Confirm($"Supprimer définitivement le serveur MCP « {name} » du moteur partagé ?", true)) { try { using var form = new StringContent($"name={Uri.EscapeDataString(name)}", Encoding.UTF8, "application/x-www-form-urlencoded"); var response = await _api.Http.PostAsync("api/mcp/remove", form); response.EnsureSuccessStatusCode(); ShowToast("MCP supprimé", name); await RefreshPageAsync(); } catch (Exception error) { ShowToast("Serveur MCP", "La suppression n’a pas pu être confirmée. Rechargez et réessayez.", true); _logger.Error(error, "Échec suppression MCP"); } } };
                    // Buttons appear in this order: OAuth when offered, then test, toggle and
                    // delete.
                    actions.Controls.Add(test); actions.Controls.Add(toggle); actions.Controls.Add(delete); card.Controls.Add(actions);
                }
                page.Controls.Add(card);
            }
        }
        var mcpCatalog = await mcpCatalogTask;
        // An unavailable catalogue only adds a notice; the server cards above are kept and the
        // page is still committed.
        if (!mcpCatalog.Available)
        {
            page.Controls.Add(WhiteCard("Catalogue Hermes", "Le catalogue n’est pas joignable actuellement. Réessayez dans quelques instants."));
        }
        else if (mcpCatalog.Value.ValueKind == JsonValueKind.Object && mcpCatalog.Value.TryGetProperty("entries", out var catalog) && catalog.ValueKind == JsonValueKind.Array)
        {
            // The header counts every entry in the catalogue, including installed ones, while
            // cards below are made only for entries not yet installed.
            page.Controls.Add(WhiteCard("Catalogue Hermes", $"{catalog.GetArrayLength()} connecteur(s) disponibles. Les variables requises sont demandées dans une fenêtre masquée et ne sont pas enregistrées dans les préférences Desktop."));
            // An entry is listed only when "installed" is a JSON false. A missing or non-boolean
            // property leaves it out.
            foreach (var entry in catalog.EnumerateArray().Where(item => item.TryGetProperty("installed", out var installedFlag) && installedFlag.ValueKind == JsonValueKind.False))
            {
                var entryName = ReadProperty(entry, "name") ?? "";
                // Entries with no name or a blank name are skipped without a card.
                if (string.IsNullOrWhiteSpace(entryName)) continue;
                List<HermesCatalogEnvironmentVariable> requiredEnvironment;
                try
                {
                    // Only InvalidDataException is caught: such an entry gets a card with no
                    // install button. Any other exception thrown here is not caught in this
                    // method.
                    requiredEnvironment = HermesCatalogFormatter.ExtractRequiredEnvironment(entry);
                }
                catch (InvalidDataException error)
                {
                    _logger.Error(error, "Schéma de variables du catalogue MCP invalide");
                    page.Controls.Add(WhiteCard(
                        entryName,
                        "Le manifeste de ce connecteur contient un schéma de variables invalide ; l’installation est désactivée par sécurité."));
                    continue;
                }
                // The text falls back from description to transport to a fixed sentence, then
                // gains a line with the count of variables when there are any, and always a final
                // line asking to check the source.
                var statusText = ReadProperty(entry, "description") ?? ReadProperty(entry, "transport") ?? "Connecteur du catalogue Hermes.";
                if (requiredEnvironment.Count > 0)
                    statusText += $"\r\n{requiredEnvironment.Count} variable(s) à renseigner dans une fenêtre masquée.";
                statusText += "\r\nVérifie la source avant de confirmer l’installation côté serveur.";
                var card = WhiteCard(entryName, statusText);
                var install = MakeActionButton(
                    requiredEnvironment.Count == 0
                        ? "Installer dans Hermes"
                        : "Configurer et installer");
                install.Dock = DockStyle.Top;
                install.Click += async (_, _) =>
                {
                    // A Tag holding a pending installation means an earlier request ended with an
                    // unknown outcome. This branch offers to resend the saved request instead of
                    // collecting the values again.
                    if (install.Tag is PendingMcpInstallation pendingInstallation)
                    {
                        // The second button, No, is the default, so pressing Enter declines the
                        // replay.
                        if (MessageBox.Show(
                            $"Une demande d’installation du serveur MCP « {entryName} » a déjà été interrompue.\n\nRéejouer la même demande ? Elle modifiera le moteur Hermes partagé uniquement s’il est confirmé hors ligne.",
                            Text,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        {
                            return;
                        }

                        install.Enabled = false;
                        Cursor = Cursors.WaitCursor;
                        try
                        {
                            // Replays the saved name, source and environment values to
                            // "api/mcp/install", not through the catalogue endpoints used on a
                            // first attempt.
                            var retryResponse = await _api.Http.PostAsJsonAsync(
                                "api/mcp/install",
                                new
                                {
                                    name = pendingInstallation.Name,
                                    source = pendingInstallation.EntrySource,
                                    environment = pendingInstallation.EnvironmentValues
                                },
                                DesktopJsonSerializerOptions.Default);
                            await EnsureApiSuccessAsync(
                                retryResponse,
                                "La demande d’installation MCP n’a pas été acceptée.");
                            // The stored pending record is cleared only after the server accepted
                            // the replay.
                            ClearPendingMcpInstallation();
                            ShowToast(
                                "MCP installé",
                                $"{entryName} a été relancé et installé avec succès.");
                            await RefreshPageAsync();
                        }
                        catch (HttpRequestException error) when (
                            error.StatusCode == System.Net.HttpStatusCode.Conflict)
                        {
                            _logger.Error(error,
                                "La demande d’installation MCP est toujours en cours");
                            ShowToast(
                                "Installation encore protégée",
                                "Une opération est toujours en cours ou son statut n’a pas encore été confirmé. Aucun secret n’a été conservé ; patientez 15 minutes avant de saisir à nouveau les valeurs requises.",
                                true);
                        }
                        catch (Exception error)
                        {
                            _logger.Error(error,
                                "Échec relance installation MCP après statut indéterminé");
                            // The outcome counts as unknown for MutationOutcomeUncertainException,
                            // status 499 or 504 Gateway Timeout. Only then is the "still unknown"
                            // message shown; other failures go through PublicErrorMessage.
                            var statusUnknown = error is MutationOutcomeUncertainException
                                || (error is HttpRequestException httpError
                                    && (httpError.StatusCode == (System.Net.HttpStatusCode)499
                                        || httpError.StatusCode
                                            == System.Net.HttpStatusCode.GatewayTimeout));
                            ShowToast(
                                "Installation MCP",
                                statusUnknown
                                    ? "Le résultat est toujours indéterminé. Aucun secret n’a été conservé ; patientez 15 minutes avant de réessayer."
                                    : PublicErrorMessage(error,
                                        $"Impossible d’installer le serveur MCP {entryName}."),
                                true);
                        }
                        finally
                        {
                            // On the replay path the button is always enabled again, whatever the
                            // result.
                            Cursor = Cursors.Default;
                            install.Enabled = true;
                        }

                        return;
                    }

                    // First attempt: every return from here on, including a cancelled dialog,
                    // passes through the outer finally, which restores the cursor and sets the
                    // button state.
                    install.Enabled = false;
                    Cursor = Cursors.WaitCursor;
                    try
                    {
                        IReadOnlyDictionary<string, string>? environmentValues = null;
                        // When the catalogue entry lists required variables they are collected
                        // first, in a masked dialog. A null result means the user cancelled, and
                        // nothing is sent.
                        if (requiredEnvironment.Count > 0)
                        {
                            var setup = PromptForMcpCatalogEnvironment(entryName, requiredEnvironment);
                            if (setup is null)
                            {
                                install.Enabled = true;
                                Cursor = Cursors.Default;
                                return;
                            }
                            environmentValues = setup;
                        }
                        else if (MessageBox.Show(
                            $"Confirmer l’installation du serveur MCP « {entryName} » dans Hermes ?\n\nCette action modifie le moteur Hermes partagé de FenveTra.",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            install.Enabled = true;
                            Cursor = Cursors.Default;
                            return;
                        }

                        string? confirmationToken = null;
                        PendingMcpInstallation? pendingInstallationBeforeRequest = null;
                        try
                        {
                            // A confirmation token is requested only when no values were collected
                            // up front. When values were collected, no install-request call is
                            // made and the token stays null.
                            if (environmentValues is null)
                            {
                                var installRequestResponse = await _api.Http.PostAsJsonAsync(
                                    "api/mcp/catalog/install-request",
                                    new
                                    {
                                        name = entryName,
                                        source = ReadProperty(entry, "source") ?? "fenvetra",
                                        confirmed = true
                                    },
                                    DesktopJsonSerializerOptions.Default);
                                await EnsureApiSuccessAsync(
                                    installRequestResponse,
                                    "La demande d’installation MCP n’a pas pu être préparée.");
                                using var installRequestStream = await installRequestResponse.Content.ReadAsStreamAsync();
                                using var responseDocument = await JsonDocument.ParseAsync(installRequestStream);
                                // A missing "status" gives an empty string, which takes the else
                                // branch. There, GetProperty throws KeyNotFoundException if
                                // "confirmationToken" is absent, and the catch below treats that
                                // as an ordinary failure.
                                var installStatus = responseDocument.RootElement.TryGetProperty(
                                    "status", out var statusElement)
                                    ? statusElement.GetString()
                                    : "";
                                // When the server asks for configuration, the values are collected
                                // with the variable list read from the catalogue entry, and the
                                // install request is sent again with them. The token then comes
                                // from this second reply.
                                if (string.Equals(installStatus, "needs_configuration", StringComparison.OrdinalIgnoreCase))
                                {
                                    var setup = PromptForMcpCatalogEnvironment(entryName, requiredEnvironment);
                                    if (setup is null)
                                    {
                                        install.Enabled = true;
                                        Cursor = Cursors.Default;
                                        return;
                                    }
                                    environmentValues = setup;
                                    var retryResponse = await _api.Http.PostAsJsonAsync(
                                        "api/mcp/catalog/install-request",
                                        new
                                        {
                                            name = entryName,
                                            source = ReadProperty(entry, "source") ?? "fenvetra",
                                            environment = environmentValues,
                                            confirmed = true
                                        },
                                        DesktopJsonSerializerOptions.Default);
                                    await EnsureApiSuccessAsync(
                                        retryResponse,
                                        "La demande d’installation MCP n’a pas pu être préparée.");
                                    using var retryStream = await retryResponse.Content.ReadAsStreamAsync();
                                    using var retryDocument = await JsonDocument.ParseAsync(retryStream);
                                    confirmationToken = retryDocument.RootElement.GetProperty("confirmationToken").GetString();
                                }
                                else
                                {
                                    confirmationToken = responseDocument.RootElement.GetProperty("confirmationToken").GetString();
                                }
                            }

                            // With values present, the pending record is saved before the final
                            // request, with a new id in the 32-hex-digit "N" format. It is
                            // therefore already stored if that request ends with an unknown
                            // outcome.
                            if (environmentValues is not null)
                            {
                                pendingInstallationBeforeRequest = new PendingMcpInstallation(
                                    Guid.NewGuid().ToString("N"), entryName,
                                    ReadProperty(entry, "source") ?? "fenvetra",
                                    environmentValues);
                                SavePendingMcpInstallation(pendingInstallationBeforeRequest);
                            }

                            // Without values the body holds only the confirmation token. With
                            // values it carries name, source, environment and the token, which is
                            // null when the values were collected before any install request.
                            var installResponse = await _api.Http.PostAsJsonAsync(
                                "api/mcp/catalog/install",
                                environmentValues is null
                                    ? (object)new { confirmationToken = confirmationToken }
                                    : new
                                    {
                                        name = entryName,
                                        source = ReadProperty(entry, "source") ?? "fenvetra",
                                        environment = environmentValues,
                                        confirmationToken = confirmationToken
                                    },
                                DesktopJsonSerializerOptions.Default);
                            await EnsureApiSuccessAsync(
                                installResponse,
                                "L’installation MCP n’a pas été confirmée.");
                            ClearPendingMcpInstallation();
                            ShowToast("MCP installé", $"{entryName} a été ajouté à Hermes.");
                            await RefreshPageAsync();
                        }
                        catch (Exception error)
                        {
                            // The same unknown-outcome rule as the replay branch. On a known
                            // failure the saved pending record is cleared, so a later click starts
                            // over.
                            var postRequestOutcomeUnknown = error is MutationOutcomeUncertainException
                                || (error is HttpRequestException httpError
                                    && (httpError.StatusCode == (System.Net.HttpStatusCode)499
                                        || httpError.StatusCode
                                            == System.Net.HttpStatusCode.GatewayTimeout));
                            if (pendingInstallationBeforeRequest is not null
                                && !postRequestOutcomeUnknown)
                            {
                                ClearPendingMcpInstallation();
                            }

                            _logger.Error(error, "Échec installation MCP depuis le catalogue vérifié");
                            // Tracing the button state: with values collected and a 504, Tag
                            // receives the pending record, Enabled is false and the finally keeps
                            // it false. With no values and a 504, Tag is set to null, so the
                            // finally enables the button again.
                            install.Enabled = !postRequestOutcomeUnknown;
                            if (postRequestOutcomeUnknown) install.Tag = pendingInstallationBeforeRequest;
                            ShowToast(
                                "Installation MCP",
                                postRequestOutcomeUnknown
                                    ? "Le résultat est toujours indéterminé. Aucun secret n’a été conservé durablement ; patientez 15 minutes avant de réessayer, sans rien modifier."
                                    : PublicErrorMessage(
                                        error,
                                        $"Impossible d’installer le serveur MCP {entryName}."),
                                true);
                        }
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                        // This runs on every path, including an early return after a cancelled
                        // dialog. The button is enabled again unless its Tag holds a pending
                        // installation, which the catch sets after an unknown outcome.
                        install.Enabled = !(install.Tag is PendingMcpInstallation);
                    }
                };
                card.Controls.Add(install);
                page.Controls.Add(card);
            }
        }
        // Commits the finished page once every section is added; the early returns above commit on
        // their own.
        CommitPage(page);
    }
}
