/*
 * Builds the account settings page. Four endpoints are fetched at once, and the results are
 * dropped if navigation has moved on in the meantime. The survivors become a row of metric cards
 * and a grid of section cards, which CommitPage shows at the very end. Device revocation and
 * password changes both rebuild the page by navigating to "Paramètres" again. Theme clicks go
 * through SelectTheme into a ThemeButtonContext that holds the form and the picker grid, and
 * ApiError turns a failed response body into the text shown to the user.
 */
using System.Text.Json;
using FenveTra.Contracts;
namespace FenveTra.Desktop
{
    public sealed partial class DashboardForm
    {
        /// <summary>
        /// Starts the build and returns at once, discarding the task; the page only appears when
        /// ShowProfileAsync reaches CommitPage.
        /// </summary>
        void ShowProfile() => _ = ShowProfileAsync();
        async Task ShowProfileAsync()
        {
            // With no navigation cancellation source, the fetches run with CancellationToken.None
            // and cannot be cancelled by a later navigation.
            var cancellation = _navigationCancellation?.Token ?? CancellationToken.None;
            // All four fetches are started before any await, so they run concurrently; each result
            // carries an Available flag and a Value.
            var devicesTask = FetchPageEndpointAsync<DeviceDto[]>("api/devices", "appareils de confiance", cancellation);
            var usageTask = FetchPageEndpointAsync<JsonElement>("api/usage", "activité du compte", cancellation);
            // Admins never query the engine status. A completed unavailable result stands in, so
            // the WhenAll below still waits on four tasks and the later checks keep one shape.
            var hermesTask = _api.User?.Role != UserRole.Admin
                ? FetchPageEndpointAsync<JsonElement>("api/hermes/status", "état du moteur Hermes", cancellation)
                : Task.FromResult(new PageEndpointResult<JsonElement>(default, Available: false));
            // Unlike the status fetch, capabilities are requested for every role, admins included.
            var hermesCapabilitiesTask = FetchPageEndpointAsync<JsonElement>("api/hermes/capabilities", "capacités Hermes", cancellation);
            // Waiting on all four here means the individual awaits below only unwrap results that
            // are already complete.
            await Task.WhenAll(devicesTask, usageTask, hermesTask, hermesCapabilitiesTask);
            // The account may change while /api/devices is in flight; discard that page.
            if (!_navigationLoads.IsCurrent(_navigationContext.Value))
                return;
            // Results are read only after the currency check, so a stale load never touches the
            // controls.
            var devicesResult = await devicesTask;
            var usageResult = await usageTask;
            var hermesResult = await hermesTask;
            var hermesCapabilitiesResult = await hermesCapabilitiesTask;
            // An unavailable device list becomes an empty array, so the Count below and the row
            // loop still work; the null-forgiving Value! relies on Available meaning a value was
            // returned.
            var devices = devicesResult.Available ? devicesResult.Value! : [];
            // When usage is unavailable this is a default JsonElement with ValueKind Undefined;
            // every later read checks ValueKind first, so it never throws on it.
            var usage = usageResult.Value;
            // Only active devices are counted: three devices with one revoked gives 2.
            var activeCount = devices.Count(device => device.IsActive);
    
            var content = CreatePageStack();
    
            var metrics = new ResponsiveCardGrid(228, 4) { Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 18) };
            // Without a signed-in user the role text falls back to "Utilisateur".
            metrics.Controls.Add(MetricCard("Compte", _api.User?.Role.ToString() ?? "Utilisateur", "Espace sécurisé", Color.FromArgb(225, 243, 232)));
            // A dash replaces the count when the list could not be fetched, so a failed load is
            // not shown as zero devices.
            metrics.Controls.Add(MetricCard("Appareils actifs", devicesResult.Available ? activeCount.ToString() : "—", "Sessions de confiance", Color.FromArgb(231, 239, 252)));
            metrics.Controls.Add(MetricCard("Runs Hermes", ReadUsageCount(usage, "runs"), "Activité du compte", Color.FromArgb(232, 228, 250)));
            // Ready only if the status is an object whose chatReady is the JSON literal true;
            // {"chatReady":"true"} (a string) or a missing property counts as not ready.
            var aiReady = hermesResult.Available && hermesResult.Value.ValueKind == JsonValueKind.Object && hermesResult.Value.TryGetProperty("chatReady", out var ready) && ready.ValueKind == JsonValueKind.True;
            // Admins always see "Protégé" because their status was never fetched. Otherwise an
            // unavailable status shows a dash rather than a false "À vérifier".
            metrics.Controls.Add(MetricCard("Moteur IA", _api.User?.Role == UserRole.Admin ? "Protégé" : !hermesResult.Available ? "—" : aiReady ? "Prêt" : "À vérifier", "État de connexion", Color.FromArgb(250, 241, 222)));
            content.Controls.Add(metrics);
    
            var sections = new ResponsiveCardGrid(410, 2) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) };
            // With no user, the null-conditional accesses interpolate as empty text, so the card
            // still renders.
            sections.Controls.Add(WhiteCard("Votre compte", $"{_api.User?.Email}\r\nRôle : {_api.User?.Role}\r\nOrganisation : {_api.User?.OrganizationName}"));
            var securityCard = WhiteCard("Sécurité du compte", "Le changement de mot de passe révoque les sessions précédentes sur tous les appareils.");
            var passwordButton = MakeActionButton("Changer mon mot de passe");
            passwordButton.Click += ChangePassword;
            securityCard.Controls.Add(passwordButton);
            sections.Controls.Add(securityCard);

            // Trusted devices: server-derived summaries with an explicit,
            // one-click revoke. The current device keeps the legacy sign-out
            // path (wipes the local vault); every other device revokes its
            // refresh sessions server-side.
            var deviceCard = WhiteCard(
                "Appareils de confiance",
                devicesResult.Available
                    ? activeCount + " appareil(s) actif(s). Révoquer un appareil coupe immédiatement ses sessions."
                    : "La liste des appareils n’est pas disponible pour le moment. Actualisez la page ou vérifiez vos droits.");
            // On failure the card keeps only its explanatory text and gets no rows.
            if (devicesResult.Available)
            {
                foreach (var device in devices)
                {
                    var deviceRow = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        WrapContents = true,
                        BackColor = Color.White,
                        Padding = new Padding(0, 6, 0, 2)
                    };
                    // Three labels: active and current, active elsewhere, or revoked; an inactive
                    // device reads "révoqué" even if it is the current one.
                    var detail = (device.IsActive ? device.IsCurrent ? " · cet appareil" : " · actif" : " · révoqué");
                    deviceRow.Controls.Add(new Label
                    {
                        Text = $"{device.Name}{detail}\r\nDernière connexion : {device.LastLoginAt.ToLocalTime():g}",
                        AutoSize = true,
                        MinimumSize = new Size(390, 34),
                        ForeColor = device.IsActive ? Ink : Muted,
                        Padding = new Padding(0, 2, 8, 0)
                    });
                    // Revoked devices get no button, so a revoke can only be requested for an
                    // active device.
                    if (device.IsActive)
                    {
                        var revokeDevice = MakeActionButton("Révoquer");
                        // The handler captures this iteration's device; foreach gives each
                        // iteration its own variable, so every button acts on its own row.
                        revokeDevice.Click += async (_, _) =>
                        {
                            // The current device is refused here and the user is pointed to
                            // sign-out, which also clears the local vault.
                            if (device.IsCurrent)
                            {
                                MessageBox.Show(this, "Pour couper la session de cet appareil, utilisez la déconnexion ; elle efface aussi le coffre local.", "Appareil de confiance", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }
                            var answer = MessageBox.Show(this, $"Révoquer « {device.Name} » ? Les sessions de cet appareil seront coupées immédiatement.", "Confirmer la révocation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            if (answer != DialogResult.Yes)
                                return;
                            // The device Id is appended to the path, and the call is sent only
                            // after an explicit Yes.
                            var result = await _api.SendAsync(HttpMethod.Delete, "api/devices/" + device.Id);
                            bool ok = false;
                            try
                            {
                                // Parse throws on an empty or non-JSON body, and GetBoolean throws
                                // on a non-boolean "success"; the catch turns both into failure.
                                using var document = JsonDocument.Parse(result.Text);
                                // Success requires a "success" property that is true; a missing
                                // property or false means failure.
                                ok = document.RootElement.TryGetProperty("success", out var success) && success.GetBoolean();
                            }
                            catch
                            {
                                ok = false;
                            }
                            // Surface the real cause (e.g. server revocation dispatch
                            // unavailable) instead of a generic failure message.
                            MessageBox.Show(this, ok ? "Appareil révoqué." : ApiError(result, "Révocation impossible pour le moment."), "Appareil de confiance");
                            // The page is rebuilt after either outcome, so the list shows the
                            // server's current state.
                            await NavigateAsync("Paramètres");
                        };
                        deviceRow.Controls.Add(revokeDevice);
                    }
                    deviceCard.Controls.Add(deviceRow);
                }
            }
            sections.Controls.Add(deviceCard);
    
            if (usageResult.Available)
            {
                // Each counter falls back to "0" when missing; JsonElement.ToString gives the raw
                // value, so the number 5 becomes "5".
                var agentsCreated = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("agentsCreated", out var agentsCreatedValue) ? agentsCreatedValue.ToString() : "0";
                var maxAgents = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("maxAgents", out var maxAgentsValue) ? maxAgentsValue.ToString() : "0";
                var groupsCreated = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("groupsCreated", out var groupsCreatedValue) ? groupsCreatedValue.ToString() : "0";
                var runs = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("runs", out var runsValue) ? runsValue.ToString() : "0";
                var unmeteredRuns = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("unmeteredRuns", out var unmeteredRunsValue) ? unmeteredRunsValue.ToString() : "0";
                // A positive count of unmetered runs prefixes the token totals with "≥ ", marking
                // them as a lower bound: "2" gives the prefix, while "0" or an unparsable value
                // such as "2.5" gives none.
                var tokenPrefix = int.TryParse(unmeteredRuns, out var unmetered) && unmetered > 0 ? "≥ " : "";
                sections.Controls.Add(WhiteCard("Votre activité", $"Tokens entrée / sortie / total : {ReadUsageTokens(usage, "inputTokens", tokenPrefix)} / {ReadUsageTokens(usage, "outputTokens", tokenPrefix)} / {ReadUsageTokens(usage, "totalTokens", tokenPrefix)}\r\nRuns attribués : {runs} · sans mesure : {unmeteredRuns}\r\nProfils agents créés : {agentsCreated}/{maxAgents} · équipes créées : {groupsCreated}"));
            }
            else sections.Controls.Add(WhiteCard("Votre activité", "Les mesures personnelles ne sont pas disponibles pour le moment. Réessayez dans quelques instants."));

            // Appearance: theme picker. The chosen theme persists in the
            // user's local preferences (DesktopPreferences).
            var appearance = WhiteCard("Apparence", "Le thème est enregistré localement sur cet ordinateur, dans les préférences de l’utilisateur.");
            var themeGrid = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                BackColor = Color.White,
                Padding = new Padding(0, 12, 0, 0),
                Margin = new Padding(0)
            };
            // One preview button is created per theme name, painted with that theme's own palette.
            foreach (var themeName in DesktopPreferences.ThemeNames)
            {
                var palette = ResolveThemePalette(themeName);
                var themeButton = new Button
                {
                    Text = $"{themeName}\r\nAa   ●  ●  ●",
                    Tag = themeName,
                    Width = 148,
                    Height = 62,
                    Margin = new Padding(0, 0, 8, 8),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = palette.Surface,
                    ForeColor = palette.Text,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(9, 0, 0, 0),
                    Cursor = Cursors.Hand
                };
                themeButton.FlatAppearance.BorderSize = 1;
                // Only the saved theme gets the accent border; every other preview uses its
                // palette's border colour.
                themeButton.FlatAppearance.BorderColor = themeName == _preferences.Theme ? palette.Accent : palette.Border;
                // The closure passes this theme's name and the shared grid, so SelectTheme can
                // move the accent border across the previews.
                themeButton.Click += (_, _) => SelectTheme(themeName, themeGrid);
                themeGrid.Controls.Add(themeButton);
            }
            appearance.Controls.Add(themeGrid);
            sections.Controls.Add(appearance);
            sections.Controls.Add(BuildSpeechSettingsCard());
            sections.Controls.Add(WhiteCard("Raccourcis clavier", "Ctrl+K : navigation rapide\r\nCtrl+1 à Ctrl+9 : sections principales\r\nCtrl+, : paramètres\r\nCtrl+Maj+U : documents\r\nEntrée : envoyer · Maj+Entrée : nouvelle ligne\r\nÉchap : demander l’arrêt du run actif"));
    
            // This card repeats the chatReady test from the metrics row. It is shown only to
            // non-admins, the only roles whose status was fetched.
            if (_api.User?.Role != UserRole.Admin)
            {
                // Not ready if the status is unavailable, not an object, or chatReady is anything
                // but the JSON literal true.
                var chatReady = hermesResult.Available && hermesResult.Value.ValueKind == JsonValueKind.Object && hermesResult.Value.TryGetProperty("chatReady", out var hermesReady) && hermesReady.ValueKind == JsonValueKind.True;
                // The server's message is used only when present; a JSON null gives null here, so
                // the default wording below applies.
                var message = hermesResult.Available && hermesResult.Value.ValueKind == JsonValueKind.Object && hermesResult.Value.TryGetProperty("message", out var hermesMessage) ? hermesMessage.GetString() : null;
                // Three outcomes: ready, the server's message (or a default) when not ready, or an
                // unavailable notice when the status could not be fetched.
                sections.Controls.Add(WhiteCard("Service IA", hermesResult.Available ? chatReady ? "Connexion authentifiée et prête." : message ?? "Le service IA nécessite une vérification." : "État indisponible. Le chat signalera clairement toute erreur de connexion."));
            }

            if (hermesCapabilitiesResult.Available)
            {
                var capabilities = hermesCapabilitiesResult.Value;
                // A missing "features" leaves a default element, whose Undefined kind makes both
                // checks below false.
                var features = capabilities.ValueKind == JsonValueKind.Object && capabilities.TryGetProperty("features", out var hermesFeatures)
                    ? hermesFeatures
                    : default;
                // Either flag being the literal true selects the first text; both cards still say
                // that local Windows voices handle playback.
                var supportsAudio = features.ValueKind == JsonValueKind.Object && features.TryGetProperty("audio_api", out var audioApi) && audioApi.ValueKind == JsonValueKind.True;
                var supportsRealtimeVoice = features.ValueKind == JsonValueKind.Object && features.TryGetProperty("realtime_voice", out var realtimeVoice) && realtimeVoice.ValueKind == JsonValueKind.True;
                sections.Controls.Add(WhiteCard(
                    "Audio conversationnel",
                    supportsAudio || supportsRealtimeVoice
                        ? "Le service annonce une capacité audio temps réel, mais le transport vocal bidirectionnel n’est pas encore activé. La lecture des réponses utilise les voix Windows locales."
                        : "Le service ne propose pas d’audio conversationnel pour le moment. La lecture vocale locale reste disponible ; aucune dictée micro n’est simulée."));
            }
            else
            {
                sections.Controls.Add(WhiteCard("Audio conversationnel", "Les capacités audio ne sont pas disponibles. La lecture vocale locale des réponses reste disponible ; la dictée micro n’est pas activée."));
            }
            var ecosystemCard = WhiteCard("Intégrations FenveTra", "Les toolsets, skills, plugins et connecteurs sont regroupés dans Intégrations IA.");
            var ecosystemButton = MakeActionButton("Ouvrir Intégrations IA");
            // Docking the button to the top stretches it across the card's width.
            ecosystemButton.Dock = DockStyle.Top;
            // The button reuses the OnRequestWorkspaceSetup handler to open the integrations.
            ecosystemButton.Click += OnRequestWorkspaceSetup;
            ecosystemCard.Controls.Add(ecosystemButton);
            sections.Controls.Add(ecosystemCard);

            content.Controls.Add(sections);
            // The page is committed only once every card is built, so the user never sees it half
            // filled.
            CommitPage(content);
        }

        /// <summary>
        /// Opens the password dialog (PasswordDialogContext). After a change the page is rebuilt, because the server
        /// has revoked the sessions of the other devices.
        /// </summary>
        async void ChangePassword(object? sender, EventArgs e)
        {
            // The page is rebuilt only when the dialog reports a completed change, so a cancelled
            // dialog leaves it as it is.
            if (ShowPasswordChangeDialog())
                await NavigateAsync("Paramètres");
        }

        /// <summary>
        /// Applies a theme picked on the settings page through the picker's closure (ThemeButtonContext): saves
        /// the preference, repaints the window and moves the accent border to the chosen preview.
        /// </summary>
        void SelectTheme(string themeName, FlowLayoutPanel themeGrid) =>
            new ThemeButtonContext { page = new SettingsPageContext { owner = this, themeGrid = themeGrid }, themeName = themeName }.ThemeButton_Click(null, EventArgs.Empty);

        /// <summary>
        /// The message of an error body ({"message": …}), or the fallback when the body carries none
        /// (empty, not JSON, or no message).
        /// </summary>
        static string ApiError(ApiTextResponse result, string fallback)
        {
            try
            {
                // Web defaults match property names case-insensitively, so a "message" key binds
                // to Message; a body that is the JSON literal null gives null here and falls back.
                var message = JsonSerializer.Deserialize<ApiError>(result.Text, new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Message;
                // A blank or whitespace message also yields the fallback, so the user never sees
                // an empty dialog.
                return string.IsNullOrWhiteSpace(message) ? fallback : message!;
            }
            catch (JsonException)
            {
                // An empty or non-JSON body makes the deserializer throw JsonException, which ends
                // here.
                return fallback;
            }
        }

        /// <summary>Closure of the settings page's theme picker: the form and the picker grid.</summary>
        private sealed class SettingsPageContext
        {
            /// <summary>
            /// The form whose preferences and colours the theme click updates.
            /// </summary>
            public DashboardForm owner;
            /// <summary>
            /// The grid of preview buttons, whose borders are updated after a theme is chosen.
            /// </summary>
            public FlowLayoutPanel themeGrid;
        }
    }
}
