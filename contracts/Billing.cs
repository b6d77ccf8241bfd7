namespace FenveTra.Contracts;

/// <summary>The signed-in user's billing page.</summary>
public sealed record BillingOverviewDto
{
    public BillingAccountDto? Account { get; init; }
    public BillingTenantSettingsDto? Settings { get; init; }
    public IReadOnlyList<BillingInvoiceDto> Invoices { get; init; } = [];
}

/// <summary>
/// A user's subscription. <see cref="Status"/> is "trial", "active", "awaiting_payment",
/// "grace_period" or "expired".
/// </summary>
public sealed record BillingAccountDto
{
    public bool Enabled { get; init; }
    public string Status { get; init; } = "";
    public string Plan { get; init; } = "";
    public decimal MonthlyAmount { get; init; }
    public string Currency { get; init; } = "";
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? GraceUntil { get; init; }
    public int GraceDays { get; init; }
    public int ReminderDays { get; init; }
}

/// <summary>
/// A payment notice. <see cref="Status"/> is "issued", "proof_submitted", "approved" or "rejected".
/// </summary>
public sealed record BillingInvoiceDto
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public string? UserDisplayName { get; init; }
    public string? UserEmail { get; init; }
    public string InvoiceNumber { get; init; } = "";
    public string Status { get; init; } = "";
    public string Plan { get; init; } = "";
    public DateTimeOffset? PeriodStart { get; init; }
    public DateTimeOffset? PeriodEnd { get; init; }
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset? PaidAt { get; init; }
    public DateTimeOffset? AccessUntil { get; init; }
    public string? ReviewNote { get; init; }
    public bool HasPaymentProof { get; init; }
    public string? ProofFileName { get; init; }
}

/// <summary>The issuer shown on payment notices and the bank transfer details.</summary>
public sealed record BillingTenantSettingsDto(string IssuerName, string LegalAddress, string TaxNumber, string TransferInstructions);

public sealed record UpdateBillingTenantSettingsRequest(string IssuerName, string LegalAddress, string TaxNumber, string TransferInstructions);

/// <summary>A customer account in the administrators' payment list.</summary>
public sealed record AdminBillingAccountDto
{
    public UserDto User { get; init; } = new();
    public int InvoiceCount { get; init; }
    public int PendingPayments { get; init; }
    public DateTimeOffset? LastPaymentAt { get; init; }
}

/// <summary>Sets a user's plan and issues the first payment notice.</summary>
public sealed record ConfigureUserBillingRequest(
    decimal MonthlyAmount,
    string Currency,
    int TrialDays,
    string Plan,
    DateTimeOffset StartsAt,
    DateTimeOffset ExpiresAt,
    string PhoneNumber);

public sealed record SubmitBillingDecisionRequest(bool Approved, string? Reason);
