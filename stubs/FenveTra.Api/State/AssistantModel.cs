// Stand-in for the FenveTra API (not the product's server): the records of the assistant area —
// agent groups, the organisation's stored files and their knowledge index, conversations and the
// chat runs that the usage figures are counted from. Groups and documents come from seed.json
// ("groups", "documents"); the rest starts empty.
namespace FenveTra.Api.State;

/// <summary>A team of agents that the chat addresses at once ("Équipes d’agents").</summary>
public sealed class AgentGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> AgentIds { get; set; } = [];
    /// <summary>Null for the organisation's own teams (seeded), which only administrators delete.</summary>
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>A document of the seed: written to the file store at start, indexed when asked.</summary>
public sealed class SeedDocument
{
    public string Stored { get; set; } = "";
    public string? UploadedBy { get; set; }
    public DateTimeOffset UploadedAt { get; set; }
    public string Content { get; set; } = "";
    public bool Indexed { get; set; }
}

/// <summary>A file stored for the organisation. The bytes are on disk under <see cref="DiskName"/>.</summary>
public sealed class StoredFile
{
    /// <summary>The file's name on the server, unique within the organisation (case-insensitive).</summary>
    public string Stored { get; set; } = "";
    public string DiskName { get; set; } = "";
    public long Size { get; set; }
    public string ContentType { get; set; } = "application/octet-stream";
    public DateTimeOffset UploadedAt { get; set; }
    public Guid? UploadedBy { get; set; }
}

/// <summary>A stored file in the knowledge index: its text cut into numbered passages (1-based).</summary>
public sealed class KnowledgeDocument
{
    public string Stored { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset IndexedAt { get; set; }
    public Guid? IndexedBy { get; set; }
    public List<string> Passages { get; set; } = [];
}

public sealed class Conversation
{
    public string Id { get; set; } = "";
    public Guid AccountId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<ConversationMessage> Messages { get; } = [];
}

/// <summary>One turn: role "user" or "assistant" (with the agent that answered, if any).</summary>
public sealed record ConversationMessage(string Role, string Content, string? AgentId, string? AgentName, DateTimeOffset At);

/// <summary>
/// One agent's answer to one chat message (the "runs" of the usage figures). Tokens are counted
/// from the text; an interrupted run keeps what it produced.
/// </summary>
public sealed record ChatRun(
    Guid Id,
    Guid AccountId,
    string ConversationId,
    string? AgentId,
    string ModelId,
    DateTimeOffset At,
    long InputTokens,
    long OutputTokens,
    bool Interrupted)
{
    public long TotalTokens => InputTokens + OutputTokens;
}

/// <summary>A reply being streamed; <see cref="Stop"/> ends its production.</summary>
public sealed class ActiveChatStream
{
    public required Guid AccountId { get; init; }
    public required string ConversationId { get; init; }
    public CancellationTokenSource Stop { get; } = new();
}
