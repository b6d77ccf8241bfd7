/*
 * Shows modal WinForms dialogs and runs the request flows that configure Hermes MCP servers and
 * update Hermes plugins from the desktop dashboard. The catalog prompt collects environment values
 * in memory and returns them to its caller. Server creation builds a McpServerCreateRequest from a
 * form and posts it. The plugin update and OAuth flows call the shared `_api` client and follow a
 * step sequence set by the server's JSON replies. Every network flow logs failures through
 * `_logger` and shows a generic message box. Each success path ends by calling
 * NavigateAsync("Toolsets & Skills").
 */
using System.Text.Json;
using System.Diagnostics;
using System.Net;
using FenveTra.Contracts;
#pragma warning disable CA1416

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Builds one labelled text box per catalog variable and returns the entered values keyed by
    /// variable name. With no variables it returns an empty dictionary without opening a dialog. It
    /// returns null when the user cancels, so callers can tell "nothing to ask" apart from
    /// "aborted".
    /// </summary>
    private Dictionary<string, string>? PromptForMcpCatalogEnvironment(
        string connectorName,
        IReadOnlyList<HermesCatalogEnvironmentVariable> variables)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (variables.Count == 0) return values;

        // Height grows 72 pixels per variable from a 205 base, clamped to 380..680. For example, 3
        // variables give 421 and 8 variables give 781, which is clamped to 680; beyond that the
        // scrolling field list takes over.
        using var dialog = new Form
        {
            Text = "Configurer " + connectorName,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            ClientSize = new Size(600, Math.Min(680, Math.Max(380, 205 + variables.Count * 72))),
            MinimumSize = new Size(500, 360),
            MaximumSize = new Size(900, 820),
            BackColor = Color.White
        };
        // The layout has three rows: a fixed 68-pixel help area, a field list that takes all
        // remaining height, and a fixed 50-pixel button strip.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        var helpPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        helpPanel.Controls.Add(new Label
        {
            Text = "Les champs secrets sont masqués. Les valeurs sont envoyées à Hermes et ne sont pas enregistrées dans les préférences Desktop.",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Muted
        });

        var fieldList = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White,
            Padding = new Padding(2)
        };
        var inputs = new List<(HermesCatalogEnvironmentVariable Variable, TextBox Input)>();
        foreach (var variable in variables)
        {
            var row = new Panel { Width = 540, Height = 62, BackColor = Color.White, Margin = new Padding(0, 0, 0, 8) };
            // The suffix tells the user whether the field is required or optional, matching the
            // check made when Continue is clicked.
            var label = FieldLabel(variable.Required ? variable.Prompt + " · requis" : variable.Prompt + " · facultatif");
            label.Dock = DockStyle.Top;
            label.Height = 25;
            // Secret variables start masked. The placeholder shows the raw variable name, while
            // the label shows the prompt text. Input is capped at 4096 characters.
            var input = new TextBox
            {
                Dock = DockStyle.Bottom,
                MaxLength = 4096,
                UseSystemPasswordChar = variable.Secret,
                PlaceholderText = variable.Name,
                AccessibleName = variable.Prompt,
                Tag = variable.Required
            };
            row.Controls.Add(input);
            row.Controls.Add(label);
            fieldList.Controls.Add(row);
            inputs.Add((variable, input));
        }
        var reveal = new CheckBox
        {
            Text = "Afficher les champs secrets",
            AutoSize = true,
            Dock = DockStyle.Bottom
        };
        // Only inputs for secret variables are toggled; non-secret fields stay unmasked whatever
        // the checkbox state.
        reveal.CheckedChanged += (_, _) =>
        {
            foreach (var (variable, input) in inputs)
            {
                if (variable.Secret)
                    input.UseSystemPasswordChar = !reveal.Checked;
            }
        };
        helpPanel.Controls.Add(reveal);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.White,
            Padding = new Padding(0, 4, 0, 0)
        };
        var connect = MakeActionButton("Continuer");
        // Cancel carries DialogResult.Cancel, so it closes the dialog on its own. Continue has no
        // DialogResult, which lets its click handler keep the dialog open when validation fails.
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(connect);
        actions.Controls.Add(cancel);
        layout.Controls.Add(helpPanel, 0, 0);
        layout.Controls.Add(fieldList, 0, 1);
        layout.Controls.Add(actions, 0, 2);
        dialog.Controls.Add(layout);
        // Enter runs the same validation as clicking Continue, and Escape cancels.
        dialog.AcceptButton = connect;
        dialog.CancelButton = cancel;
        connect.Click += (_, _) =>
        {
            // Only the first empty required field in list order is reported and focused. A value
            // made only of spaces counts as filled, because the check uses IsNullOrEmpty rather
            // than IsNullOrWhiteSpace.
            var missingIndex = inputs.FindIndex(item => item.Variable.Required && string.IsNullOrEmpty(item.Input.Text));
            if (missingIndex >= 0)
            {
                MessageBox.Show(dialog, "Renseigne la variable requise « " + inputs[missingIndex].Variable.Name + " ».", "Configuration incomplète", MessageBoxButtons.OK, MessageBoxIcon.Information);
                inputs[missingIndex].Input.Focus();
                return;
            }
            foreach (var (variable, input) in inputs)
            {
                // Optional fields left empty are omitted from the result instead of being sent as
                // empty strings. Each box is cleared after its text is copied, so the values stay
                // only in the returned dictionary.
                if (input.Text.Length > 0)
                    values[variable.Name] = input.Text;
                input.Clear();
            }
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            values.Clear();
            return null;
        }
        return values;
    }

    /// <summary>
    /// Runs a two-step update. The first request is sent without consent. If Hermes answers 409
    /// with code plugin_update_consent_required, the capability changes are shown and the request
    /// is repeated with consent. The button stays disabled while the request runs and is re-enabled
    /// only on decline or failure.
    /// </summary>
    private async Task UpdateHermesPluginFromDesktopAsync(string pluginName, string installedDirectory, Button button)
    {
        if (MessageBox.Show(this, "Vérifier et préparer la mise à jour de « " + pluginName + " » depuis le catalogue vérifié ?", "Mettre à jour un plugin Hermes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        button.Enabled = false;
        try
        {
            var (status, result) = await _api.UpdateHermesPluginAsync(installedDirectory, false);
            if (status == HttpStatusCode.Conflict && string.Equals(ReadProperty(result, "code"), "plugin_update_consent_required", StringComparison.Ordinal))
            {
                // At most 50 string entries are listed, one per line; non-string array items are
                // skipped. When the array is missing, a fixed sentence replaces the list.
                var changes = result.TryGetProperty("capabilityChanges", out var values) && values.ValueKind == JsonValueKind.Array
                    ? string.Join(Environment.NewLine, values.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Take(50).Select(item => item.GetString()))
                    : "Hermes n’a pas détaillé les capacités modifiées.";
                var message = ReadProperty(result, "message") ?? "La mise à jour ajoute ou élargit des capacités.";
                if (MessageBox.Show(this, message + Environment.NewLine + Environment.NewLine + changes + Environment.NewLine + Environment.NewLine + "Accepter ces capacités et continuer ?", "Confirmation des capacités plugin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    button.Enabled = true;
                    return;
                }
                (status, result) = await _api.UpdateHermesPluginAsync(installedDirectory, true);
            }
            // A conflict at this point is either a different 409 code on the first call or any 409
            // on the consented retry. Both are thrown into the catch below, which shows a generic
            // refusal.
            if (status == HttpStatusCode.Conflict)
                throw new InvalidOperationException(ReadProperty(result, "message") ?? "Hermes a refusé cette mise à jour.");
            ShowPluginRestartNotice(result, "La mise à jour est terminée.");
            await NavigateAsync("Toolsets & Skills");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Mise à jour d’un plugin Hermes impossible");
            MessageBox.Show(this, "Hermes a refusé la mise à jour. Vérifie le catalogue et le journal d’administration.", "Plugin non mis à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            button.Enabled = true;
        }
    }

    /// <summary>
    /// Shows a notice only when the reply is a JSON object whose restartRequired is the JSON
    /// literal true and whose gatewayReloaded is not. A string "true", a missing property or a
    /// non-object reply all count as false, so no dialog appears.
    /// </summary>
    private void ShowPluginRestartNotice(JsonElement result, string successMessage)
    {
        var restartRequired = result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("restartRequired", out var value)
            && value.ValueKind == JsonValueKind.True;
        var reloaded = result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("gatewayReloaded", out var reloadedValue)
            && reloadedValue.ValueKind == JsonValueKind.True;
        if (restartRequired && !reloaded)
            MessageBox.Show(this, successMessage + " Le prochain démarrage contrôlé du moteur chargera ce changement.", "Redémarrage requis", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Collects the server definition in a fixed-size dialog, parses it after the dialog closes,
    /// asks a transport-specific confirmation, then posts to api/mcp/servers. Parse errors and API
    /// failures both end in the same error message box.
    /// </summary>
    private async Task CreateMcpServerAsync()
    {
        using var dialog = new Form
        {
            Text = "Ajouter un serveur MCP",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(570, 650),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 14, BackColor = Color.White };
        // Even rows are 22-pixel label rows and odd rows hold inputs. The heights add up to 456
        // pixels, or 492 with the 18-pixel padding on both sides.
        foreach (var height in new[] { 22, 34, 22, 34, 22, 34, 22, 66, 22, 66, 22, 34, 22, 34 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var name = new TextBox { Dock = DockStyle.Fill, MaxLength = 64, PlaceholderText = "ex. docs-server" };
        var transport = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        transport.Items.AddRange(new object[] { "HTTP", "Commande locale (stdio)" });
        transport.SelectedIndex = 0;
        var url = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "https://serveur-mcp.example/mcp" };
        var command = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "npx, uvx ou chemin binaire" };
        var arguments = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Un argument par ligne" };
        var environment = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            UseSystemPasswordChar = true,
            PlaceholderText = "NOM=VALEUR · un par ligne"
        };
        var auth = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        auth.Items.AddRange(new object[] { "Sans authentification", "Bearer token", "OAuth via Hermes" });
        auth.SelectedIndex = 0;
        var bearer = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Jeton provisionné une seule fois" };

        layout.Controls.Add(FieldLabel("Nom"), 0, 0);
        layout.Controls.Add(name, 0, 1);
        layout.Controls.Add(FieldLabel("Transport"), 0, 2);
        layout.Controls.Add(transport, 0, 3);
        layout.Controls.Add(FieldLabel("URL HTTP"), 0, 4);
        layout.Controls.Add(url, 0, 5);
        layout.Controls.Add(FieldLabel("Commande exécutée sur Hermes"), 0, 6);
        layout.Controls.Add(command, 0, 7);
        layout.Controls.Add(FieldLabel("Arguments (un par ligne)"), 0, 8);
        layout.Controls.Add(arguments, 0, 9);
        layout.Controls.Add(FieldLabel("Environnement sensible (NOM=VALEUR)"), 0, 10);
        layout.Controls.Add(environment, 0, 11);
        layout.Controls.Add(FieldLabel("Authentification HTTP"), 0, 12);
        layout.Controls.Add(auth, 0, 13);
        var secretPanel = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(18, 0, 18, 0), BackColor = Color.White };
        var secretLabel = FieldLabel("Bearer token (transmis une fois, jamais réaffiché)");
        secretLabel.Dock = DockStyle.Top;
        secretLabel.Height = 21;
        bearer.Dock = DockStyle.Bottom;
        secretPanel.Controls.Add(bearer);
        secretPanel.Controls.Add(secretLabel);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 4, 14, 4), BackColor = Color.White };
        var save = MakeActionButton("Ajouter dans Hermes");
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(layout);
        dialog.Controls.Add(secretPanel);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;

        // HTTP enables the URL and authentication choice. stdio enables command and arguments. The
        // environment field stays enabled for both. The bearer panel appears only for HTTP with
        // "Bearer token" selected.
        void UpdateFields(object? sender, EventArgs e)
        {
            var httpSelected = transport.SelectedIndex == 0;
            url.Enabled = httpSelected;
            command.Enabled = !httpSelected;
            arguments.Enabled = !httpSelected;
            auth.Enabled = httpSelected;
            secretPanel.Visible = httpSelected && auth.SelectedIndex == 1;
        }

        transport.SelectedIndexChanged += UpdateFields;
        auth.SelectedIndexChanged += UpdateFields;
        // Called once directly so the enabled state matches the default HTTP selection before the
        // dialog is first shown.
        UpdateFields(null, EventArgs.Empty);
        // No field is validated here. Malformed environment lines are detected only after the
        // dialog has closed, inside the try below.
        save.Click += (_, _) =>
        {
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var environmentValues = new Dictionary<string, string>(StringComparer.Ordinal);
            // A separator index of 0 or less rejects both lines without '=' and lines starting
            // with '='. The key is trimmed but the value is kept verbatim: "API_KEY = abc" yields
            // key "API_KEY" and value " abc". Duplicates are found after trimming with ordinal
            // comparison, so "Key" and "KEY" are distinct.
            foreach (var line in environment.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = line.IndexOf('=');
                if (separator <= 0) throw new InvalidOperationException("Chaque variable doit respecter NOM=VALEUR.");
                var key = line[..separator].Trim();
                if (!environmentValues.TryAdd(key, line[(separator + 1)..])) throw new InvalidOperationException("Variable en double : " + key);
            }
            var http = transport.SelectedIndex == 0;
            // Index 1 maps to "header" and 2 to "oauth"; the stdio transport always sends "none".
            // The bearer text is included only for HTTP with index 1.
            var authentication = http ? auth.SelectedIndex switch { 1 => "header", 2 => "oauth", _ => "none" } : "none";
            var request = new McpServerCreateRequest(
                name.Text.Trim(),
                http ? url.Text.Trim() : null,
                http ? null : command.Text.Trim(),
                http ? Array.Empty<string>() : arguments.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries),
                environmentValues,
                authentication,
                http && auth.SelectedIndex == 1 ? bearer.Text : null);
            // The request is built before either confirmation, so parsing errors appear first.
            // Declining either prompt returns silently without posting anything.
            if (!http && MessageBox.Show(this, "La commande sera exécutée par le serveur Hermes. Vérifie sa provenance et ses arguments.", "Code exécuté côté serveur", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (http && MessageBox.Show(this, "Ajouter ce serveur au workspace Hermes partagé ?", "Administration MCP", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await _api.PostJsonAsync<McpServerCreateRequest, JsonElement>("api/mcp/servers", request);
            await NavigateAsync("Toolsets & Skills");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Ajout MCP impossible");
            MessageBox.Show(this, "Hermes a refusé l’ajout du serveur. Vérifie les champs, secrets et permissions.", "MCP", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Asks Hermes to start an OAuth flow, opens the returned authorization URL with the shell,
    /// then polls the flow status until it is approved, reports an error or times out.
    /// </summary>
    private async Task StartMcpOAuthAsync(string serverName)
    {
        try
        {
            // The server name is escaped as one path segment, so "a/b" becomes "a%2Fb" rather than
            // adding a segment. The body is an empty JSON object.
            var start = await _api.PostJsonAsync<Dictionary<string, string>, JsonElement>("api/mcp/servers/" + Uri.EscapeDataString(serverName) + "/auth", new Dictionary<string, string>());
            var flowId = ReadProperty(start, "flow_id");
            var authorizationUrl = ReadProperty(start, "authorization_url");
            // Only absolute https URLs, or http addresses on the loopback host, are handed to the
            // shell. Anything else stops the flow before a browser is launched.
            if (string.IsNullOrWhiteSpace(flowId) || !Uri.TryCreate(authorizationUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))) throw new InvalidOperationException("Hermes n’a pas retourné une URL d’autorisation valide.");
            // UseShellExecute hands the URL to the default registered handler instead of starting
            // it as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // 150 attempts spaced 2 seconds apart give about 300 seconds, roughly five minutes,
            // before timing out. Statuses other than "approved" and "error" simply keep the loop
            // going. Any exception from the GET ends the whole flow in the catch below.
            for (var attempt = 0; attempt < 150; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                var flow = await _api.GetAsync<JsonElement>("api/mcp/oauth/flows/" + Uri.EscapeDataString(flowId));
                var flowStatus = ReadProperty(flow, "status");
                if (flowStatus == "approved")
                {
                    MessageBox.Show(this, "Connexion OAuth réussie.", "MCP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    await NavigateAsync("Toolsets & Skills");
                    return;
                }
                if (flowStatus == "error") throw new InvalidOperationException(ReadProperty(flow, "error") ?? "Le fournisseur OAuth a refusé la connexion.");
            }
            // On timeout, the pending flow is deleted before the user is warned. If the delete
            // fails, the catch shows the generic OAuth failure instead of the timeout message.
            await _api.DeleteAsync("api/mcp/oauth/flows/" + Uri.EscapeDataString(flowId));
            MessageBox.Show(this, "Délai OAuth expiré. Relance la connexion si nécessaire.", "MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Connexion OAuth MCP impossible");
            MessageBox.Show(this, "La connexion OAuth n’a pas abouti. Termine l’autorisation dans le navigateur Hermes puis réessaie.", "MCP OAuth", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
