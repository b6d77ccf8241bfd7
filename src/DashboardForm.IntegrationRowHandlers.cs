/*
 * Nested helper classes of the dashboard form back the buttons on each plugin row and each MCP
 * server row of the integrations page. Each one holds a row's values and a page context, whose
 * owner form supplies the API client, the logger and page navigation. Most click handlers ask for
 * confirmation, disable their button, call an api/hermes or api/mcp endpoint, then navigate to
 * "Toolsets & Skills". On failure they log, show a warning and re-enable the button. The update
 * and remove handlers read the row through a toggle handler's row field, so that handler must be
 * filled in first.
 */
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Values for one plugin row, shared by its handlers. pluginName is used in dialogs and for
    /// install and update, installedName is used in the enable URL, and installedDirectory is used
    /// for update and delete.
    /// </summary>
    private sealed class PluginRowContext
    {
        public string pluginName;
        public bool enabled;
        public string installedName;
        public string installedDirectory;
        /// <summary>
        /// Gives access to the owner form, which supplies the API client, the logger and
        /// navigation.
        /// </summary>
        public IntegrationsPageContext page;
    }

    private sealed class PluginInstallHandler
    {
        public Button install;
        public PluginRowContext row;

        /// <summary>
        /// Async void event handler: every awaited call sits inside the try, so its failures are
        /// logged here. On success the button stays disabled and the page is navigated to again.
        /// </summary>
        internal async void OnInstallClick(object? sender, EventArgs e)
        {
            if (MessageBox.Show(row.page.owner, "Installer « " + row.pluginName + " » depuis le catalogue vérifié sur le moteur partagé ?", "Installer un plugin Hermes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            install.Enabled = false;
            try
            {
                // The request body is a JSON object with a single "name" property holding the
                // catalog name of the plugin.
                var result = await row.page.owner._api.PostJsonAsync<JsonElement, JsonElement>("api/hermes/plugins/install", JsonSerializer.SerializeToElement(new { name = row.pluginName }));
                string[] missingEnvironment;
                // The list is read only when the reply is an object whose missingEnvironment is an
                // array. Non-string items and blank strings are dropped, so ["API_KEY", "", 3]
                // gives ["API_KEY"]. Any other reply shape gives an empty list.
                if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("missingEnvironment", out var value) && value.ValueKind == JsonValueKind.Array)
                    missingEnvironment = value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)
                                                  .Where(item => !string.IsNullOrWhiteSpace(item))
                                                  .ToArray();
                else
                    missingEnvironment = Array.Empty<string>();
                // When variables are missing, this message is shown instead of the restart notice.
                if (missingEnvironment.Length != 0)
                {
                    MessageBox.Show(row.page.owner, "Plugin installé et activé. Variables à configurer côté serveur : " + string.Join(", ", missingEnvironment) + ".", "Configuration du plugin", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    row.page.owner.ShowPluginRestartNotice(result, "Plugin installé et activé.");
                }
                // Navigation is inside the try, so a navigation failure also shows the refusal
                // message and re-enables the button.
                await row.page.owner.NavigateAsync("Toolsets & Skills");
            }
            catch (Exception ex)
            {
                row.page.owner._logger.Error(ex, "Installation d’un plugin Hermes impossible");
                MessageBox.Show(row.page.owner, "Hermes a refusé l’installation du plugin. Vérifie le compte de service et le journal d’administration.", "Installation refusée", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                install.Enabled = true;
            }
        }
    }

    private sealed class PluginToggleHandler
    {
        public Button toggle;
        public PluginRowContext row;

        /// <summary>
        /// The new state is the opposite of row.enabled as it was captured for this row. For
        /// example, enabled = true sends McpEnabledRequest(false).
        /// </summary>
        internal async void OnToggleClick(object? sender, EventArgs e)
        {
            if (MessageBox.Show(row.page.owner, (row.enabled ? "Désactiver" : "Activer") + " « " + row.pluginName + " » sur le moteur partagé ?", "Plugin Hermes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            toggle.Enabled = false;
            try
            {
                // EscapeDataString keeps a name containing spaces or slashes as a single path
                // segment.
                var result = await row.page.owner._api.PutJsonAsync<McpEnabledRequest, JsonElement>("api/hermes/plugins/" + Uri.EscapeDataString(row.installedName) + "/enabled", new McpEnabledRequest(!row.enabled));
                row.page.owner.ShowPluginRestartNotice(result, "Le changement d’état est enregistré.");
                await row.page.owner.NavigateAsync("Toolsets & Skills");
            }
            catch (Exception ex)
            {
                row.page.owner._logger.Error(ex, "Activation/désactivation du plugin Hermes impossible");
                MessageBox.Show(row.page.owner, "Hermes a refusé le changement d’état. Vérifie la configuration serveur.", "Plugin non modifié", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                toggle.Enabled = true;
            }
        }
    }

    private sealed class PluginUpdateHandler
    {
        public Button update;
        /// <summary>
        /// The row is reached through parent.row rather than a field of its own.
        /// </summary>
        public PluginToggleHandler parent;

        internal async void OnUpdateClick(object? sender, EventArgs e)
        {
            // Confirmation, the API call and the button state are left to the owner method, which
            // receives the button.
            await parent.row.page.owner.UpdateHermesPluginFromDesktopAsync(parent.row.pluginName, parent.row.installedDirectory, update);
        }
    }

    private sealed class PluginRemoveHandler
    {
        public Button remove;
        public PluginToggleHandler parent;

        internal async void OnRemoveClick(object? sender, EventArgs e)
        {
            if (MessageBox.Show(parent.row.page.owner, "Retirer « " + parent.row.pluginName + " » et sa configuration du moteur partagé ?", "Retirer le plugin Hermes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            remove.Enabled = false;
            try
            {
                // Removal is keyed by installedDirectory, not installedName, matching the update
                // call.
                await parent.row.page.owner._api.DeleteAsync("api/hermes/plugins/" + Uri.EscapeDataString(parent.row.installedDirectory));
                await parent.row.page.owner.NavigateAsync("Toolsets & Skills");
            }
            catch (Exception ex)
            {
                parent.row.page.owner._logger.Error(ex, "Retrait d’un plugin Hermes impossible");
                MessageBox.Show(parent.row.page.owner, "Hermes a refusé le retrait du plugin.", "Plugin conservé", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                remove.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Values and handlers for one MCP server row in a single object. Unlike the plugin handlers,
    /// none of these methods disables a button while it works.
    /// </summary>
    private sealed class McpServerRowContext
    {
        public string name;
        public bool enabled;
        public IntegrationsPageContext page;

        internal async void OnAuthorizeClick(object? sender, EventArgs e)
        {
            // Authorization is delegated to the owner form and keyed by server name.
            await page.owner.StartMcpOAuthAsync(name);
        }
        internal async void OnTestClick(object? sender, EventArgs e)
        {
            try
            {
                // The test endpoint is called with an empty JSON object as its body.
                var result = await page.owner._api.PostJsonAsync<Dictionary<string, string>, JsonElement>(
                    "api/mcp/servers/" + Uri.EscapeDataString(name) + "/test",
                    new Dictionary<string, string>());
                // The test passes only when the reply is an object whose "ok" is the JSON literal
                // true. A missing "ok", {"ok":"true"} or a non-object reply all produce the
                // "responded but failed" warning.
                var ok = result.ValueKind == JsonValueKind.Object &&
                         result.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True;
                MessageBox.Show(page.owner, ok ? "Connexion MCP réussie." : "Le serveur a répondu, mais le test n’a pas réussi.",
                    "Test MCP", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                page.owner._logger.Error(ex, "Test MCP impossible");
                MessageBox.Show(page.owner, "Hermes n’a pas pu tester ce serveur.", "Test MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        internal async void OnToggleClick(object? sender, EventArgs e)
        {
            try
            {
                // No confirmation is asked here. The sent state is the opposite of the captured
                // enabled flag.
                await page.owner._api.PutJsonAsync<McpEnabledRequest, JsonElement>("api/mcp/servers/" + Uri.EscapeDataString(name) + "/enabled", new McpEnabledRequest(!enabled));
                await page.owner.NavigateAsync("Toolsets & Skills");
            }
            catch (Exception ex)
            {
                page.owner._logger.Error(ex, "Modification MCP impossible");
                MessageBox.Show(page.owner, "L’état du serveur MCP n’a pas changé.", "MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        internal async void OnRemoveClick(object? sender, EventArgs e)
        {
            // Only removal asks for confirmation among the MCP actions.
            if (MessageBox.Show(page.owner, "Retirer « " + name + " » du workspace Hermes ?", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                await page.owner._api.DeleteAsync("api/mcp/servers/" + Uri.EscapeDataString(name));
                await page.owner.NavigateAsync("Toolsets & Skills");
            }
            catch (Exception ex)
            {
                page.owner._logger.Error(ex, "Suppression MCP impossible");
                MessageBox.Show(page.owner, "Hermes a refusé la suppression.", "MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// State for installing one catalog entry: its name, the environment variables it requires, its
    /// button and the page context.
    /// </summary>
    private sealed class CatalogInstallContext
    {
        public string pendingAction;
        public string entryName;
        public IReadOnlyList<HermesCatalogEnvironmentVariable> requiredEnvironment;
        public Button install;
        public bool installationOutcomeUnknown;
        public IntegrationsPageContext page;
        public Action<int> reportProgress;

        internal void ReportInstallProgress(int attempt)
        {
            // Integer percentage capped at 99, so the label never shows 100 while running. For
            // example, attempt 30 gives 3000/150 = 20%, attempt 149 gives 99%, and attempt 150
            // gives 100, which is capped to 99%.
            install.Text = $"Installation… {Math.Min(99, attempt * 100 / 150)}%";
        }
    }
}
