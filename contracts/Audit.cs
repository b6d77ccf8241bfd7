namespace FenveTra.Contracts;

public sealed record AuditEventDto
{
    public DateTimeOffset Timestamp { get; init; }
    public string Category { get; init; } = "";
    public string Action { get; init; } = "";
    public Guid UserId { get; init; }
    public string CorrelationId { get; init; } = "";
    public string? Detail { get; init; }
}

/// <summary>One page of the audit journal; <see cref="Total"/> counts every matching event.</summary>
public sealed record AuditPageDto
{
    public IReadOnlyList<AuditEventDto> Events { get; init; } = [];
    public int Total { get; init; }
}
