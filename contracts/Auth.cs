namespace FenveTra.Contracts;

public sealed record LoginRequest(string Email, string Password, bool RememberDevice, Guid DeviceId, string DeviceName);

public sealed record LoginResponse(string AccessToken, UserDto User, Guid DeviceId);

/// <summary>The body of every error answer.</summary>
public sealed record ApiError(string Message, string? Code = null);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword, string ConfirmPassword);

public sealed record PasswordRecoveryResponse(string Message);

/// <summary>A trusted device of an account.</summary>
public sealed record DeviceDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public bool IsActive { get; init; }
    public bool IsCurrent { get; init; }
    public DateTimeOffset LastLoginAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
}

/// <summary>A request without a body, serialised as <c>{}</c>.</summary>
public sealed record EmptyRequest;
