/*
 * Provides the dashboard's audit journal page and a set of helpers for usage figures, MCP server
 * dialogs and MCP catalog installs. Two handlers route to other pages. The usage readers turn
 * optional JSON values into display text with fallback strings. AttachCatalogInstall gives one
 * button a two-phase flow: start an install, then track it, with state kept across clicks.
 * BuildAudit wires a filter bar, a paged grid and a CSV export around one load closure that shares
 * the offset and total counters.
 */
using System.Text.Json;
using FenveTra.Contracts;
using FenveTra.Desktop.Infrastructure;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async void OnRequestPasswordChange(object? sender, EventArgs e)
    {
        // Navigates to settings only when the prompt reports a completed change.
        if (!await PromptPasswordChangeAsync()) return;
        await NavigateAsync("Paramètres");
    }

    private async void OnRequestWorkspaceSetup(object? sender, EventArgs e)
    {
        await NavigateAsync("Toolsets & Skills");
    }

    private static string ReadUsageValue(PageEndpointResult<JsonElement> usageResult, JsonElement usage, string name)
    {
        // Returns the dash when the endpoint was unavailable, the payload is not an object or the
        // property is missing; otherwise the raw JSON text of any value kind.
        if (!usageResult.Available || usage.ValueKind != JsonValueKind.Object || !usage.TryGetProperty(name, out JsonElement value)) return "—";
        return value.ToString();
    }

    private static string ReadUsageCount(JsonElement usage, string name)
    {
        // Only JSON numbers count; "N0" adds culture group separators, e.g. 1234567 becomes
        // "1,234,567" under en-US.
        if (usage.ValueKind != JsonValueKind.Object || !usage.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number) return "Non mesuré";
        return value.GetInt64().ToString("N0");
    }

    private static string ReadUsageTokens(JsonElement usage, string name, string tokenPrefix)
    {
        string count = ReadUsageCount(usage, name);
        // Detects the fallback by comparing against the exact string ReadUsageCount returns, so
        // both literals must stay identical.
        return count == "Non mesuré" ? count : tokenPrefix + count;
    }

    private static void UpdateMcpServerTransport(ComboBox transport, TextBox url, ComboBox auth, Panel secretPanel, TextBox bearer, TextBox command, TextBox args, TextBox env)
    {
        // Index 0 means remote (URL and auth); any other index means a local command with
        // arguments and environment.
        bool remote = transport.SelectedIndex == 0;
        url.Enabled = remote;
        auth.Enabled = remote;
        secretPanel.Visible = remote && auth.SelectedIndex == 1;
        // Set after the panel's visibility, which it copies, so the bearer field is usable only
        // for remote servers with auth index 1.
        bearer.Enabled = secretPanel.Visible;
        command.Enabled = !remote;
        args.Enabled = !remote;
        env.Enabled = !remote;
    }

    private static void ConfirmMcpServerDialog(Form dialog, TextBox name, ComboBox transport, TextBox url, TextBox command)
    {
        // Index 0 needs a URL and index 1 a command; other indexes need only the name. On failure
        // DialogResult stays unset, so the dialog remains open.
        if (string.IsNullOrWhiteSpace(name.Text)
            || transport.SelectedIndex == 0 && string.IsNullOrWhiteSpace(url.Text)
            || transport.SelectedIndex == 1 && string.IsNullOrWhiteSpace(command.Text))
        {
            MessageBox.Show(dialog, "Nom et URL/commande requis.");
            return;
        }
        dialog.DialogResult = DialogResult.OK;
        dialog.Close();
    }

    private void AttachCatalogInstall(Button install, string entryName, IReadOnlyList<HermesCatalogEnvironmentVariable> requiredEnvironment)
    {
        // Both locals are captured by the click closure and persist across clicks of this button.
        // A non-null pendingAction makes the next click skip confirmation and go straight to
        // tracking.
        string? pendingAction = null;
        bool installationOutcomeUnknown = false;
        install.Click += async (_, _) =>
        {
            if (pendingAction is null)
            {
                if (MessageBox.Show(this,
                    $"Installer « {entryName} » sur le serveur Hermes partagé ? Vérifie le connecteur et ses permissions avant de continuer.",
                    "Installation MCP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Null means the user cancelled the environment prompt.
                Dictionary<string, string>? environment = PromptForMcpCatalogEnvironment(entryName, requiredEnvironment);
                if (environment is null) return;
                install.Enabled = false;
                // The finally clears the entered environment values after the request, whether it
                // succeeded, failed or returned early.
                try
                {
                    JsonElement operation = await _api.PostJsonAsync<McpCatalogInstallRequest, JsonElement>("api/mcp/catalog/install", new(entryName, environment, true), default);
                    if (operation.ValueKind == JsonValueKind.Object
                        && operation.TryGetProperty("background", out JsonElement background)
                        && background.ValueKind == JsonValueKind.True)
                    {
                        // A background start yields a tracking id; execution then falls through to
                        // the tracking phase below.
                        pendingAction = ReadProperty(operation, "action");
                        if (string.IsNullOrWhiteSpace(pendingAction))
                        {
                            // The flag is set before throwing, so the catch can tell a missing id
                            // apart from a rejected request.
                            installationOutcomeUnknown = true;
                            throw new InvalidOperationException("Hermes a démarré l’installation sans identifiant de suivi valide.");
                        }
                    }
                    else
                    {
                        // A response without background=true is treated as an install that has
                        // already finished.
                        await NavigateAsync("Toolsets & Skills");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Installation du catalogue MCP impossible");
                    install.Text = installationOutcomeUnknown ? "Vérifier après actualisation" : "Réessayer l’installation";
                    // With an unknown outcome the button stays disabled, so the install cannot be
                    // sent a second time.
                    install.Enabled = !installationOutcomeUnknown;
                    MessageBox.Show(this, installationOutcomeUnknown
                        ? "Hermes a peut-être démarré le travail, mais n’a pas renvoyé son identifiant de suivi. Actualise la page Intégrations pour vérifier son état ; ne relance pas l’installation avant cette vérification."
                        : "Hermes a refusé l’installation. Vérifie les permissions, le manifeste et le journal d’administration.",
                        "Installation MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                finally { environment.Clear(); }
            }
            // Reached after a background start on the first click, or directly on any later click
            // while a tracking id is held.
            install.Enabled = false;
            try
            {
                install.Text = "Installation en cours…";
                // Progress uses integer math capped at 99: attempt 75 gives 50%, and attempt 150
                // gives 100, shown as 99.
                await _api.WaitForMcpCatalogInstallAsync(pendingAction!, attempt => install.Text = $"Installation… {Math.Min(99, attempt * 100 / 150)}%", default);
                // Cleared only on success, so the next click starts a new install with
                // confirmation.
                pendingAction = null;
                await NavigateAsync("Toolsets & Skills");
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Suivi de l’installation du catalogue MCP impossible");
                // A completed install failure drops the id, so the next click restarts the
                // install; otherwise the id is kept and the next click polls again.
                if (exception is HermesMcpInstallException { Completed: true }) pendingAction = null;
                install.Text = pendingAction is null ? "Réessayer l’installation" : "Vérifier l’installation";
                install.Enabled = true;
                MessageBox.Show(this, exception is HermesMcpInstallException hermesInstall
                    ? hermesInstall.Message
                    : "L’état de l’installation est indisponible. Ne relance pas le connecteur avant d’avoir vérifié son état.",
                    "Installation MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
    }

    private Control BuildAudit()
    {
        // Builds the filter card and fills it with the search box, author filter and paging
        // buttons.
        var card = Audit(_layout);
        FlowLayoutPanel filters = Dock(card.Child, new FlowLayoutPanel());
        UseAdaptiveCard(card, Pad(filters, 12), 1);

        TextBox search = Input();
        search.Width = 360; search.PlaceholderText = "ID corrélation, action, catégorie, détail";
        ComboBox actorFilter = Combo(["Tous les auteurs"]);
        foreach (var employee in Employees) actorFilter.Items.Add(new AuditActorOption(employee.Id, employee.DisplayName));
        // Selected before the SelectedIndexChanged handler is attached, so this does not trigger a
        // load.
        actorFilter.SelectedIndex = 0;
        actorFilter.Width = 240;
        Button apply = Primary("Appliquer", this);
        Button previous = Quiet("Précédent", this); previous.Enabled = false;
        Button next = Quiet("Suivant", this); next.Enabled = false;
        Button export = Quiet("Exporter CSV", this);
        Label count = new() { AutoSize = true, Padding = new(8, 12, 0, 0), ForeColor = Theme.Inactive };
        filters.Controls.AddRange([search, apply, actorFilter, previous, next, export, count]);

        var result = AuditResult(out DataGridView table);
        var events = new List<AuditEventDto>();
        // Shared by load and the paging handlers: offset is the first row requested, total is the
        // server's count of matches.
        int offset = 0, total = 0;
        // ToDictionary throws if two employees share an Id.
        var memberNames = Employees.ToDictionary(employee => employee.Id, employee => employee.DisplayName);
        AuditGridRow AuditRow(AuditEventDto item) => new(item.Timestamp.ToLocalTime().ToString("g"), item.Category, item.Action,
            memberNames.TryGetValue(item.UserId, out var author) ? author : item.UserId.ToString("N")[..8], item.CorrelationId, item.Detail ?? "");
        Func<Task> load = async () =>
        {
            apply.Enabled = false; previous.Enabled = false; next.Enabled = false;
            // The page size is fixed at 100, and the same constant drives the count label and the
            // paging buttons.
            var query = new List<string> { "limit=100", $"offset={offset}" };
            var value = search.Text.Trim();
            if (value.Length > 0) query.Add("q=" + Uri.EscapeDataString(value));
            // The first entry is a plain string, not an AuditActorOption, so "Tous les auteurs"
            // sends no userId filter.
            if (actorFilter.SelectedItem is AuditActorOption actor) query.Add("userId=" + Uri.EscapeDataString(actor.UserId.ToString("D")));
            try
            {
                var page = await _api.GetAsync<AuditPageDto>(
                    "api/audit/page?" + string.Join("&", query), default);
                // A null page shows an empty grid with total 0.
                events = page?.Events.ToList() ?? []; total = page?.Total ?? 0;
                var rows = events.Select(AuditRow).ToList();
                table.DataSource = rows;
                // Example: offset 200 and total 250 give "201–250 / 250".
                count.Text = total == 0 ? "Aucun événement" : $"{offset + 1}–{Math.Min(offset + 100, total)} / {total}";
                // If the request throws, these buttons stay disabled; only Apply is re-enabled by
                // the finally.
                previous.Enabled = offset > 0; next.Enabled = offset + 100 < total;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Chargement du journal d’audit impossible");
                MessageBox.Show(this, "Le journal d’audit n’a pas pu être chargé.", "Journal d’audit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { apply.Enabled = true; }
            // Headers and weights are matched by AuditGridRow property names after every load,
            // including failed ones; a missing column is skipped.
            if (table.Columns["Timestamp"] is { } timestamp) { timestamp.HeaderText = "Date / heure"; timestamp.FillWeight = 75; }
            if (table.Columns["Category"] is { } category) { category.HeaderText = "Catégorie"; category.FillWeight = 65; }
            if (table.Columns["Action"] is { } action) { action.HeaderText = "Action"; action.FillWeight = 90; }
            if (table.Columns["Actor"] is { } actorColumn) { actorColumn.HeaderText = "Auteur"; actorColumn.FillWeight = 80; }
            if (table.Columns["CorrelationId"] is { } correlation) { correlation.HeaderText = "Corrélation"; correlation.FillWeight = 105; }
            if (table.Columns["Detail"] is { } detail) { detail.HeaderText = "Détail"; detail.FillWeight = 160; }
        };
        // Any change of filter returns to the first page.
        apply.Click += async (_, _) => { offset = 0; await load(); };
        // SuppressKeyPress stops the Enter key from also reaching the text box.
        search.KeyDown += async (_, args) => { if (args.KeyCode == Keys.Enter) { args.SuppressKeyPress = true; offset = 0; await load(); } };

        actorFilter.SelectedIndexChanged += async (_, _) => { offset = 0; await load(); };
        previous.Click += async (_, _) => { offset = Math.Max(0, offset - 100); await load(); };
        // Clamped to total − 1: total 250 and offset 100 give min(249, 200) = 200.
        next.Click += async (_, _) => { offset = Math.Min(Math.Max(0, total - 1), offset + 100); await load(); };
        export.Click += async (_, _) =>
        {
            // The suggested file name carries the UTC date.
            using var dialog = new SaveFileDialog { Filter = "Fichier CSV|*.csv", FileName = $"audit-smartai-{DateTime.UtcNow:yyyy-MM-dd}.csv", AddExtension = true, DefaultExt = "csv" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            export.Enabled = false;
            try
            {
                // No limit or offset is sent, so the export covers the whole filtered set rather
                // than the visible page.
                var query = new List<string>();
                if (search.Text.Trim().Length > 0) query.Add("q=" + Uri.EscapeDataString(search.Text.Trim()));
                if (actorFilter.SelectedItem is AuditActorOption actor) query.Add("userId=" + Uri.EscapeDataString(actor.UserId.ToString("D")));
                var suffix = query.Count == 0 ? "" : "?" + string.Join("&", query);
                await _api.DownloadProtectedFileAsync("api/audit/export.csv" + suffix, dialog.FileName, default);
                MessageBox.Show(this, "L’export CSV est enregistré.", "Journal d’audit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Export du journal d’audit impossible");
                MessageBox.Show(this, "L’export CSV a échoué. Réduisez la recherche ou vérifiez votre connexion.", "Journal d’audit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { export.Enabled = true; }
        };
        table.Dock = DockStyle.Fill; table.BackgroundColor = Theme.Surface; table.BorderStyle = BorderStyle.None;
        Panel tableCard = Dock(result, Pad(table, 12));
        // Width is the host width minus its margin, but never below the layout minimum.
        tableCard.Width = Math.Max(_layout.MinimumWidth, _pageHost.ClientSize.Width - _layout.HostMargin);
        UseAdaptiveCard(tableCard, 420);
        // The delegate is also kept in _auditLayoutResizeHandler and resizes the filter bar and
        // table card together.
        _pageHost.SizeChanged += _auditLayoutResizeHandler = (_, _) =>
        {
            int width = Math.Max(_layout.MinimumWidth, _pageHost.ClientSize.Width - _layout.HostMargin);
            filters.Width = width;
            tableCard.Width = width;
        };
        // The first load is not awaited; load catches its own request errors and shows them.
        _ = load();

        // The page header sits above a row with the filter card and a table card that grows to
        // fill the space.
        return Column(Page("Journal d'audit", "Recherchez les événements par période et utilisateur, puis exportez les résultats CSV filtrés."),
            Row(card.Card, Grow(tableCard)));
    }
}
