namespace FenveTra.Contracts;

/// <summary>One notification of the signed-in user.</summary>
public sealed record NotificationDto(Guid Id, string Title, string Message, DateTimeOffset CreatedAt, bool Read);
