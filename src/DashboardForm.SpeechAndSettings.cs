/*
 * Adds text-to-speech, dictation into the chat box, the settings page, a password-change dialog
 * and a server update check to the dashboard form. One synthesizer is created lazily and shared by
 * the voice test button and any other caller of ToggleSpeech. The button currently speaking is
 * tracked so that its caption can be restored when speech stops, is cancelled or completes. A
 * dictation engine is current only while it is stored in _dictationEngine. Its asynchronous
 * callbacks marshal back to the UI thread and act only if that engine is still the current one, so
 * a stopped or replaced engine cannot touch the chat controls.
 */
using System.Speech.Recognition;
using System.Speech.Synthesis;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private Panel BuildSpeechSettingsCard()
    {
        // The card is created before the try block, so it is returned whether or not the voice
        // list can be built.
        var card = WhiteCard("Voix et dictée", "La lecture utilise les voix Windows. Dans le chat, la dictée démarre seulement après clic ; la reconnaissance passe par le moteur Windows configuré sur ce PC, pas par l’API FenveTra ni Hermes. Le texte reconnu reste à relire et n’est jamais envoyé automatiquement.");
        try
        {
            // Any failure here or while listing voices skips every control below, and the catch
            // block shows a hint label instead.
            EnsureSpeechEngine();
            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White,
                Padding = new Padding(0, 12, 0, 0)
            };
            var voices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
            // An empty name stands for the system default voice. It is also the fallback when the
            // stored name matches no enabled voice.
            voices.Items.Add(new SpeechVoiceOption("", "Voix Windows par défaut"));
            // Only enabled voices are listed, sorted by culture name and then by voice name, so
            // the voices of one language are grouped together.
            foreach (var voice in _speech!.GetInstalledVoices()
                .Where(item => item.Enabled)
                .Select(item => item.VoiceInfo)
                .OrderBy(item => item.Culture.Name)
                .ThenBy(item => item.Name))
            {
                voices.Items.Add(new SpeechVoiceOption(voice.Name, voice.Name + " · " + voice.Culture.Name));
            }
            // If the saved voice is no longer installed or enabled, the default entry is selected
            // instead.
            voices.SelectedItem = voices.Items.Cast<SpeechVoiceOption>().FirstOrDefault(item => item.Name == _preferences.SpeechVoiceName) ?? voices.Items[0];
            var selectedVoice = voices.SelectedItem as SpeechVoiceOption;
            // A stale saved name is replaced by the fallback and written back at once, so the
            // stored preference matches the voice shown.
            if (selectedVoice is not null && selectedVoice.Name != _preferences.SpeechVoiceName)
            {
                _preferences.SpeechVoiceName = selectedVoice.Name;
                SaveSpeechPreferences();
            }
            // The handler is attached only after the initial selection, so setting up the list
            // does not fire it and save a second time.
            voices.SelectedIndexChanged += (_, _) =>
            {
                if (voices.SelectedItem is not SpeechVoiceOption voice)
                {
                    return;
                }
                _preferences.SpeechVoiceName = voice.Name;
                SaveSpeechPreferences();
            };
            var voiceLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Margin = new Padding(0, 0, 0, 7) };
            voiceLine.Controls.Add(new Label { Text = "Voix", AutoSize = true, Padding = new Padding(0, 7, 10, 0), ForeColor = Ink });
            voiceLine.Controls.Add(voices);
            content.Controls.Add(voiceLine);
            // The track bar stores the rate times 20 as an integer. For example, a saved rate of
            // 1.25 gives 25, and a saved 3.0 is clamped to 2 and gives 40. The range 10–40 covers
            // 0.5× to 2×.
            var rate = new TrackBar { Minimum = 10, Maximum = 40, Value = (int)Math.Round(Math.Clamp(_preferences.SpeechRate, 0.5, 2) * 20), TickFrequency = 5, Width = 230, Height = 42 };
            var rateLabel = new Label { Text = $"{rate.Value / 20.0:0.00}×", AutoSize = true, Padding = new Padding(5, 7, 12, 0), ForeColor = Green };
            rate.ValueChanged += (_, _) =>
            {
                // Each tick is converted back to a multiplier, so 25 becomes 1.25 and is shown as
                // "1.25×". Every change is saved immediately.
                _preferences.SpeechRate = rate.Value / 20.0;
                rateLabel.Text = $"{_preferences.SpeechRate:0.00}×";
                SaveSpeechPreferences();
            };
            var rateLine = new FlowLayoutPanel { AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Margin = new Padding(0, 0, 0, 7) };
            rateLine.Controls.Add(new Label { Text = "Vitesse", AutoSize = true, Padding = new Padding(0, 11, 8, 0), ForeColor = Ink });
            rateLine.Controls.Add(rate);
            rateLine.Controls.Add(rateLabel);
            content.Controls.Add(rateLine);
            var test = MakeActionButton("▶ Tester la voix");
            test.Width = 175;
            // Passing the button itself lets a second click on it stop the test instead of
            // starting it again.
            test.Click += (_, _) => ToggleSpeech(test, "La lecture vocale de FenveTra fonctionne avec les voix installées sur cet ordinateur.");
            content.Controls.Add(test);
            card.Controls.Add(content);
        }
        catch (Exception error)
        {
            _logger.Error(error, "Initialisation des voix Windows impossible");
            card.Controls.Add(new Label { Text = "Aucune voix Windows utilisable n’a été détectée. Installe une voix dans les paramètres de langue de Windows, puis rouvre cette page.", Dock = DockStyle.Top, AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 10, 0, 0) });
        }
        return card;
    }

    /// <summary>
    /// Creates the synthesizer only once. Because creation happens only once, the completion
    /// handler is subscribed only once.
    /// </summary>
    private void EnsureSpeechEngine()
    {
        if (_speech is not null)
        {
            return;
        }
        _speech = new SpeechSynthesizer();
        _speech.SpeakCompleted += SpeechCompleted;
    }

    /// <summary>
    /// A single button both starts and stops dictation. While an engine is current, a click only
    /// asks it to stop.
    /// </summary>
    private void ToggleDictation()
    {
        if (_dictationEngine is not null)
        {
            StopDictation();
            return;
        }
        // Dictation needs the chat controls. If any of them is missing, nothing starts and no
        // status can be shown.
        if (_dictationButton is null || _dictationStatus is null || _messageInput is null)
        {
            return;
        }
        SpeechRecognitionEngine? engine = null;
        try
        {
            var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            // A French recognizer is preferred, then one matching the current UI culture, then the
            // first installed one.
            var recognizer = recognizers.FirstOrDefault(item => item.Culture.Name.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                ?? recognizers.FirstOrDefault(item => item.Culture.Name.Equals(System.Globalization.CultureInfo.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase))
                ?? recognizers.FirstOrDefault();
            if (recognizer is null)
            {
                _dictationStatus.Text = "Aucun moteur de reconnaissance installé. Ajoute la reconnaissance vocale dans les paramètres de langue Windows.";
                return;
            }

            // The engine is kept in a local variable so that the catch block can dispose it if any
            // setup step throws.
            engine = new SpeechRecognitionEngine(recognizer);
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToDefaultAudioDevice();
            engine.SpeechRecognized += (_, args) =>
            {
                // Phrases with confidence below 0.55 are dropped. Nothing is queued once the form
                // is disposed or has no handle.
                if (args.Result.Confidence < 0.55 || IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The identity check drops phrases from an engine that has been stopped
                        // with clearText or is no longer the current one.
                        if (!ReferenceEquals(_dictationEngine, engine) || _messageInput is null || _messageInput.IsDisposed)
                        {
                            return;
                        }
                        // The recognized text is inserted at the caret or over the selection,
                        // within MaxLength, and the caret is placed after the insertion with
                        // nothing selected.
                        var updated = DictationTextComposer.Insert(_messageInput.Text, _messageInput.SelectionStart, _messageInput.SelectionLength, args.Result.Text, _messageInput.MaxLength);
                        _messageInput.Text = updated.Text;
                        _messageInput.SelectionStart = updated.CaretIndex;
                        _messageInput.SelectionLength = 0;
                        if (_dictationStatus is not null && !_dictationStatus.IsDisposed)
                        {
                            _dictationStatus.Text = "Texte ajouté au champ. Relis-le ; aucun message n’est envoyé automatiquement.";
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The view was closed between recognition and marshalling. Discard the phrase safely.
                }
            };
            // This runs once the engine finishes after a stop, a cancel or an error. The engine
            // disposes itself here, which is why the stop paths normally do not dispose it.
            engine.RecognizeCompleted += (_, args) =>
            {
                engine.Dispose();
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!ReferenceEquals(_dictationEngine, engine))
                        {
                            return;
                        }
                        // Clearing the field marks dictation as finished, so the next toggle
                        // starts a new engine.
                        _dictationEngine = null;
                        if (_dictationButton is not null && !_dictationButton.IsDisposed)
                        {
                            _dictationButton.Text = "🎙 Dicter";
                        }
                        if (_sendButton is not null && !_sendButton.IsDisposed)
                        {
                            // Send becomes available again only if no chat request is pending.
                            _sendButton.Enabled = _chatCancellation is null;
                        }
                        if (_dictationStatus is not null && !_dictationStatus.IsDisposed)
                        {
                            _dictationStatus.Text = args.Error is null
                                ? "Dictée terminée. Relis le texte avant de l’envoyer."
                                : "La reconnaissance Windows a échoué. Vérifie le microphone et la langue de reconnaissance.";
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The asynchronous completion arrived after the control tree was disposed.
                }
            };
            // The field is set before recognition starts, so the callbacks' identity check already
            // matches when the first phrase arrives.
            _dictationEngine = engine;
            engine.RecognizeAsync(RecognizeMode.Multiple);
            _dictationButton.Text = "■ Arrêter la dictée";
            // Send stays disabled while listening, so a half-dictated message cannot be sent.
            _sendButton!.Enabled = false;
            _dictationStatus.Text = "Écoute en cours · reconnaissance Windows (" + recognizer.Culture.Name + "). Clique sur Arrêter puis relis le texte.";
        }
        catch (Exception error)
        {
            // On failure, the engine is cleared and disposed, and the button is reset so that
            // another attempt can start.
            _dictationEngine = null;
            engine?.Dispose();
            _logger.Error(error, "Démarrage de la dictée Windows impossible");
            _dictationButton.Text = "🎙 Dicter";
            _dictationStatus.Text = "Impossible d’accéder à la reconnaissance ou au microphone Windows. Vérifie les permissions et le périphérique audio.";
        }
    }

    private void StopDictation(bool clearText = false)
    {
        var engine = _dictationEngine;
        if (engine is null)
        {
            return;
        }
        // With clearText set, the fields are cleared first. The completion callback then fails the
        // identity check and touches none of the old controls. Disposal is left to
        // RecognizeCompleted unless cancelling throws.
        if (clearText)
        {
            _dictationEngine = null;
            _dictationButton = null;
            _dictationStatus = null;
            try
            {
                engine.RecognizeAsyncCancel();
            }
            catch (Exception error)
            {
                _logger.Error(error, "Annulation de la dictée Windows impossible");
                engine.Dispose();
            }
            return;
        }
        // A normal stop lets the engine finish the phrase in progress. The controls show a pending
        // state until RecognizeCompleted restores them.
        if (_dictationStatus is not null && !_dictationStatus.IsDisposed)
        {
            _dictationStatus.Text = "Arrêt de la reconnaissance… attends la confirmation avant d’envoyer.";
        }
        if (_dictationButton is not null && !_dictationButton.IsDisposed)
        {
            _dictationButton.Text = "Fin de la dictée…";
        }
        if (_sendButton is not null)
        {
            _sendButton.Enabled = false;
        }
        try
        {
            // RecognizeAsyncStop completes the current phrase before raising RecognizeCompleted.
            // If it throws, a cancel is tried instead.
            engine.RecognizeAsyncStop();
        }
        catch (Exception error)
        {
            _logger.Error(error, "Arrêt de la dictée Windows impossible");
            try
            {
                engine.RecognizeAsyncCancel();
            }
            catch
            {
                // If cancelling also throws, no completion is expected, so the engine is detached
                // and disposed here.
                _dictationEngine = null;
                engine.Dispose();
            }
            if (_dictationStatus is not null && !_dictationStatus.IsDisposed)
            {
                _dictationStatus.Text = "Arrêt demandé. Si le moteur ne répond pas, change de page puis réessaie.";
            }
        }
    }

    /// <summary>
    /// Save errors are only logged. The in-memory preference has already changed, so the new voice
    /// or rate still applies for this session.
    /// </summary>
    private void SaveSpeechPreferences()
    {
        try
        {
            _preferences.Save();
        }
        catch (Exception error)
        {
            _logger.Error(error, "Enregistrement des préférences vocales impossible");
        }
    }

    /// <summary>
    /// Only one button speaks at a time. Clicking the active button stops speech, and clicking
    /// another one stops the current speech and starts new speech.
    /// </summary>
    private void ToggleSpeech(Button button, string text)
    {
        if (ReferenceEquals(button, _activeSpeechButton))
        {
            StopSpeech();
            return;
        }
        // Stopping first restores the previous button's caption before this button takes over.
        StopSpeech();
        try
        {
            // Empty or blank text ends here, after the previous speech has already been stopped.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            EnsureSpeechEngine();
            var installedVoices = _speech!.GetInstalledVoices()
                .Where(item => item.Enabled)
                .Select(item => item.VoiceInfo.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The saved voice is selected only if an enabled voice has that name, compared without
            // regard to case. Otherwise the synthesizer keeps the voice it already has.
            if (!string.IsNullOrWhiteSpace(_preferences.SpeechVoiceName)
                && installedVoices.Contains(_preferences.SpeechVoiceName))
            {
                _speech.SelectVoice(_preferences.SpeechVoiceName);
            }
            // The multiplier is mapped to the synthesizer's −10…10 scale around 1×. For example,
            // 1.25 gives 2.5, which Math.Round turns into 2. The value 0.5 gives −5, and 2 gives
            // 10.
            _speech.Rate = Math.Clamp((int)Math.Round((Math.Clamp(_preferences.SpeechRate, 0.5, 2) - 1) * 10), -10, 10);
            _speech.SetOutputToDefaultAudioDevice();
            _activeSpeechButton = button;
            // The caption is saved before it is replaced, so RestoreSpeechButton can put it back.
            _activeSpeechButtonCaption = button.Text;
            button.Text = "■ Arrêter";
            // Only the first 20,000 characters are spoken.
            _speech.SpeakAsync(text.Length > 20_000 ? text[..20_000] : text);
        }
        catch (Exception error)
        {
            RestoreSpeechButton();
            _logger.Error(error, "Lecture vocale Windows impossible");
            MessageBox.Show(this, "La lecture vocale n’a pas démarré. Vérifie les voix installées et le périphérique audio Windows.", "Voix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The caption is restored even if cancelling throws, so the button never stays stuck on
    /// "Arrêter".
    /// </summary>
    private void StopSpeech()
    {
        try
        {
            _speech?.SpeakAsyncCancelAll();
        }
        catch (Exception error)
        {
            _logger.Error(error, "Arrêt de la lecture vocale impossible");
        }
        RestoreSpeechButton();
    }

    private void SpeechCompleted(object? sender, SpeakCompletedEventArgs args)
    {
        if (IsDisposed)
        {
            return;
        }
        // When new speech has already started, for instance right after a cancel, the cancelled
        // prompt's completion must not reset the new button.
        if (_speech?.State == SynthesizerState.Speaking)
        {
            return;
        }
        // Completion can arrive off the UI thread. In that case the restore is queued through
        // BeginInvoke.
        if (InvokeRequired && IsHandleCreated)
        {
            try
            {
                BeginInvoke(new Action(RestoreSpeechButton));
            }
            catch (InvalidOperationException)
            {
                // The synthesiser completed after the control tree was disposed.
            }
            return;
        }
        RestoreSpeechButton();
    }

    /// <summary>
    /// Clearing the field after restoring means a later stop or completion has no button to change.
    /// </summary>
    private void RestoreSpeechButton()
    {
        if (_activeSpeechButton is not null && !_activeSpeechButton.IsDisposed)
        {
            _activeSpeechButton.Text = _activeSpeechButtonCaption;
        }
        _activeSpeechButton = null;
        _activeSpeechButtonCaption = "";
    }

    private async Task LoadSettingsAsync()
    {
        // Both requests start here, before anything is awaited.
        var health = LoadAsync(() => _api.LlmHealthAsync());
        var user = LoadAsync(() => _api.AccessAsync());
        // Both requests run at the same time. The card content depends on which one succeeded, not
        // on the order they finish, so a failure is read from its task below and not rethrown.
        try { await Task.WhenAll(health, user); }
        catch (Exception) { }
        // If the settings page is no longer on screen, the cards are built into a detached panel
        // and are never shown.
        var content = GetPage("Paramètres") ?? new FlowLayoutPanel();
        // The height is kept 28 pixels below the client area and never negative. For example, 600
        // gives 572.
        content.MinimumSize = new Size(0, Math.Max(0, content.ClientSize.Height - 28));
        content.Controls.Clear();
        content.AutoScroll = true;
        // The session card and the cards that depend on it appear only when a user is known,
        // whatever the access request returned.
        if (_api.User is not null)
        {
            var workingDirectories = _api.User.WorkingDirectories.Select(item => item.Path).ToArray();
            var sessionCard = WhiteCard("Votre session", $"Connecté en tant que {_api.User.Username}, rôle {_api.User.Role}. Vérification locale : {(_api.User.LocalAccessVerified ? "validée" : "à confirmer")}. Mot de passe : {(_api.User.MustChangePassword ? "action requise" : "à jour")}. Serveur : {_api.BaseUrl}.", new Dictionary<string, string?>{{"Identifiant", _api.User.Username}, {"Rôle", _api.User.Role.ToString()}, {"Forfait", _api.User.Plan}, {"Accès local", _api.User.LocalAccessVerified ? "Validé" : "À confirmer"}, {"Sécurité", _api.User.MustChangePassword ? "Changement requis" : "À jour"}, {"Agent LLM", _api.User.LlmAgentEnabled ? "Actif" : "Inactif"}, {"Adresse API", _api.BaseUrl}, {"Serveur", _api.User.Server}, {"Environnement", _api.User.DiagnosticEnvironment}, {"Dossiers de travail", $"{_api.User.WorkingDirectories.Length} disponible(s)"}}, ToggleValue(_api.User.LocalAccessVerified), ToggleValue(!_api.User.MustChangePassword), workingDirectories);
            sessionCard.Margin = new Padding(0, 0, 0, 16);
            content.Controls.Add(sessionCard);
            // A temporary password adds a warning card with a button that opens the account page.
            if (_api.User.MustChangePassword)
            {
                var warning = WhiteCard("Changement obligatoire détecté", "Le serveur considère ce mot de passe comme temporaire. Ouvrez la page Compte pour le remplacer ; les autres actions sont limitées jusqu’à la validation.");
                var open = MakeActionButton("Ouvrir la page Compte");
                open.Click += (_, _) => NavigateAsync("Compte");
                warning.Controls.Add(open);
                content.Controls.Add(warning);
            }
            // The assignment count falls back to 0 when the list is null, and the detail row then
            // says it is unavailable.
            if (_api.User.IsAdministrator)
            {
                var adminCard = WhiteCard("Administration réservée", $"Affectations dossiers → LLM : {(_api.User.DirectoryAssignments?.Length ?? 0)}. L’endpoint d’affectations n’est actif que pour les administrateurs.", new Dictionary<string, string?>{{"Dossiers", _api.User.WorkingDirectories.Length.ToString()}, {"Affectations", _api.User.DirectoryAssignments is null ? "indisponible" : _api.User.DirectoryAssignments.Length.ToString()}, {"Administration", "Autorisée"}}, ToggleValue((_api.User.DirectoryAssignments?.Length ?? 0) > 0), ToggleValue(true), _api.User.WorkingDirectories.Select(item => item.Path));
                adminCard.Margin = new Padding(0, 0, 0, 16);
                content.Controls.Add(adminCard);
            }
        }
        // A health request that faulted or returned null shows the error card. Its text ends with
        // the exception message, which is empty when the result was only null.
        if (health.IsCompletedSuccessfully && health.Result is not null)
        {
            content.Controls.Add(WhiteCard("État sanitaire LLM", health.Result.Summary, new Dictionary<string, string?> { { "Statut", health.Result.Status }, { "État", health.Result.Success ? "OK" : "Bloqué" }, { "Codes sanitaires", string.Join(", ", health.Result.Blockers) } }, health.Result.Success));
        }
        else
        {
            content.Controls.Add(FeatureCard("État sanitaire LLM", "En attente d’une session authentifiée valide." + Environment.NewLine + health.Exception?.Message, LoadErrorColor, "Rouge"));
        }
        // The voice card catches its own errors, so a missing speech engine does not prevent the
        // rest of the page from loading.
        content.Controls.Add(BuildSpeechSettingsCard());
        content.Controls.Add(WhiteCard("Agent LLM d’appel", "Ce mode est refusé sans consentement exprès. Le service communique d’abord le plan d’appel puis reconstruit la transcription exacte qui sera transmise au fournisseur LLM. Pour le serveur actuel, le contrôle reste côté Hermes/pare-feu : aucun action-confirmation sortant n’est possible tant qu’il utilise son URL interne.", new Dictionary<string, string?> { { "Workflow disponible", "Aucun" }, { "Consentement configuré", "Non" }, { "Fournisseur Hermes", "OpenRouter bloqué" }, { "Kill-switch", "Actif" }, { "Confirmation requise", "Aucune confirmation valide" } }, false));
        var updates = WhiteCard("Mise à jour et support", "Les mises à jour sont téléchargées toutes les six heures seulement quand l’accès minimal du forfait serveur est validé et que l’API Premium logiciel renvoie une offre d’essai ou payante à jour. Réseau depuis Paramètres ; licence et mise à jour depuis Compte et licence. En cas d’incident, prenez une capture du message, du statut affiché et du résultat de vérification ; aucun lien de téléchargement n’est affiché et la disponibilité d’une mise à jour ne constitue pas une promesse de disponibilité du service.");
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 10, 0, 0), BackColor = Color.White };
        // The check is started without being awaited. It catches and reports its own errors.
        actions.Controls.Add(MakeActionButton("Vérifier maintenant", (_, _) => _ = CheckForUpdatesFromServerAsync()));
        actions.Controls.Add(MakeActionButton("Service", (_, _) => NavigateAsync("Service")));
        actions.Controls.Add(MakeActionButton("Journaux locaux", (_, _) => NavigateAsync("Journaux")));
        actions.Controls.Add(MakeActionButton("Déconnexion", Button_Logout));
        updates.Controls.Add(actions);
        content.Controls.Add(updates);
    }

    /// <summary>
    /// The dialog is modal and blocks until it closes. The Task only wraps the result, which is
    /// true only when the password change succeeded.
    /// </summary>
    private Task<bool> PromptPasswordChangeAsync()
    {
        using var dialog = new Form { Text = "Sécuriser le compte", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(470, 370), BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
        // The nine row styles hold the title in row 0, the three fields at indexes 1, 3 and 5, the
        // feedback in row 7 (which takes the remaining height) and the buttons in row 8.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 9, BackColor = Color.White };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var title = new Label { Text = _api.User?.MustChangePassword == true ? "Changement obligatoire du mot de passe temporaire" : "Changer le mot de passe", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = LightInk, TextAlign = ContentAlignment.MiddleLeft };
        var current = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Mot de passe actuel" };
        var next = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "12 à 128 caractères" };
        var confirmation = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Répéter le nouveau mot de passe" };
        var fields = new PasswordDialogContext { layout = layout };
        fields.AddField("Mot de passe actuel", current, 1);
        fields.AddField("Nouveau mot de passe", next, 3);
        fields.AddField("Confirmation", confirmation, 5);
        var feedback = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(166, 57, 48), TextAlign = ContentAlignment.MiddleLeft };
        // Right-to-left flow places Enregistrer at the far right, with Annuler to its left.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
        var save = MakeActionButton("Enregistrer");
        save.BackColor = LightGreen;
        save.FlatAppearance.MouseOverBackColor = Color.FromArgb(18, 103, 71);
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        row.Controls.Add(save);
        row.Controls.Add(cancel);
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(feedback, 0, 7);
        layout.Controls.Add(row, 0, 8);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // Both buttons are disabled while the request runs, so the dialog cannot be submitted or
        // closed through them mid-request.
        save.Click += async (_, _) =>
        {
            try
            {
                save.Enabled = false;
                cancel.Enabled = false;
                feedback.Text = "Changement du mot de passe…";
                await _api.ChangePasswordAsync(new FenveTra.Contracts.ChangePasswordRequest(current.Text, next.Text, confirmation.Text));
                // Only success sets OK. A failure shows the error message and re-enables both
                // buttons for another try.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception error)
            {
                _logger.Error(error, "Changement de mot de passe refusé");
                feedback.Text = error.Message;
                save.Enabled = true;
                cancel.Enabled = true;
            }
        };
        // The dialog is disposed by the using declaration once ShowDialog returns.
        return Task.FromResult(dialog.ShowDialog(this) == DialogResult.OK);
    }

    // Helpers used only by LoadSettingsAsync.
    private static Task<T?> LoadAsync<T>(Func<Task<T?>> load) => load();

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    private static bool ToggleValue(bool value) => value;

    /// <summary>The page of the section on screen, committed empty for its loader to fill; null for any other section.</summary>
    private FlowLayoutPanel? GetPage(string key)
    {
        // Any other key means the user has navigated away, so the caller receives null.
        if (key != _currentPageKey) return null;
        var page = CreatePageStack();
        CommitPage(page);
        // A page that ends up disposed counts as no page, so the caller falls back to a detached
        // panel.
        return page.IsDisposed ? null : page;
    }

    private Control FeatureCard(string title, string text, Color colour, string colourName)
    {
        var card = WhiteCard(title, text, colour);
        // The colour name is exposed as the accessible description, so the status is not conveyed
        // by colour alone.
        card.AccessibleDescription = colourName;
        return card;
    }

    private async Task CheckForUpdatesFromServerAsync()
    {
        try
        {
            // The reply is read as raw JSON. Its "message" property is shown, or a default text if
            // ReadProperty finds nothing.
            var update = await _api.GetAsync<System.Text.Json.JsonElement>("api/desktop/updates");
            MessageBox.Show(this, ReadProperty(update, "message") ?? "Aucune mise à jour n’est proposée pour ce poste.", "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            // Any request or parsing failure is logged and shown as a warning. Nothing is rethrown
            // to the caller.
            _logger.Error(error, "Vérification des mises à jour impossible");
            MessageBox.Show(this, "La vérification des mises à jour a échoué. Réessaie plus tard.", "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
