/*
 * Loads the agent and catalogue registries from the API into lists held by the form, rebinds their
 * grids, and draws the rounded panel chrome. Each loader gets its data from
 * TryGetTypedResultAsync, which hands back a GET failure as error text instead of throwing. The
 * loader then clears its list, refills it on success, binds a copy to the grid and stores the
 * error string. Grids, labels and the picker may be null, so each bind and visibility step checks
 * them first. An empty list with no error shows the empty label, and an error keeps the grid
 * shown.
 */
using System.Drawing.Drawing2D;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Clips the panel to a radius-14 region rebuilt on each resize and paints a 1-pixel border on
    /// the same curve, plus an optional accent rail. A non-null fixedPalette takes the place of the
    /// shared _activePalette, which is read at each paint.
    /// </summary>
    private static void AttachRoundedPanelChrome(Panel panel, ThemePalette? fixedPalette, bool accentRail)
    {
        void ApplyRoundedRegion()
        {
            // Below 4 pixels a side, the panel keeps whatever region it had.
            if (panel.IsDisposed || panel.ClientSize.Width < 4 || panel.ClientSize.Height < 4)
            {
                return;
            }

            using var path = RoundedRectanglePath(new Rectangle(0, 0, panel.ClientSize.Width, panel.ClientSize.Height), 14);
            var region = new Region(path);
            // The old region is disposed only after the new one is assigned, so the panel never
            // holds a disposed region.
            var previousRegion = panel.Region;
            panel.Region = region;
            previousRegion?.Dispose();
        }

        // Nothing here sets the region right away, so a panel gets its rounded shape on its first
        // resize.
        panel.Resize += (_, _) => ApplyRoundedRegion();
        panel.Paint += (_, e) =>
        {
            if (panel.ClientSize.Width < 2 || panel.ClientSize.Height < 2)
            {
                return;
            }

            var palette = fixedPalette ?? _activePalette;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinking by one pixel keeps the right and bottom strokes of the border inside the
            // client area.
            using var path = RoundedRectanglePath(new Rectangle(0, 0, panel.ClientSize.Width - 1, panel.ClientSize.Height - 1), 14);
            using var borderPen = new Pen(palette.Border, 1f);
            e.Graphics.DrawPath(borderPen, path);
            if (accentRail)
            {
                // The rail is more opaque on dark palettes (alpha 165) than on light ones (90).
                using var railBrush = new SolidBrush(Color.FromArgb(palette.Dark ? 165 : 90, palette.Accent));
                // The rail is 3 pixels wide at x = 1 and leaves 14 pixels top and bottom. A
                // 100-pixel panel gets y 14 to 86, and below 29 pixels Math.Max keeps it 1 high.
                e.Graphics.FillRectangle(railBrush, 1, 14, 3, Math.Max(1, panel.ClientSize.Height - 28));
            }
        };
    }

    private async Task LoadAgentsAsync()
    {
        var agentTask = TryGetTypedResultAsync<List<AgentDto>>("/api/agents");
        var groupTask = TryGetTypedResultAsync<List<AgentGroupDto>>("/api/agent-groups");
        // Both GETs run at once, and failures are caught inside TryGetTypedResultAsync, so WhenAll
        // does not throw for them. The two awaits below only read the finished results.
        await Task.WhenAll(agentTask, groupTask);
        var agentResult = await agentTask;
        var groupResult = await groupTask;

        _agents.Clear();
        if (agentResult.Success && agentResult.Data != null)
        {
            _agents.AddRange(agentResult.Data);
        }

        _agentGroups.Clear();
        if (groupResult.Success && groupResult.Data != null)
        {
            _agentGroups.AddRange(groupResult.Data);
        }

        BindAgentGrid();
        // The error text is shown when the agents request fails, with the groups' error too when
        // both fail. A failed groups request alone just leaves its list empty.
        _agentError = agentResult.Success
            ? string.Empty
            : agentResult.Error + (groupResult.Success ? "" : "\n" + groupResult.Error);
        var agentEmpty = _agents.Count == 0;
        if (agentsDataGrid is not null)
        {
            // The grid stays shown when there are agents or an error, and the empty label appears
            // only for a clean empty result.
            agentsDataGrid.Visible = !agentEmpty || !string.IsNullOrWhiteSpace(_agentError);
        }

        if (agentsEmptyLabel is not null)
        {
            agentsEmptyLabel.Visible = agentEmpty && string.IsNullOrWhiteSpace(_agentError);
        }

        // The boss picker is rebound only here, after the agent list has been refreshed.
        BindAgentBossOptions();
    }

    /// <summary>
    /// Reloads agents only, leaving groups and the boss picker untouched.
    /// </summary>
    private async Task LoadRegistryAsync(bool preserveSelection)
    {
        // The selection is read before reloading because BindAgentGrid replaces the grid's data
        // source.
        var selectedAgentId = preserveSelection ? GetSelectedAgentId() : Guid.Empty;
        var agentResult = await TryGetTypedResultAsync<List<AgentDto>>("/api/agents");

        _agents.Clear();
        if (agentResult.Success && agentResult.Data != null)
        {
            _agents.AddRange(agentResult.Data);
        }

        BindAgentGrid();
        _agentError = agentResult.Success ? string.Empty : agentResult.Error;

        var agentEmpty = _agents.Count == 0;
        if (agentsDataGrid is not null)
        {
            agentsDataGrid.Visible = !agentEmpty || !string.IsNullOrWhiteSpace(_agentError);
        }

        if (agentsEmptyLabel is not null)
        {
            agentsEmptyLabel.Visible = agentEmpty && string.IsNullOrWhiteSpace(_agentError);
        }

        // Guid.Empty stands for no selection or an unparsable id, so restoring is skipped.
        if (preserveSelection && selectedAgentId != Guid.Empty)
        {
            SelectAgentById(selectedAgentId);
        }
    }

    private async Task LoadUploadsCatalogAsync()
    {
        var fileTask = TryGetTypedResultAsync<List<UploadedFileDto>>("/api/catalog/files");
        var knowledgeTask = TryGetTypedResultAsync<List<KnowledgeDocumentDto>>("/api/catalog/knowledge-documents");
        // Files and knowledge documents load together, and each keeps its own list, error and
        // visibility.
        await Task.WhenAll(fileTask, knowledgeTask);
        var fileResult = await fileTask;
        var knowledgeResult = await knowledgeTask;
        _uploadedFiles.Clear();
        if (fileResult.Success && fileResult.Data != null)
        {
            _uploadedFiles.AddRange(fileResult.Data);
        }

        BindUploadedFilesGrid();
        _fileError = fileResult.Success ? string.Empty : fileResult.Error;
        if (uploadedFilesDataGrid is not null)
        {
            uploadedFilesDataGrid.Visible = _uploadedFiles.Count > 0 || !string.IsNullOrWhiteSpace(_fileError);
        }

        if (uploadedFilesEmptyLabel is not null)
        {
            uploadedFilesEmptyLabel.Visible = _uploadedFiles.Count == 0 && string.IsNullOrWhiteSpace(_fileError);
        }

        _knowledgeDocuments.Clear();
        if (knowledgeResult.Success && knowledgeResult.Data != null)
        {
            _knowledgeDocuments.AddRange(knowledgeResult.Data);
        }

        BindKnowledgeDocumentsGrid();
        _knowledgeDocumentError = knowledgeResult.Success ? string.Empty : knowledgeResult.Error;
        if (knowledgeDocumentsDataGrid is not null)
        {
            knowledgeDocumentsDataGrid.Visible = _knowledgeDocuments.Count > 0 || !string.IsNullOrWhiteSpace(_knowledgeDocumentError);
        }

        if (knowledgeDocumentsEmptyLabel is not null)
        {
            knowledgeDocumentsEmptyLabel.Visible = _knowledgeDocuments.Count == 0 && string.IsNullOrWhiteSpace(_knowledgeDocumentError);
        }

        // This runs last so that an error text can override the label visibility set above.
        ApplySupportStateToRegistryViews();
    }

    // State of the registry loaders above (the grids stay null until a view binds them).
    private readonly List<AgentDto> _agents = [];
    private readonly List<AgentGroupDto> _agentGroups = [];
    private readonly List<UploadedFileDto> _uploadedFiles = [];
    private readonly List<KnowledgeDocumentDto> _knowledgeDocuments = [];
    private string _agentError = "", _fileError = "", _knowledgeDocumentError = "";
    private DataGridView? agentsDataGrid, uploadedFilesDataGrid, knowledgeDocumentsDataGrid;
    private Label? agentsEmptyLabel, uploadedFilesEmptyLabel, knowledgeDocumentsEmptyLabel;
    private ComboBox? agentBossPicker;

    /// <summary>
    /// When Success is false, Data is the default of T and Error holds the text to show.
    /// </summary>
    private sealed record TypedResult<T>(bool Success, T? Data, string Error);

    /// <summary>A GET whose failure is handed back as an error text instead of thrown.</summary>
    private async Task<TypedResult<T>> TryGetTypedResultAsync<T>(string path)
    {
        // On failure the path is logged, and the shown text comes from PublicErrorMessage with a
        // fixed fallback.
        try { return new TypedResult<T>(true, await _api.GetAsync<T>(path), ""); }
        catch (Exception exception) { _logger.Error(exception, "Chargement impossible : " + path); return new TypedResult<T>(false, default, PublicErrorMessage(exception, "Chargement impossible.")); }
    }

    /// <summary>
    /// Each bind passes a fresh copy made by ToList, so the grid never holds the live list that the
    /// loaders clear.
    /// </summary>
    private void BindAgentGrid() { if (agentsDataGrid is not null) agentsDataGrid.DataSource = _agents.ToList(); }
    private void BindAgentBossOptions() { if (agentBossPicker is not null) { agentBossPicker.DataSource = _agents.ToList(); agentBossPicker.DisplayMember = nameof(AgentDto.Name); } }
    private void BindUploadedFilesGrid() { if (uploadedFilesDataGrid is not null) uploadedFilesDataGrid.DataSource = _uploadedFiles.ToList(); }
    private void BindKnowledgeDocumentsGrid() { if (knowledgeDocumentsDataGrid is not null) knowledgeDocumentsDataGrid.DataSource = _knowledgeDocuments.ToList(); }

    /// <summary>
    /// Returns Guid.Empty when there is no grid or current row, when the row is not an AgentDto, or
    /// when its Id is not a Guid.
    /// </summary>
    private Guid GetSelectedAgentId()
        => agentsDataGrid?.CurrentRow?.DataBoundItem is AgentDto agent && Guid.TryParse(agent.Id, out var id) ? id : Guid.Empty;

    private void SelectAgentById(Guid agentId)
    {
        if (agentsDataGrid is null) return;
        // This is a linear scan that moves the current cell to the first cell of the matching row.
        // If nothing matches, the selection is left as the rebind set it.
        foreach (DataGridViewRow row in agentsDataGrid.Rows)
            if (row.DataBoundItem is AgentDto agent && Guid.TryParse(agent.Id, out var id) && id == agentId) { agentsDataGrid!.CurrentCell = row.Cells[0]; return; }
    }

    /// <summary>A failed catalogue load shows its error text in place of the empty label.</summary>
    private void ApplySupportStateToRegistryViews()
    {
        // Only labels with a non-blank error are changed, and the others keep the visibility the
        // loader gave them.
        foreach (var (label, error) in new[] { (uploadedFilesEmptyLabel, _fileError), (knowledgeDocumentsEmptyLabel, _knowledgeDocumentError) })
            if (label is not null && !string.IsNullOrWhiteSpace(error)) { label.Text = error; label.Visible = true; }
    }
}
