// Stand-in for the FenveTra API (not the product's server): billing. The user's side (overview,
// next month's payment notice, proof of transfer upload, documents) under `api/billing`, which stays
// reachable while the account's billing blocks the other routes; the administrators' side (plan and
// first notice for an account, invoices and accounts lists, issuer settings, documents, decisions)
// under `api/admin/…`. An approval extends access by one month from now or from the expiry still
// in force; a refusal lets the user send a new proof.
using System.Text;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class BillingRoutes
{
    private const string Category = "Facturation";
    private const long MaxProofBytes = 10 * 1024 * 1024;

    public static void MapBillingRoutes(this RouteGroupBuilder api)
    {
        var billing = api.MapGroup("/billing");
        billing.MapGet("", Overview);
        billing.MapPost("/invoices", PrepareNextMonth);
        billing.MapPost("/invoices/{id:guid}/proof", UploadProof).DisableAntiforgery();
        billing.MapGet("/invoices/{id:guid}/pdf", (Guid id, Caller caller, ApiState state) => OwnDocument(id, caller, state, "pdf"));
        billing.MapGet("/invoices/{id:guid}/document", (Guid id, Caller caller, ApiState state) => OwnDocument(id, caller, state, "html"));
        billing.MapGet("/invoices/{id:guid}/proof", (Guid id, Caller caller, ApiState state) => OwnDocument(id, caller, state, "proof"));

        api.MapPost("/admin/users/{id:guid}/billing/issue", IssueForUser);
        var admin = api.MapGroup("/admin/billing");
        admin.MapGet("/invoices", AdminInvoices);
        admin.MapGet("/accounts", AdminAccounts);
        admin.MapGet("/settings", GetSettings);
        admin.MapPut("/settings", UpdateSettings);
        admin.MapGet("/users/{id:guid}/contract.pdf", Contract);
        admin.MapGet("/invoices/{id:guid}/pdf", (Guid id, Caller caller, ApiState state) => AdminDocument(id, caller, state, "pdf"));
        admin.MapGet("/invoices/{id:guid}/proof", (Guid id, Caller caller, ApiState state) => AdminDocument(id, caller, state, "proof"));
        admin.MapPost("/invoices/{id:guid}/decision", Decide);
    }

    private static IResult Conflict(string message, string code) => ApiErrors.Error(StatusCodes.Status409Conflict, message, code);

    private static BillingAccountDto ToDto(BillingAccount billing, DateTimeOffset now) => new()
    {
        Enabled = billing.Enabled,
        Status = billing.StatusAt(now),
        Plan = billing.Plan ?? "",
        MonthlyAmount = billing.MonthlyAmount,
        Currency = billing.Currency ?? "",
        StartedAt = billing.StartedAt,
        ExpiresAt = billing.ExpiresAt,
        GraceUntil = billing.GraceUntil(),
        GraceDays = BillingRules.GraceDays,
        ReminderDays = BillingRules.ReminderDays,
    };

    // ---- the user's side -----------------------------------------------------------------------

    private static IResult Overview(Caller caller, ApiState state)
    {
        lock (state.Sync)
        {
            var account = caller.Account;
            return Results.Json(new BillingOverviewDto
            {
                Account = account.Billing is { } billing ? ToDto(billing, DateTimeOffset.UtcNow) : null,
                Settings = state.BillingSettingsDto(),
                Invoices = state.Invoices.Where(i => i.UserId == account.Id).OrderByDescending(i => i.IssuedAt).Select(state.ToDto).ToList(),
            });
        }
    }

    /// <summary>A notice for the month after the paid one (or from today when nothing is paid or it has lapsed).</summary>
    private static IResult PrepareNextMonth(Caller caller, ApiState state, HttpContext http)
    {
        var now = DateTimeOffset.UtcNow;
        lock (state.Sync)
        {
            var account = caller.Account;
            if (account.Billing is not { Enabled: true } billing)
                return Conflict("La facturation n’est pas activée pour ce compte : demandez à l’administrateur d’attribuer un tarif.", "billing_not_enabled");
            if (state.Invoices.FirstOrDefault(i => i.UserId == account.Id && i.IsOpen) is { } open)
                return Conflict($"L’avis {open.InvoiceNumber} est encore ouvert : envoyez son justificatif ou attendez la décision.", "open_invoice_exists");
            var start = billing.ExpiresAt is { } expires && expires > now
                ? expires.AddTicks(1)
                : new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
            var invoice = state.IssueInvoice(account, billing.Plan ?? "", billing.MonthlyAmount, billing.Currency ?? "EUR",
                start, start.AddMonths(1).AddTicks(-1), now);
            state.AddAudit(Category, "Avis de paiement créé", account, null, invoice.InvoiceNumber,
                $"{invoice.Amount:0.00} {invoice.Currency} · période {invoice.PeriodStart:yyyy-MM-dd} – {invoice.PeriodEnd:yyyy-MM-dd}", http);
            return Results.Json(state.ToDto(invoice), statusCode: StatusCodes.Status201Created);
        }
    }

    /// <summary>The proof of transfer, multipart part "file": a PDF, PNG or JPEG (checked by content) of 10 Mo at most.</summary>
    private static async Task<IResult> UploadProof(Guid id, Caller caller, ApiState state, HttpContext http)
    {
        if (!http.Request.HasFormContentType)
            return ApiErrors.BadRequest("Envoyez le justificatif en multipart/form-data (partie « file »).", "multipart_required");
        var form = await http.Request.ReadFormAsync(http.RequestAborted);
        var file = form.Files.GetFile("file");
        if (file is null || file.Length == 0) return ApiErrors.BadRequest("Aucun fichier reçu dans la partie « file ».", "file_missing");
        if (file.Length > MaxProofBytes) return ApiErrors.Error(StatusCodes.Status413PayloadTooLarge, "Le justificatif dépasse 10 Mo.", "file_too_large");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, http.RequestAborted);
        var bytes = buffer.ToArray();
        var contentType = Sniff(bytes);
        if (contentType is null)
            return ApiErrors.Error(StatusCodes.Status415UnsupportedMediaType, "Le justificatif doit être un PDF, un PNG ou un JPEG.", "unsupported_proof_type");
        var fileName = Path.GetFileName(file.FileName ?? "").Trim();
        if (fileName.Length is 0 or > 120) fileName = "justificatif" + (contentType switch { "application/pdf" => ".pdf", "image/png" => ".png", _ => ".jpg" });

        lock (state.Sync)
        {
            var invoice = state.FindInvoice(id);
            if (invoice is null || invoice.UserId != caller.Account.Id) return ApiErrors.NotFound("Avis de paiement introuvable.");
            if (invoice.Status is not (BillingRules.Issued or BillingRules.Rejected))
                return Conflict(invoice.Status == BillingRules.Approved
                    ? "Cet avis est déjà payé."
                    : "Un justificatif est déjà en cours de vérification pour cet avis.", "proof_not_expected");
            invoice.ProofContent = bytes;
            invoice.ProofContentType = contentType;
            invoice.ProofFileName = fileName;
            invoice.ProofSubmittedAt = DateTimeOffset.UtcNow;
            invoice.Status = BillingRules.ProofSubmitted;
            state.AddAudit(Category, "Justificatif de paiement envoyé", caller.Account, null, invoice.InvoiceNumber,
                $"« {fileName} » ({contentType}, {bytes.Length:N0} octets)", http);
            return Results.Json(state.ToDto(invoice));
        }
    }

    private static string? Sniff(byte[] bytes) =>
        bytes.AsSpan().StartsWith("%PDF-"u8) ? "application/pdf"
        : bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png"
        : bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg"
        : null;

    private static IResult OwnDocument(Guid id, Caller caller, ApiState state, string kind)
    {
        lock (state.Sync)
        {
            var invoice = state.FindInvoice(id);
            if (invoice is null || invoice.UserId != caller.Account.Id) return ApiErrors.NotFound("Avis de paiement introuvable.");
            return Document(state, invoice, kind);
        }
    }

    private static IResult Document(ApiState state, BillingInvoice invoice, string kind)
    {
        switch (kind)
        {
            case "proof":
                return invoice.ProofContent is { } proof
                    ? Results.File(proof, invoice.ProofContentType ?? "application/octet-stream", invoice.ProofFileName)
                    : ApiErrors.NotFound("Aucun justificatif n’a été envoyé pour cet avis.");
            case "html":
                var (htmlTitle, htmlLines) = BillingDocuments.Notice(state, invoice);
                return Results.Bytes(Encoding.UTF8.GetBytes(BillingDocuments.Html(htmlTitle, htmlLines)), "text/html; charset=utf-8",
                    $"Avis-{invoice.InvoiceNumber}.html");
            default:
                var (title, lines) = BillingDocuments.Notice(state, invoice);
                return Results.File(BillingDocuments.Pdf(title, lines), "application/pdf", $"{invoice.InvoiceNumber}.pdf");
        }
    }

    // ---- the administrators' side --------------------------------------------------------------

    /// <summary>Sets the account's plan, price and phone, and issues its notice for the period chosen.</summary>
    private static IResult IssueForUser(Guid id, ConfigureUserBillingRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (UserAdminRoutes.FindManaged(state, caller, id, out var target) is { } refused) return refused;
        var now = DateTimeOffset.UtcNow;
        var currency = request.Currency?.Trim().ToUpperInvariant() ?? "";
        var plan = request.Plan?.Trim() ?? "";
        (string Message, string Code)? problem =
            request.MonthlyAmount is <= 0m or > 1_000_000m ? ("Le prix mensuel doit être positif (1 000 000 au plus).", "invalid_amount")
            : currency.Length != 3 || !currency.All(char.IsAsciiLetterUpper) ? ("La devise doit être un code ISO de 3 lettres.", "invalid_currency")
            : plan.Length is 0 or > 40 ? ("Le plan est obligatoire (40 caractères au plus).", "invalid_plan")
            : request.TrialDays != 0 ? ("Les périodes d’essai ne sont pas proposées : le premier mois est ouvert par le paiement.", "trial_not_offered")
            : request.StartsAt.UtcDateTime.Date > now.UtcDateTime.Date ? ("Le début doit être aujourd’hui ou antérieur.", "start_in_future")
            : request.ExpiresAt <= request.StartsAt ? ("L’expiration doit suivre le début.", "invalid_period")
            : null;
        if (problem is { } invalid) return ApiErrors.BadRequest(invalid.Message, invalid.Code);
        if (!UserAdminRoutes.TryNormalizePhone(request.PhoneNumber, out var phone))
            return ApiErrors.BadRequest("Le numéro de téléphone doit contenir 10 à 15 chiffres.", "invalid_phone");

        lock (state.Sync)
        {
            if (state.Invoices.FirstOrDefault(i => i.UserId == target.Id && i.IsOpen) is { } open)
                return Conflict($"L’avis {open.InvoiceNumber} de ce compte est encore ouvert : décidez-en avant d’en émettre un autre.", "open_invoice_exists");
            var billing = target.Billing ??= new BillingAccount();
            billing.Enabled = true;
            billing.Plan = plan;
            billing.MonthlyAmount = request.MonthlyAmount;
            billing.Currency = currency;
            billing.StartedAt = request.StartsAt;
            target.PhoneNumber = phone ?? target.PhoneNumber;
            var invoice = state.IssueInvoice(target, plan, request.MonthlyAmount, currency, request.StartsAt, request.ExpiresAt, now);
            state.AddAudit(Category, "Plan configuré et avis émis", caller.Account, null, target.Email,
                $"{invoice.InvoiceNumber} · plan {plan} · {request.MonthlyAmount:0.00} {currency}/mois · période {request.StartsAt:yyyy-MM-dd} – {request.ExpiresAt:yyyy-MM-dd}", http);
            state.Notify(target.Id, "Nouvel avis de paiement",
                $"L’avis {invoice.InvoiceNumber} ({request.MonthlyAmount:N2} {currency}, plan {plan}) est disponible dans Facturation.");
            return Results.Json(state.ToDto(invoice), statusCode: StatusCodes.Status201Created);
        }
    }

    private static IResult AdminInvoices(Caller caller, ApiState state)
    {
        if (UserAdminRoutes.RequireAdministrator(caller) is { } refused) return refused;
        lock (state.Sync)
            return Results.Json(state.Invoices
                .Where(i => state.FindAccount(i.UserId) is { } owner && ApiState.CanManage(caller.Account, owner))
                .OrderByDescending(i => i.IssuedAt)
                .Select(state.ToDto)
                .ToList());
    }

    private static IResult AdminAccounts(Caller caller, ApiState state)
    {
        if (UserAdminRoutes.RequireAdministrator(caller) is { } refused) return refused;
        lock (state.Sync)
            return Results.Json(state.Accounts
                .Where(a => ApiState.CanManage(caller.Account, a))
                .Select(a =>
                {
                    var invoices = state.Invoices.Where(i => i.UserId == a.Id).ToList();
                    return new AdminBillingAccountDto
                    {
                        User = a.ToDto(state),
                        InvoiceCount = invoices.Count,
                        PendingPayments = invoices.Count(i => i.Status == BillingRules.ProofSubmitted),
                        LastPaymentAt = invoices.Max(i => i.PaidAt),
                    };
                })
                .ToList());
    }

    private static IResult GetSettings(Caller caller, ApiState state) =>
        UserAdminRoutes.RequireAdministrator(caller) ?? Results.Json(state.BillingSettingsDto());

    private static IResult UpdateSettings(UpdateBillingTenantSettingsRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (UserAdminRoutes.RequireAdministrator(caller) is { } refused) return refused;
        var issuer = request.IssuerName?.Trim() ?? "";
        var address = request.LegalAddress?.Trim() ?? "";
        var tax = request.TaxNumber?.Trim() ?? "";
        var transfer = request.TransferInstructions?.Trim() ?? "";
        if (issuer.Length is 0 or > 120 || address.Length > 500 || tax.Length > 80 || transfer.Length > 1200)
            return ApiErrors.BadRequest("L’émetteur est obligatoire (120 caractères au plus) ; adresse 500, identifiant fiscal 80, virement 1200 au plus.", "invalid_settings");
        lock (state.Sync)
        {
            var settings = state.BillingSettings;
            var changed = new List<string>();
            if (settings.IssuerName != issuer) changed.Add("émetteur");
            if (settings.LegalAddress != address) changed.Add("adresse légale");
            if (settings.TaxNumber != tax) changed.Add("identifiant fiscal");
            if (settings.TransferInstructions != transfer) changed.Add("coordonnées de virement");
            settings.IssuerName = issuer;
            settings.LegalAddress = address;
            settings.TaxNumber = tax;
            settings.TransferInstructions = transfer;
            state.AddAudit(Category, "Informations de facturation modifiées", caller.Account, null, issuer,
                changed.Count == 0 ? "Aucun changement" : "Champs modifiés : " + string.Join(", ", changed), http);
            return Results.Json(state.BillingSettingsDto());
        }
    }

    private static IResult Contract(Guid id, Caller caller, ApiState state)
    {
        if (UserAdminRoutes.FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
        {
            if (target.Billing is not { Enabled: true })
                return Conflict("Configurez d’abord le plan et les dates de ce compte.", "billing_not_enabled");
            var (title, lines) = BillingDocuments.Contract(state, target);
            return Results.File(BillingDocuments.Pdf(title, lines), "application/pdf", $"Contrat-{target.FirstName}-{target.LastName}.pdf");
        }
    }

    private static IResult? FindManagedInvoice(ApiState state, Caller caller, Guid id, out BillingInvoice invoice, out Account owner)
    {
        invoice = null!;
        owner = null!;
        if (UserAdminRoutes.RequireAdministrator(caller) is { } refused) return refused;
        var found = state.FindInvoice(id);
        var account = found is null ? null : state.FindAccount(found.UserId);
        if (found is null || account is null) return ApiErrors.NotFound("Avis de paiement introuvable.");
        if (!ApiState.CanManage(caller.Account, account))
            return ApiErrors.Forbidden(account.Id == caller.Account.Id
                ? "Un administrateur ne décide pas de ses propres paiements."
                : "Seul le SuperAdmin traite les paiements d’un administrateur.", "not_allowed_on_account");
        invoice = found;
        owner = account;
        return null;
    }

    private static IResult AdminDocument(Guid id, Caller caller, ApiState state, string kind)
    {
        lock (state.Sync)
            return FindManagedInvoice(state, caller, id, out var invoice, out _) ?? Document(state, invoice, kind);
    }

    private static IResult Decide(Guid id, SubmitBillingDecisionRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        if (reason?.Length > 500) return ApiErrors.BadRequest("Le motif dépasse 500 caractères.", "reason_too_long");
        if (!request.Approved && reason is null) return ApiErrors.BadRequest("Indiquez le motif du refus.", "reason_required");
        var now = DateTimeOffset.UtcNow;
        lock (state.Sync)
        {
            if (FindManagedInvoice(state, caller, id, out var invoice, out var owner) is { } refused) return refused;
            if (invoice.Status != BillingRules.ProofSubmitted)
                return Conflict("Seul un avis dont le justificatif attend une vérification peut être décidé.", "invoice_not_awaiting_decision");
            invoice.DecidedBy = caller.Account.Id;
            invoice.ReviewNote = reason;
            if (request.Approved)
            {
                var billing = owner.Billing ??= new BillingAccount { Enabled = true, Plan = invoice.Plan, MonthlyAmount = invoice.Amount, Currency = invoice.Currency };
                var from = billing.ExpiresAt is { } expires && expires > now ? expires : now;
                billing.ExpiresAt = from.AddMonths(1);
                billing.StartedAt ??= now;
                invoice.Status = BillingRules.Approved;
                invoice.PaidAt = now;
                invoice.AccessUntil = billing.ExpiresAt;
                state.AddAudit(Category, "Paiement approuvé", caller.Account, null, owner.Email,
                    $"{invoice.InvoiceNumber} · {invoice.Amount:0.00} {invoice.Currency} · accès jusqu’au {billing.ExpiresAt:yyyy-MM-dd HH:mm} UTC", http);
                state.Notify(owner.Id, "Paiement validé",
                    $"Votre paiement {invoice.InvoiceNumber} est validé : accès prolongé jusqu’au {billing.ExpiresAt:dd/MM/yyyy} (UTC).");
            }
            else
            {
                invoice.Status = BillingRules.Rejected;
                state.AddAudit(Category, "Paiement refusé", caller.Account, null, owner.Email,
                    $"{invoice.InvoiceNumber} · motif : {reason}", http);
                state.Notify(owner.Id, "Justificatif refusé",
                    $"Le justificatif de {invoice.InvoiceNumber} a été refusé : {reason} Vous pouvez en envoyer un nouveau depuis Facturation.");
            }
            return Results.Json(state.ToDto(invoice));
        }
    }
}
