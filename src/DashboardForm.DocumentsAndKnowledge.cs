/*
 * Builds two dashboard pages over the organisation's stored files: one to upload, list, download
 * and delete them, and one to manage a capped knowledge index and search it. Each builder starts
 * from CreatePageStack, fetches its lists from the API, adds cards to the page, and hands the page
 * to CommitPage. Button handlers call the API and then navigate to the page by name, so a change
 * shows up on the next build rather than through edits to the existing controls.
 * ChatAttachmentLimits decides which stored files are offered for indexing, by extension and size.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Builds the Documents page with an upload card, a count card and one card per stored file,
    /// each with its own download and delete buttons; CommitPage is called only after every card is
    /// added.
    /// </summary>
    private async Task BuildDocumentsPageAsync()
    {
        var page = CreatePageStack();

        var upload = WhiteCard("Déposer un document", "Le fichier est transmis à l’API, puis stocké dans l’espace privé de votre organisation (limite : 50 Mio). Les documents texte compatibles peuvent être indexés explicitement depuis Connaissances ; rien n’est envoyé automatiquement à Hermes.");
        var choose = MakeActionButton("Choisir un fichier…");
        // The button stays disabled from the moment a file is chosen until the upload ends, and
        // the finally block re-enables it on both success and failure, so one click cannot start
        // two uploads. Cancelling the dialog returns before it is disabled.
        choose.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Choisir un document à déposer", CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            choose.Enabled = false;
            try
            {
                await _api.UploadFileAsync(dialog.FileName);
                MessageBox.Show(this, "Fichier stocké dans l’espace de travail. Il n’est pas joint automatiquement au chat.", "Document", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Navigating to the page by name runs after a successful upload only; on failure
                // the current listing is left as it is.
                await NavigateAsync("Documents");
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Téléversement de fichier impossible");
                MessageBox.Show(this, "Échec du téléversement. Vérifie ta connexion et la taille du fichier.", "Document", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { choose.Enabled = true; }
        };
        upload.Controls.Add(choose);
        var openKnowledge = MakeActionButton("Ouvrir la base de connaissances");
        openKnowledge.Click += async (_, _) => await NavigateAsync("Base de connaissances");
        upload.Controls.Add(openKnowledge);
        page.Controls.Add(upload);

        // A null response is treated as an empty list, so the page then shows the zero count and
        // the "Aucun document" card instead of failing.
        var files = await _api.GetAsync<List<UploadedFileDto>>("api/files") ?? [];
        page.Controls.Add(WhiteCard("Fichiers de l’organisation", $"{files.Count} fichier(s) stocké(s) · téléchargement limité à votre organisation."));
        if (files.Count == 0)
        {
            page.Controls.Add(WhiteCard("Aucun document", "Dépose un fichier pour le stocker dans l’espace privé de l’organisation."));
        }
        // Each lambda below captures its own file variable, because foreach declares a fresh
        // variable per iteration; every button acts on its own card's file.
        foreach (var file in files)
        {
            // Only the last path segment of the stored name is shown, and the full stored name is
            // still what the API calls receive.
            var name = Path.GetFileName(file.Stored);
            // Sizes are shown in kibibytes with no decimals, for example 3,000 bytes gives 2.93,
            // displayed as 3 Ko.
            var card = WhiteCard(name, $"{file.Size / 1024d:N0} Ko · {file.UploadedAt.ToLocalTime():g}");
            var download = MakeActionButton("Télécharger");
            download.Click += async (_, _) =>
            {
                using var save = new SaveFileDialog { FileName = Path.GetFileName(file.Stored), Title = "Enregistrer le document" };
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    await _api.DownloadFileAsync(file.Stored, save.FileName);
                    MessageBox.Show(this, "Téléchargement terminé.", "Documents", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Téléchargement impossible");
                    MessageBox.Show(this, "Le fichier n’a pas pu être téléchargé.", "Documents", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            card.Controls.Add(download);

            var remove = MakeActionButton("Supprimer");
            remove.Click += async (_, _) =>
            {
                // Button2 (No) is the default button, so pressing Enter on this warning does not
                // delete the file.
                var confirmation = MessageBox.Show(
                    this,
                    $"Supprimer définitivement « {Path.GetFileName(file.Stored)} » de l’espace partagé de l’organisation ?\n\nCette action est irréversible.",
                    "Supprimer le document",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (confirmation != DialogResult.Yes) return;

                // Disabled only after confirmation. It is re-enabled on failure alone, because
                // success navigates to the page again.
                remove.Enabled = false;
                try
                {
                    await _api.DeleteFileAsync(file.Stored);
                    await NavigateAsync("Documents");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Suppression de fichier impossible");
                    MessageBox.Show(this, "Le document n’a pas pu être supprimé.", "Documents", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    remove.Enabled = true;
                }
            };
            card.Controls.Add(remove);
            page.Controls.Add(card);
        }
        CommitPage(page);
    }

    /// <summary>
    /// Builds the knowledge page from two lists fetched one after the other: every stored file and
    /// every indexed document. Stored names join them, giving metric cards, a grid of files ready
    /// to index, a grid of indexed documents and a search box.
    /// </summary>
    private async Task BuildKnowledgePageAsync()
    {
        var page = CreatePageStack();
        var files = await _api.GetAsync<List<UploadedFileDto>>("api/files") ?? [];
        var indexed = await _api.GetAsync<List<KnowledgeDocumentDto>>("api/knowledge/documents") ?? [];
        // Keys ignore case, so a file stored as "Guide.TXT" counts as indexed when the index holds
        // "guide.txt".
        var indexedByStoredName = indexed.ToDictionary(item => item.Stored, StringComparer.OrdinalIgnoreCase);
        // A file is a candidate only when it is non-empty, within its type's byte limit, of a
        // supported extension and not already indexed. For example, a 200 Kio ".md" exceeds the
        // 128 Kio text limit and is left out, while a 200 Kio ".pdf" passes.
        var candidates = files.Where(file => file.Size > 0
            && file.Size <= ChatAttachmentLimits.MaxBytesFor(file.Stored)
            && ChatAttachmentLimits.IsSupported(file.Stored)
            && !indexedByStoredName.ContainsKey(file.Stored))
            .ToArray();

        var intro = WhiteCard("Base de connaissances", "Retrouve les documents de ton espace, indexe explicitement les sources utiles et recherche leurs passages depuis le chat.");
        page.Controls.Add(intro);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Paper,
            Padding = new Padding(0, 0, 0, 12)
        };
        // The panel flows right to left, so this button sits at the right edge of the row.
        var add = MakeActionButton("＋  Ajouter un document");
        add.Height = 40;
        add.Click += async (_, _) => await NavigateAsync("Documents");
        actions.Controls.Add(add);
        page.Controls.Add(actions);

        var cards = new ResponsiveCardGrid(220, 4) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) };
        cards.Controls.Add(MetricCard("Documents", files.Count.ToString(), "Stockés dans l’espace", Color.FromArgb(225, 243, 232)));
        // The cap of 25 indexed documents appears here, in the remaining-places card and in the
        // index buttons, and must be changed in all of them together.
        cards.Controls.Add(MetricCard("Indexés", indexed.Count.ToString(), "Sur 25 maximum", Color.FromArgb(231, 239, 252)));
        cards.Controls.Add(MetricCard("À indexer", candidates.Length.ToString(), "Fichiers compatibles", Color.FromArgb(250, 241, 222)));
        // Math.Max keeps the display at zero when more than 25 are indexed; 27 indexed shows 0,
        // not -2.
        cards.Controls.Add(MetricCard("Places restantes", Math.Max(0, 25 - indexed.Count).ToString(), "Dans la base", Color.FromArgb(232, 228, 250)));
        page.Controls.Add(cards);

        var candidateGrid = new ResponsiveCardGrid(310, 3) { Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 0), Padding = Padding.Empty };
        foreach (var file in candidates)
        {
            var name = Path.GetFileName(file.Stored);
            var indexButton = MakeActionButton("Indexer ce document");
            // With 25 or more documents indexed, every index button starts disabled and shows
            // "Limite atteinte" instead; with 24 they are all enabled.
            indexButton.Enabled = indexed.Count < 25;
            if (!indexButton.Enabled) indexButton.Text = "Limite atteinte";
            indexButton.Click += async (_, _) =>
            {
                // Disabled during the request and re-enabled only on failure; after a successful
                // index the page is built again from fresh lists.
                indexButton.Enabled = false;
                try
                {
                    await _api.PostJsonAsync<IndexKnowledgeDocumentRequest, KnowledgeDocumentDto>(
                        "api/knowledge/documents",
                        new IndexKnowledgeDocumentRequest(file.Stored));
                    await NavigateAsync("Base de connaissances");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Indexation de document impossible");
                    MessageBox.Show(this, "Document non indexé. Vérifie qu’il est en UTF-8, compatible et inférieur à 128 Ko.", "Connaissances", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    indexButton.Enabled = true;
                }
            };
            // The date uses the short date format, whereas the Documents page shows date and time.
            candidateGrid.Controls.Add(KnowledgeDocumentCard(name, $"{file.Size / 1024d:N0} Ko · ajouté le {file.UploadedAt.ToLocalTime():d}", "SOURCE DISPONIBLE", indexButton));
        }
        if (candidates.Length == 0)
            candidateGrid.Controls.Add(EmptyLabel("Aucun document compatible en attente. Ajoute un fichier depuis Documents."));
        var candidatePanel = SectionCard("Prêts à indexer", "PDF jusqu’à 2 Mio ; fichiers texte jusqu’à 128 Kio. Les scans PDF sont reconnus par OCR côté serveur, dans la limite de 5 pages.", candidateGrid);
        page.Controls.Add(candidatePanel);

        var indexedGrid = new ResponsiveCardGrid(310, 3) { Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 0), Padding = Padding.Empty };
        // Removing sends a DELETE on the indexed document's stored name. The hint text promises
        // this removes only the index entry, not the stored file, which is deleted through a
        // different call.
        foreach (var document in indexed)
        {
            var remove = MakeActionButton("Retirer de la base");
            remove.FlatStyle = FlatStyle.Flat;
            remove.BackColor = Color.White;
            remove.ForeColor = Color.FromArgb(160, 56, 56);
            remove.FlatAppearance.BorderColor = Color.FromArgb(235, 208, 204);
            remove.Click += async (_, _) =>
            {
                remove.Enabled = false;
                try
                {
                    // The stored name is percent-encoded so it forms a single path segment, for
                    // example "a b.txt" becomes "a%20b.txt".
                    await _api.DeleteAsync("api/knowledge/documents/" + Uri.EscapeDataString(document.Stored));
                    await NavigateAsync("Base de connaissances");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Retrait de document indexé impossible");
                    MessageBox.Show(this, "Le document n’a pas été retiré de l’index.", "Connaissances", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    remove.Enabled = true;
                }
            };
            indexedGrid.Controls.Add(KnowledgeDocumentCard(document.Name, $"{document.Size / 1024d:N0} Ko · indexé le {document.IndexedAt.ToLocalTime():d}", "INDEXÉ", remove));
        }
        if (indexed.Count == 0)
            indexedGrid.Controls.Add(EmptyLabel("Indexe un document compatible pour commencer à enrichir tes réponses."));
        var indexedPanel = SectionCard("Documents indexés", indexed.Count == 0 ? "La base est vide. Aucun document ne sera consulté par le chat." : $"{indexed.Count} document(s) indexé(s). Retirer un document le désactive pour la recherche sans supprimer le fichier d’origine.", indexedGrid);
        page.Controls.Add(indexedPanel);

        var query = new TextBox { Width = 440, MaxLength = 1000, PlaceholderText = "Ex. procédure de remboursement", Font = new Font("Segoe UI", 10) };
        var searchButton = MakeActionButton("Rechercher");
        // Search starts disabled on an empty index. The finally block below only runs after a
        // click, so the button stays disabled until the page is built again with at least one
        // indexed document.
        searchButton.Enabled = indexed.Count > 0;
        var resultRows = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
        if (indexed.Count == 0)
            resultRows.Controls.Add(EmptyLabel("Indexe un document compatible avant de lancer une recherche."));
        searchButton.Click += async (_, _) =>
        {
            // Blank or whitespace-only input is rejected before anything is cleared or sent, so
            // earlier results stay on screen.
            if (string.IsNullOrWhiteSpace(query.Text))
            {
                MessageBox.Show(this, "Saisis quelques mots à rechercher.", "Connaissances", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            searchButton.Enabled = false;
            // Earlier results are cleared before each request, so a failure or an empty result set
            // never appears next to rows from a previous search. They are disposed, not only removed.
            foreach (var previous in resultRows.Controls.Cast<Control>().ToArray()) previous.Dispose();
            resultRows.Controls.Clear();
            try
            {
                // The query is trimmed before sending; the TextBox already caps it at 1,000
                // characters.
                var response = await _api.PostJsonAsync<KnowledgeSearchRequest, KnowledgeSearchResponse>(
                    "api/knowledge/search",
                    new KnowledgeSearchRequest(query.Text.Trim()));
                // A null response and an empty result list get the same message. The return here
                // still passes through the finally block, which re-enables the button.
                if (response is null || response.Results.Count == 0)
                {
                    resultRows.Controls.Add(EmptyLabel("Aucun passage correspondant. Essaie des termes plus précis."));
                    return;
                }
                // Each result becomes a card titled with the document name and passage number,
                // with the excerpt as its body.
                foreach (var result in response.Results)
                    resultRows.Controls.Add(WhiteCard($"{result.Name} · passage {result.Passage}", result.Excerpt));
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Recherche dans la base impossible");
                // A failed search is reported inside the results area rather than in a message
                // box, and the previous rows have already been disposed.
                resultRows.Controls.Add(EmptyLabel("La recherche a échoué. Vérifie le texte et les documents indexés."));
            }
            finally { searchButton.Enabled = true; }
        };
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.White, Padding = new Padding(0, 8, 0, 4) };
        searchRow.Controls.Add(query);
        searchRow.Controls.Add(searchButton);
        var searchHint = new Label { Text = "Recherche locale · jusqu’à 5 extraits par requête · seuls les documents indexés sont consultés.", AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, Padding = new Padding(0, 4, 0, 2) };
        // The section card receives the hint, the input row and the results panel in that order,
        // which sets their order in the section.
        var searchShell = SectionCard("Recherche dans la base", "La recherche ne consulte que les documents indexés de ton organisation.", searchHint, searchRow, resultRows);
        page.Controls.Add(searchShell);
        CommitPage(page);
    }

    /// <summary>
    /// Lays out a fixed-height card of four stacked rows: name, detail, state and the action
    /// button. The three lower rows have fixed heights and the name row takes what is left. The
    /// card is 158 pixels high with 14 pixels of padding on each side, leaving 130; 26 + 24 + 38 =
    /// 88 of those go to the fixed rows, so the name row gets roughly the remaining 42, less the
    /// border.
    /// </summary>
    private static Panel KnowledgeDocumentCard(string name, string detail, string state, Button action)
    {
        var card = new Panel { Height = 158, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 14, 14), BorderStyle = BorderStyle.FixedSingle };
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.White,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.Controls.Add(new Label { Text = name, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        content.Controls.Add(new Label { Text = detail, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        // The colour depends on an exact text match. Only the string "INDEXÉ" is drawn in Green,
        // and "SOURCE DISPONIBLE" or any other state uses ChatAccent, so callers must pass exactly
        // this text to get the indexed colour.
        content.Controls.Add(new Label { Text = "●  " + state, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = state == "INDEXÉ" ? Green : ChatAccent, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        // The caller's button is resized to fill the last row, and its Dock and Margin are
        // overwritten on the passed instance.
        action.Dock = DockStyle.Fill;
        action.Margin = new Padding(0, 2, 0, 0);
        content.Controls.Add(action, 0, 3);
        card.Controls.Add(content);
        return card;
    }
}

/// <summary>
/// What the knowledge index accepts from a stored file, judged by its extension: PDF up to 2 Mio
/// (scans are read by OCR on the server) and UTF-8 text files up to 128 Kio.
/// </summary>
internal static class ChatAttachmentLimits
{
    /// <summary>
    /// Extensions are compared without regard to case, so "notes.MD" matches ".md".
    /// Path.GetExtension returns the part from the last dot, which means "archive.tar.json" is
    /// treated as JSON.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".html", ".htm", ".log"
    };

    /// <summary>
    /// PDF is checked separately, so it is supported even though it is absent from the text list.
    /// </summary>
    public static bool IsSupported(string storedName) => IsPdf(storedName) || TextExtensions.Contains(Path.GetExtension(storedName));

    /// <summary>
    /// Every non-PDF name gets the text limit, including unsupported ones. For example,
    /// "report.pdf" gives 2,097,152 bytes and "data.csv" gives 131,072, so callers must check
    /// IsSupported as well.
    /// </summary>
    public static long MaxBytesFor(string storedName) => IsPdf(storedName) ? 2L * 1024 * 1024 : 128L * 1024;

    /// <summary>
    /// Matches ".pdf" in any letter case, for example "SCAN.PDF".
    /// </summary>
    private static bool IsPdf(string storedName) => string.Equals(Path.GetExtension(storedName), ".pdf", StringComparison.OrdinalIgnoreCase);
}
