// Stand-in for the FenveTra API (not the product's server): the assistant area's part of the
// in-memory state — agent teams, the organisation's files (bytes on disk under the stand-in's data
// folder, metadata here), the knowledge index, conversations, chat runs and the replies being
// streamed — and the helpers other areas call (CountDocuments, AgentsVisibleTo, UsageOf…).
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using FenveTra.Contracts;

namespace FenveTra.Api.State;

/// <summary>Totals of an account's chat runs.</summary>
public sealed record ChatUsageTotals(int Runs, int InterruptedRuns, long InputTokens, long OutputTokens, DateTimeOffset? LastRunAt)
{
    public long TotalTokens => InputTokens + OutputTokens;
}

public sealed partial class ApiState
{
    /// <summary>The knowledge base holds at most this many documents.</summary>
    public const int MaxKnowledgeDocuments = 25;
    /// <summary>The largest file the Documents page accepts (50 Mio).</summary>
    public const long MaxUploadBytes = 50L * 1024 * 1024;
    public const string DefaultModelId = "fenvetra-standard";

    public List<AgentGroup> Groups { get; private set; } = [];
    public List<StoredFile> Files { get; } = [];
    public List<KnowledgeDocument> KnowledgeDocuments { get; } = [];
    public List<Conversation> Conversations { get; } = [];
    public List<ChatRun> ChatRuns { get; } = [];

    /// <summary>The folder that holds the stored files' bytes (set by <see cref="OpenFileStore"/>).</summary>
    public string FilesDirectory { get; private set; } = "";

    private List<SeedDocument> _seedDocuments = [];
    private readonly Dictionary<string, string> _agentInstructions = new(StringComparer.Ordinal);
    private readonly Dictionary<(Guid AccountId, string ConversationId), ActiveChatStream> _activeChats = [];

    /// <summary>Called by the constructor with the seed file.</summary>
    private void LoadAssistantSeed(SeedFile seed)
    {
        Groups = seed.Groups ?? [];
        _seedDocuments = seed.Documents ?? [];
    }

    // ---------------------------------------------------------------- file store

    /// <summary>
    /// Prepares this process's folder under <paramref name="root"/> (folders left by stopped runs
    /// are removed: the metadata that named their files died with them) and writes the seeded
    /// documents into it, indexing those the seed marks as indexed.
    /// </summary>
    public void OpenFileStore(string root)
    {
        Directory.CreateDirectory(root);
        foreach (var stale in Directory.GetDirectories(root, "run-*"))
            if (int.TryParse(Path.GetFileName(stale)["run-".Length..], out var pid) && !IsProcessAlive(pid))
                TryDeleteDirectory(stale);
        var directory = Path.Combine(root, $"run-{Environment.ProcessId}");
        TryDeleteDirectory(directory);
        Directory.CreateDirectory(directory);

        lock (Sync)
        {
            FilesDirectory = directory;
            foreach (var seed in _seedDocuments)
            {
                var uploader = FindAccountByEmail(seed.UploadedBy);
                var file = StoreFile(seed.Stored, Encoding.UTF8.GetBytes(seed.Content), uploader, seed.UploadedAt);
                if (seed.Indexed) IndexFile(file, uploader, seed.UploadedAt, out _);
            }
            _seedDocuments = [];
        }
    }

    /// <summary>Removes this process's folder (at shutdown).</summary>
    public void CloseFileStore()
    {
        if (FilesDirectory.Length > 0) TryDeleteDirectory(FilesDirectory);
    }

    private static bool IsProcessAlive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Stored documents of the organisation (the dashboard's "Documents").</summary>
    public int CountDocuments()
    {
        lock (Sync) return Files.Count;
    }

    public StoredFile? FindFile(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        lock (Sync) return Files.FirstOrDefault(f => string.Equals(f.Stored, stored, StringComparison.OrdinalIgnoreCase));
    }

    public byte[] ReadFileBytes(StoredFile file) => File.ReadAllBytes(FilePath(file));

    public string FilePath(StoredFile file) => Path.Combine(FilesDirectory, file.DiskName);

    [GeneratedRegex(@"[\x00-\x1F""*/:<>?\\|]+")]
    private static partial Regex UnsafeNameCharacters();

    /// <summary>
    /// A safe, unique stored name from the uploaded one: no folder, no reserved character, at most
    /// 120 characters; "nom (2).ext" when the organisation already has that name.
    /// </summary>
    public string UniqueStoredName(string? fileName)
    {
        var name = UnsafeNameCharacters().Replace(Path.GetFileName(fileName ?? "").Replace('\\', '/').Split('/')[^1], " ");
        name = AssistantText.Collapse(name).Trim('.', ' ');
        if (name.Length == 0) name = "document";
        var extension = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        if (extension.Length > 12) { stem = name; extension = ""; }
        if (stem.Length + extension.Length > 120) stem = stem[..(120 - extension.Length)].TrimEnd();
        lock (Sync)
        {
            var candidate = stem + extension;
            for (var n = 2; Files.Any(f => string.Equals(f.Stored, candidate, StringComparison.OrdinalIgnoreCase)); n++)
                candidate = $"{stem} ({n}){extension}";
            return candidate;
        }
    }

    /// <summary>Writes the bytes to disk and records the file under a unique stored name.</summary>
    public StoredFile StoreFile(string fileName, byte[] content, Account? uploader, DateTimeOffset now)
    {
        lock (Sync)
        {
            var file = new StoredFile
            {
                Stored = UniqueStoredName(fileName),
                DiskName = Guid.NewGuid().ToString("N"),
                Size = content.LongLength,
                UploadedAt = now,
                UploadedBy = uploader?.Id,
            };
            file.ContentType = ContentTypeOf(file.Stored);
            File.WriteAllBytes(FilePath(file), content);
            Files.Add(file);
            return file;
        }
    }

    /// <summary>Removes the file, its bytes and its knowledge entry; true when it was indexed.</summary>
    public bool DeleteStoredFile(StoredFile file)
    {
        lock (Sync)
        {
            Files.Remove(file);
            var indexed = KnowledgeDocuments.RemoveAll(d => string.Equals(d.Stored, file.Stored, StringComparison.OrdinalIgnoreCase)) > 0;
            try { File.Delete(FilePath(file)); } catch (IOException) { }
            return indexed;
        }
    }

    private static string ContentTypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" or ".log" => "text/plain; charset=utf-8",
        ".md" or ".markdown" => "text/markdown; charset=utf-8",
        ".csv" => "text/csv; charset=utf-8",
        ".tsv" => "text/tab-separated-values; charset=utf-8",
        ".json" => "application/json",
        ".xml" => "application/xml",
        ".yaml" or ".yml" => "application/yaml",
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    /// <summary>Whether the account may delete the file or remove it from the index: its uploader or an administrator.</summary>
    public static bool CanRemoveFile(Account account, Guid? ownerId) =>
        account.Role is UserRole.Admin or UserRole.SuperAdmin || (ownerId is { } owner && owner == account.Id);

    // ---------------------------------------------------------------- knowledge index

    public KnowledgeDocument? FindKnowledgeDocument(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        lock (Sync) return KnowledgeDocuments.FirstOrDefault(d => string.Equals(d.Stored, stored, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Indexes a stored file under the product's rules (supported type, size limit of its type,
    /// readable text, at most <see cref="MaxKnowledgeDocuments"/> documents). Null with the refusal
    /// (HTTP status, message, code) otherwise.
    /// </summary>
    public KnowledgeDocument? IndexFile(StoredFile file, Account? indexedBy, DateTimeOffset now, out (int Status, string Message, string Code)? refusal)
    {
        refusal = null;
        if (!AssistantText.IsIndexable(file.Stored))
        {
            refusal = (StatusCodes.Status415UnsupportedMediaType,
                "Type de fichier non pris en charge par la base de connaissances (acceptés : PDF, TXT, MD, CSV, TSV, JSON, XML, YAML, HTML, LOG).",
                "unsupported_type");
            return null;
        }
        var limit = AssistantText.MaxIndexableBytes(file.Stored);
        if (file.Size > limit)
        {
            refusal = (StatusCodes.Status413PayloadTooLarge,
                AssistantText.IsPdf(file.Stored)
                    ? "Ce PDF dépasse 2 Mio, la limite d’indexation des PDF."
                    : "Ce fichier texte dépasse 128 Ko, la limite d’indexation des fichiers texte.",
                "file_too_large");
            return null;
        }

        lock (Sync)
        {
            if (FindKnowledgeDocument(file.Stored) is not null)
            {
                refusal = (StatusCodes.Status409Conflict, "Ce document est déjà indexé.", "already_indexed");
                return null;
            }
            if (KnowledgeDocuments.Count >= MaxKnowledgeDocuments)
            {
                refusal = (StatusCodes.Status409Conflict,
                    $"La base de connaissances contient déjà {MaxKnowledgeDocuments} documents, son maximum. Retirez-en un avant d’en indexer un autre.",
                    "knowledge_limit_reached");
                return null;
            }
        }

        var text = AssistantText.ExtractText(file.Stored, ReadFileBytes(file), out var problem);
        var passages = text is null ? [] : AssistantText.SplitPassages(text);
        if (text is null || passages.Count == 0)
        {
            refusal = (StatusCodes.Status422UnprocessableEntity, problem ?? "Le fichier ne contient aucun texte à indexer.", "unreadable_text");
            return null;
        }

        lock (Sync)
        {
            // Checked again: another request may have filled the base while the file was read.
            if (FindKnowledgeDocument(file.Stored) is not null || KnowledgeDocuments.Count >= MaxKnowledgeDocuments || !Files.Contains(file))
            {
                refusal = (StatusCodes.Status409Conflict, "La base de connaissances a changé pendant l’indexation. Actualisez la page et réessayez.", "knowledge_changed");
                return null;
            }
            var document = new KnowledgeDocument
            {
                Stored = file.Stored,
                Name = Path.GetFileName(file.Stored),
                Size = file.Size,
                IndexedAt = now,
                IndexedBy = indexedBy?.Id,
                Passages = passages,
            };
            KnowledgeDocuments.Add(document);
            return document;
        }
    }

    /// <summary>The knowledge search over every indexed document (at most five passages).</summary>
    public List<KnowledgeHit> SearchKnowledge(string query, int max = AssistantText.MaxSearchResults)
    {
        List<KnowledgeDocument> documents;
        lock (Sync) documents = [.. KnowledgeDocuments];
        return AssistantText.Search(documents, query, max);
    }

    // ---------------------------------------------------------------- agents and teams

    public static bool SeesAllAgents(Account account) => account.Role is UserRole.Admin or UserRole.SuperAdmin;

    /// <summary>
    /// Whether the account can use the agent: an administrator every agent, anyone else the agents
    /// assigned to it and the ones it created.
    /// </summary>
    public static bool CanUseAgent(Account account, Agent agent) =>
        SeesAllAgents(account)
        || account.AssignedAgentIds.Contains(agent.Id, StringComparer.Ordinal)
        || agent.CreatedByUserId == account.Id;

    public List<Agent> AgentsVisibleTo(Account account)
    {
        lock (Sync)
            return Agents.Where(a => CanUseAgent(account, a)).OrderBy(a => a.Name, StringComparer.CurrentCulture).ToList();
    }

    public Agent? FindAgent(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Sync) return Agents.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// The teams an account sees: all for an administrator; otherwise the ones it created and the
    /// organisation's teams whose agents it can all use.
    /// </summary>
    public List<AgentGroup> GroupsVisibleTo(Account account)
    {
        lock (Sync)
            return Groups
                .Where(g => SeesAllAgents(account)
                            || g.CreatedByUserId == account.Id
                            || g.AgentIds.All(id => FindAgent(id) is { } agent && CanUseAgent(account, agent)))
                .OrderBy(g => g.Name, StringComparer.CurrentCulture)
                .ToList();
    }

    public AgentGroup? FindGroup(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Sync) return Groups.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal));
    }

    /// <summary>The custom agents an account created (counted against its MaxAgents).</summary>
    public int CountAgentsCreatedBy(Guid accountId)
    {
        lock (Sync) return Agents.Count(a => a.IsCustom && a.CreatedByUserId == accountId);
    }

    public int CountGroupsCreatedBy(Guid accountId)
    {
        lock (Sync) return Groups.Count(g => g.CreatedByUserId == accountId);
    }

    /// <summary>The instructions given when a custom agent was created (null for the seeded agents).</summary>
    public string? AgentInstructions(string agentId)
    {
        lock (Sync) return _agentInstructions.GetValueOrDefault(agentId);
    }

    /// <summary>
    /// Creates a custom agent owned by <paramref name="owner"/> under the product's rules: all four
    /// fields given, a name not already used in the organisation, and no more custom agents than
    /// the owner's MaxAgents. Null with the refusal (HTTP status, message, code) otherwise.
    /// </summary>
    public Agent? CreateCustomAgent(Account owner, CreateAgentRequest request, DateTimeOffset now, out (int Status, string Message, string Code)? refusal)
    {
        refusal = null;
        var name = AssistantText.Collapse(request.Name ?? "");
        var description = (request.Description ?? "").Trim();
        var instructions = (request.Instructions ?? "").Trim();
        var icon = (request.Icon ?? "").Trim();
        (string Message, string Code)? invalid =
            name.Length == 0 || description.Length == 0 || instructions.Length == 0 || icon.Length == 0
                ? ("Renseignez le nom, la description, les instructions et une icône du profil.", "missing_fields")
            : name.Length > 60 ? ("Le nom du profil ne doit pas dépasser 60 caractères.", "name_too_long")
            : description.Length > 500 ? ("La description ne doit pas dépasser 500 caractères.", "description_too_long")
            : instructions.Length > 8000 ? ("Les instructions ne doivent pas dépasser 8 000 caractères.", "instructions_too_long")
            : icon.Length > 16 ? ("L’icône doit tenir en quelques caractères (un émoji).", "icon_too_long")
            : null;
        if (invalid is { } bad)
        {
            refusal = (StatusCodes.Status400BadRequest, bad.Message, bad.Code);
            return null;
        }

        lock (Sync)
        {
            if (Agents.Any(a => string.Equals(AssistantText.Normalize(a.Name), AssistantText.Normalize(name), StringComparison.Ordinal)))
            {
                refusal = (StatusCodes.Status409Conflict, $"Un profil nommé « {name} » existe déjà dans l’organisation.", "agent_name_taken");
                return null;
            }
            var created = CountAgentsCreatedBy(owner.Id);
            if (created >= owner.MaxAgents)
            {
                refusal = (StatusCodes.Status403Forbidden,
                    $"La limite de {owner.MaxAgents} profil(s) agent(s) de ce compte est atteinte ({created}/{owner.MaxAgents}).",
                    "agent_limit_reached");
                return null;
            }

            var slug = string.Concat(AssistantText.Normalize(name).Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-'));
            slug = Regex.Replace(slug, "-+", "-").Trim('-');
            if (slug.Length == 0) slug = "agent";
            if (slug.Length > 40) slug = slug[..40].TrimEnd('-');
            var id = slug;
            while (FindAgent(id) is not null) id = $"{slug}-{Guid.NewGuid().ToString("N")[..4]}";

            var agent = new Agent
            {
                Id = id,
                Name = name,
                Icon = icon,
                Description = description,
                Status = "Actif",
                Model = owner.AllowedModels.FirstOrDefault()?.ModelId
                        ?? ModelCatalog.FirstOrDefault(m => m.IsDefault)?.Id
                        ?? DefaultModelId,
                IsCustom = true,
                CreatedByUserId = owner.Id,
                LastActivity = null,
            };
            Agents.Add(agent);
            _agentInstructions[agent.Id] = instructions;
            return agent;
        }
    }

    /// <summary>Deletes an agent and its assignments. The caller checks first that no team uses it.</summary>
    public void DeleteAgent(Agent agent)
    {
        lock (Sync)
        {
            Agents.Remove(agent);
            _agentInstructions.Remove(agent.Id);
            foreach (var account in Accounts) account.AssignedAgentIds.RemoveAll(id => string.Equals(id, agent.Id, StringComparison.Ordinal));
        }
    }

    // ---------------------------------------------------------------- conversations and usage

    public Conversation? FindConversation(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Sync) return Conversations.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public List<ChatRun> ChatRunsOf(Guid accountId)
    {
        lock (Sync) return ChatRuns.Where(r => r.AccountId == accountId).ToList();
    }

    /// <summary>An account's chat usage, since <paramref name="since"/> when given.</summary>
    public ChatUsageTotals UsageOf(Guid accountId, DateTimeOffset? since = null)
    {
        lock (Sync)
        {
            var runs = ChatRuns.Where(r => r.AccountId == accountId && (since is null || r.At >= since)).ToList();
            return new ChatUsageTotals(
                runs.Count,
                runs.Count(r => r.Interrupted),
                runs.Sum(r => r.InputTokens),
                runs.Sum(r => r.OutputTokens),
                runs.Count > 0 ? runs.Max(r => r.At) : null);
        }
    }

    /// <summary>Tokens the account used in the current calendar month (UTC), the figure its MonthlyTokenLimit caps.</summary>
    public long TokensThisMonth(Guid accountId, DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        return UsageOf(accountId, new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero)).TotalTokens;
    }

    /// <summary>
    /// Why the account cannot chat now (its monthly token ceiling is reached), or null when it can.
    /// </summary>
    public string? ChatRefusal(Account account, DateTimeOffset now)
    {
        long? limit;
        lock (Sync) limit = account.MonthlyTokenLimit;
        if (limit is not { } ceiling) return null;
        var used = TokensThisMonth(account.Id, now);
        return used >= ceiling
            ? $"Le plafond mensuel de {ceiling:N0} tokens de ce compte est atteint ({used:N0} utilisés ce mois-ci). Il sera rétabli le 1er du mois prochain ou relevé par un administrateur."
            : null;
    }

    /// <summary>Registers a reply being streamed; null when one is already running in that conversation.</summary>
    public ActiveChatStream? BeginChatStream(Guid accountId, string conversationId)
    {
        lock (Sync)
        {
            var key = (accountId, conversationId.ToLowerInvariant());
            if (_activeChats.ContainsKey(key)) return null;
            var stream = new ActiveChatStream { AccountId = accountId, ConversationId = conversationId };
            _activeChats[key] = stream;
            return stream;
        }
    }

    public ActiveChatStream? FindChatStream(Guid accountId, string conversationId)
    {
        lock (Sync) return _activeChats.GetValueOrDefault((accountId, conversationId.ToLowerInvariant()));
    }

    public void EndChatStream(ActiveChatStream stream)
    {
        lock (Sync)
        {
            var key = (stream.AccountId, stream.ConversationId.ToLowerInvariant());
            if (_activeChats.TryGetValue(key, out var current) && ReferenceEquals(current, stream)) _activeChats.Remove(key);
        }
    }

    // ---------------------------------------------------------------- devices

    /// <summary>Revokes a device and every open session opened from it; returns how many sessions were open.</summary>
    public int RevokeDeviceAndSessions(Device device, DateTimeOffset now)
    {
        lock (Sync)
        {
            device.RevokedAt ??= now;
            var open = _sessions.Values.Where(s => s.AccountId == device.AccountId && s.DeviceId == device.Id && s.RevokedAt is null).ToList();
            foreach (var session in open) session.RevokedAt = now;
            return open.Count;
        }
    }
}
