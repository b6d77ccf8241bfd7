namespace FenveTra.Contracts;

/// <summary>A file stored for the organisation; <see cref="Stored"/> is its name on the server.</summary>
public sealed record UploadedFileDto
{
    public string Stored { get; init; } = "";
    public long Size { get; init; }
    public DateTimeOffset UploadedAt { get; init; }
}

/// <summary>A stored file indexed in the knowledge base.</summary>
public sealed record KnowledgeDocumentDto
{
    public string Stored { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public DateTimeOffset IndexedAt { get; init; }
}

public sealed record IndexKnowledgeDocumentRequest(string Stored);

public sealed record KnowledgeSearchRequest(string Query);

public sealed record KnowledgeSearchResponse
{
    public IReadOnlyList<KnowledgeSearchResultDto> Results { get; init; } = [];
}

public sealed record KnowledgeSearchResultDto(string Name, int Passage, string Excerpt);
