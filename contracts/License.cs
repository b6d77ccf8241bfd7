/*
 * Describes licence terms (plan, user and device ceilings, expiry), a status snapshot that pairs
 * them with current usage, and UpdateLicenseRequest, which sends new terms with an optional note.
 */
namespace FenveTra.Contracts;

public sealed record LicenseDto
{
    public string Plan { get; init; } = "";
    public int MaxUsers { get; init; }
    public int MaxDevices { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed record LicenseStatusDto
{
    public LicenseDto License { get; init; } = new();
    public bool IsExpired { get; init; }
    public int UsersInUse { get; init; }
    public int ActiveDevices { get; init; }
    public int PeakDevicesPerUser { get; init; }
}

public sealed record UpdateLicenseRequest(string Plan, int MaxUsers, int MaxDevices, DateTimeOffset ExpiresAt, string? Note = null);
