// Stand-in for the FenveTra API (not the product's server): billing accounts' rules, payment notices
// (invoices) with their proof of transfer, and the issuer settings printed on the documents.
// The billing rule is the product's own: an account with billing enabled works only while a paid
// month (plus the grace period) covers today; never paid or past the grace period, only the billing
// routes, sign-in and sign-out answer (see BearerAuthentication).
using FenveTra.Contracts;

namespace FenveTra.Api.State;

/// <summary>A payment notice. Status: issued, proof_submitted, approved or rejected.</summary>
public sealed class BillingInvoice
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public string Status { get; set; } = BillingRules.Issued;
    public string Plan { get; set; } = "";
    public DateTimeOffset? PeriodStart { get; set; }
    public DateTimeOffset? PeriodEnd { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset? PaidAt { get; set; }
    public DateTimeOffset? AccessUntil { get; set; }
    public string? ReviewNote { get; set; }
    public Guid? DecidedBy { get; set; }
    public string? ProofFileName { get; set; }
    public string? ProofContentType { get; set; }
    /// <summary>The uploaded proof (kept in memory only, never in the seed).</summary>
    public byte[]? ProofContent { get; set; }
    public DateTimeOffset? ProofSubmittedAt { get; set; }

    public bool IsOpen => Status is BillingRules.Issued or BillingRules.ProofSubmitted;
}

/// <summary>The issuer printed on payment notices and the bank transfer details.</summary>
public sealed class BillingSettings
{
    public string IssuerName { get; set; } = "";
    public string LegalAddress { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string TransferInstructions { get; set; } = "";
}

public static class BillingRules
{
    public const string Issued = "issued";
    public const string ProofSubmitted = "proof_submitted";
    public const string Approved = "approved";
    public const string Rejected = "rejected";

    /// <summary>Days of access kept after the paid month ends.</summary>
    public const int GraceDays = 7;
    /// <summary>Days before the end of the paid month when the user is reminded.</summary>
    public const int ReminderDays = 5;

    public const string ExpiredMessage =
        "Votre abonnement n’est pas réglé ou sa période de grâce est terminée : les fonctions de travail sont suspendues. Ouvrez Facturation pour payer le mois suivant.";

    public static DateTimeOffset? GraceUntil(this BillingAccount billing) => billing.ExpiresAt?.AddDays(GraceDays);

    /// <summary>The status at <paramref name="now"/>, from the paid dates (the stored one is only the seed's).</summary>
    public static string StatusAt(this BillingAccount billing, DateTimeOffset now) =>
        !billing.Enabled ? ""
        : billing.ExpiresAt is not { } expires ? "awaiting_payment"
        : now <= expires ? "active"
        : now <= expires.AddDays(GraceDays) ? "grace_period"
        : "expired";

    /// <summary>Whether the account's work routes are closed for lack of payment.</summary>
    public static bool BlocksWork(this Account account, DateTimeOffset now) =>
        account.Billing is { Enabled: true } billing && billing.StatusAt(now) is "awaiting_payment" or "expired";
}

public sealed partial class ApiState
{
    public List<BillingInvoice> Invoices { get; }
    public BillingSettings BillingSettings { get; }

    public BillingInvoice? FindInvoice(Guid id)
    {
        lock (Sync) return Invoices.FirstOrDefault(i => i.Id == id);
    }

    /// <summary>Issues a payment notice numbered AV-yyyy-nnnn (the counter runs over the year).</summary>
    public BillingInvoice IssueInvoice(Account account, string plan, decimal amount, string currency,
        DateTimeOffset periodStart, DateTimeOffset periodEnd, DateTimeOffset now)
    {
        lock (Sync)
        {
            var prefix = $"AV-{now.UtcDateTime:yyyy}-";
            var next = Invoices
                .Where(i => i.InvoiceNumber.StartsWith(prefix, StringComparison.Ordinal))
                .Select(i => int.TryParse(i.InvoiceNumber[prefix.Length..], out var n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            var invoice = new BillingInvoice
            {
                Id = Guid.NewGuid(),
                UserId = account.Id,
                InvoiceNumber = $"{prefix}{next:0000}",
                Status = BillingRules.Issued,
                Plan = plan,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd,
                Amount = amount,
                Currency = currency,
                IssuedAt = now,
            };
            Invoices.Add(invoice);
            return invoice;
        }
    }

    public BillingInvoiceDto ToDto(BillingInvoice invoice)
    {
        lock (Sync)
        {
            var owner = FindAccount(invoice.UserId);
            return new BillingInvoiceDto
            {
                Id = invoice.Id,
                UserId = invoice.UserId,
                UserDisplayName = owner is null ? null : $"{owner.FirstName} {owner.LastName}".Trim(),
                UserEmail = owner?.Email,
                InvoiceNumber = invoice.InvoiceNumber,
                Status = invoice.Status,
                Plan = invoice.Plan,
                PeriodStart = invoice.PeriodStart,
                PeriodEnd = invoice.PeriodEnd,
                Amount = invoice.Amount,
                Currency = invoice.Currency,
                IssuedAt = invoice.IssuedAt,
                PaidAt = invoice.PaidAt,
                AccessUntil = invoice.AccessUntil,
                ReviewNote = invoice.ReviewNote,
                HasPaymentProof = invoice.ProofContent is not null,
                ProofFileName = invoice.ProofFileName,
            };
        }
    }

    public BillingTenantSettingsDto BillingSettingsDto()
    {
        lock (Sync)
            return new BillingTenantSettingsDto(BillingSettings.IssuerName, BillingSettings.LegalAddress,
                BillingSettings.TaxNumber, BillingSettings.TransferInstructions);
    }
}
