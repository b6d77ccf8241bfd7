namespace FenveTra.Contracts;

public sealed record AgentDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public string? Description { get; init; }
    public string? Status { get; init; }
    public string? Model { get; init; }
    public int SkillCount { get; init; }
    public int ActiveTasks { get; init; }
    public DateTimeOffset? LastActivity { get; init; }
    public bool IsCustom { get; init; }
    public Guid? CreatedByUserId { get; init; }

    // Lists that hold the agents themselves show this text.
    public override string ToString() => Name;
}

public sealed record AgentGroupDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<string> AgentIds { get; init; } = [];
}

public sealed record CreateAgentRequest(string Name, string Description, string Instructions, string Icon);

/// <summary>
/// One chat turn. <paramref name="AgentId"/> or <paramref name="GroupId"/> names a single target;
/// <paramref name="AgentIds"/> addresses several agents at once.
/// </summary>
public sealed record ChatRequest(
    string Message,
    string ConversationId,
    string? AgentId,
    string? GroupId,
    IReadOnlyList<string>? AgentIds,
    IReadOnlyList<string>? AttachmentIds,
    bool UseKnowledgeBase,
    string? ModelId);

public sealed record ChatResponse
{
    public string? Message { get; init; }
    public IReadOnlyList<ChatAgentReply>? AgentReplies { get; init; }
    public IReadOnlyList<ChatKnowledgeSource>? KnowledgeSources { get; init; }
    public ChatUsage? Usage { get; init; }
    public IReadOnlyList<ChatToolEvent> ToolEvents { get; init; } = [];
}

public sealed record ChatAgentReply(string AgentId, string AgentName, string Message);

public sealed record ChatKnowledgeSource(string Name, int Passage);

/// <summary>Null when the engine returned no usage for the reply.</summary>
public sealed record ChatUsage(long? TotalTokens);

public sealed record ChatToolEvent(string Name);
