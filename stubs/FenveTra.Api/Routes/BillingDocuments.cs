// Stand-in for the FenveTra API (not the product's server): the billing documents, built from the
// state on each request — a payment notice (or receipt once approved) and a draft subscription
// contract, as a one-page PDF 1.4 written by hand (Helvetica text lines, WinAnsi encoding, exact
// cross-reference offsets) and, for the notice, as a printable HTML page.
using System.Globalization;
using System.Net;
using System.Text;
using FenveTra.Api.State;

namespace FenveTra.Api.Routes;

public static class BillingDocuments
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>One line of a document: its text, and whether it is a heading.</summary>
    public readonly record struct Line(string Text, bool Bold = false, float Size = 10.5f);

    private static string Money(decimal amount, string currency) =>
        $"{amount.ToString("N2", French).Replace('\u202F', ' ').Replace('\u00A0', ' ')} {currency}";

    private static string Day(DateTimeOffset? value) => value?.UtcDateTime.ToString("dd/MM/yyyy", French) ?? "—";

    private static string StatusLabel(string status) => status switch
    {
        BillingRules.Issued => "À régler",
        BillingRules.ProofSubmitted => "Justificatif reçu, en cours de vérification",
        BillingRules.Approved => "Payé",
        BillingRules.Rejected => "Justificatif refusé",
        _ => status,
    };

    // ---- contents ------------------------------------------------------------------------------

    /// <summary>The lines of a payment notice (a receipt once approved). Callers hold state.Sync.</summary>
    public static (string Title, List<Line> Lines) Notice(ApiState state, BillingInvoice invoice)
    {
        var owner = state.FindAccount(invoice.UserId);
        var settings = state.BillingSettings;
        var title = invoice.Status == BillingRules.Approved
            ? $"Reçu de paiement {invoice.InvoiceNumber}"
            : $"Avis de paiement {invoice.InvoiceNumber}";
        var lines = new List<Line> { new(title, true, 18), new("") };
        lines.AddRange(IssuerLines(settings));
        lines.Add(new(""));
        lines.Add(new("Destinataire", true, 12));
        lines.Add(new(owner is null ? invoice.UserId.ToString("D") : $"{owner.FirstName} {owner.LastName} · {owner.Email}"));
        lines.Add(new($"Organisation : {state.Organization.Name}"));
        if (owner?.PhoneNumber is { } phone) lines.Add(new($"Téléphone : {phone}"));
        lines.Add(new(""));
        lines.Add(new("Détail", true, 12));
        lines.Add(new($"Abonnement FenveTra · plan {invoice.Plan}"));
        lines.Add(new($"Période (UTC) : du {Day(invoice.PeriodStart)} au {Day(invoice.PeriodEnd)}"));
        lines.Add(new($"Montant : {Money(invoice.Amount, invoice.Currency)}", true, 12));
        lines.Add(new($"Émis le : {Day(invoice.IssuedAt)}"));
        lines.Add(new($"Statut : {StatusLabel(invoice.Status)}"));
        if (invoice.PaidAt is { } paid) lines.Add(new($"Paiement validé le {Day(paid)} · accès jusqu’au {Day(invoice.AccessUntil)}"));
        if (!string.IsNullOrWhiteSpace(invoice.ReviewNote)) lines.Add(new($"Note de l’administrateur : {invoice.ReviewNote}"));
        if (invoice.Status != BillingRules.Approved)
        {
            lines.Add(new(""));
            lines.Add(new("Paiement par virement", true, 12));
            lines.AddRange(Paragraph(string.IsNullOrWhiteSpace(settings.TransferInstructions)
                ? "Les coordonnées bancaires ne sont pas encore renseignées : contactez votre administrateur avant tout virement."
                : settings.TransferInstructions));
            lines.Add(new($"Référence à indiquer : {invoice.InvoiceNumber}"));
            lines.Add(new("Téléversez ensuite le justificatif dans Facturation ; l’accès est prolongé après validation manuelle."));
        }
        lines.Add(new(""));
        lines.Add(new("Document non fiscal : faites valider les mentions légales avant tout usage comptable.", false, 8.5f));
        return (title, lines);
    }

    /// <summary>The lines of the draft subscription contract of an account. Callers hold state.Sync.</summary>
    public static (string Title, List<Line> Lines) Contract(ApiState state, Account account)
    {
        var billing = account.Billing!;
        var title = $"Projet de contrat d’abonnement · {account.FirstName} {account.LastName}";
        var lines = new List<Line> { new("Projet de contrat d’abonnement", true, 18), new("") };
        lines.Add(new("Entre", true, 12));
        lines.AddRange(IssuerLines(state.BillingSettings));
        lines.Add(new(""));
        lines.Add(new("Et l’abonné", true, 12));
        lines.Add(new($"{account.FirstName} {account.LastName} · {account.Email}"));
        lines.Add(new($"Organisation : {state.Organization.Name}"));
        if (account.PhoneNumber is { } phone) lines.Add(new($"Téléphone : {phone}"));
        lines.Add(new(""));
        lines.Add(new("Conditions", true, 12));
        lines.Add(new($"Plan : {billing.Plan ?? "—"} · tarif mensuel : {Money(billing.MonthlyAmount, billing.Currency ?? "EUR")}"));
        lines.Add(new($"Début (UTC) : {Day(billing.StartedAt)} · échéance en cours (UTC) : {(billing.ExpiresAt is null ? "aucun mois payé" : Day(billing.ExpiresAt))}"));
        lines.AddRange(Paragraph(
            "Le paiement se fait par virement, mois par mois, sur avis de paiement. Chaque paiement validé par un administrateur " +
            "prolonge l’accès d’un mois à compter de sa validation ou de l’échéance en cours. " +
            $"Un rappel est adressé {BillingRules.ReminderDays} jours avant l’échéance ; passé celle-ci, l’accès reste ouvert " +
            $"{BillingRules.GraceDays} jours, puis les fonctions de travail sont suspendues jusqu’au paiement. Aucun prélèvement automatique n’est effectué."));
        lines.Add(new(""));
        lines.Add(new($"Édité le {Day(DateTimeOffset.UtcNow)}. Projet à vérifier et à signer séparément par les deux parties.", false, 8.5f));
        return (title, lines);
    }

    private static IEnumerable<Line> IssuerLines(BillingSettings settings)
    {
        yield return new(string.IsNullOrWhiteSpace(settings.IssuerName) ? "Émetteur non renseigné" : settings.IssuerName, true, 12);
        foreach (var line in Paragraph(settings.LegalAddress)) yield return line;
        if (!string.IsNullOrWhiteSpace(settings.TaxNumber)) yield return new($"Identifiant fiscal : {settings.TaxNumber}");
    }

    /// <summary>A text cut into lines of at most 92 characters, at spaces, keeping its own line breaks.</summary>
    private static IEnumerable<Line> Paragraph(string? text)
    {
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var current = new StringBuilder();
            foreach (var word in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0 && current.Length + 1 + word.Length > 92)
                {
                    yield return new(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
            }
            if (current.Length > 0) yield return new(current.ToString());
        }
    }

    // ---- HTML ----------------------------------------------------------------------------------

    public static string Html(string title, IEnumerable<Line> lines)
    {
        var body = new StringBuilder();
        foreach (var line in lines)
        {
            var text = WebUtility.HtmlEncode(line.Text);
            body.Append(line.Text.Length == 0 ? "    <br>\n"
                : line.Size >= 16 ? $"    <h1>{text}</h1>\n"
                : line.Bold ? $"    <h2>{text}</h2>\n"
                : line.Size < 10 ? $"    <p class=\"note\">{text}</p>\n"
                : $"    <p>{text}</p>\n");
        }
        return $$"""
            <!DOCTYPE html>
            <html lang="fr">
            <head>
              <meta charset="utf-8">
              <title>{{WebUtility.HtmlEncode(title)}}</title>
              <style>
                body { font-family: "Segoe UI", Helvetica, Arial, sans-serif; color: #25332c; max-width: 46rem; margin: 2rem auto; padding: 0 1.5rem; }
                h1 { font-size: 1.6rem; margin: 0 0 .5rem; }
                h2 { font-size: 1.05rem; margin: .8rem 0 .2rem; }
                p { margin: .15rem 0; }
                .note { font-size: .8rem; color: #5d6b64; }
                @media print { body { margin: 0; } }
              </style>
            </head>
            <body>
            {{body}}</body>
            </html>
            """;
    }

    // ---- PDF -----------------------------------------------------------------------------------

    /// <summary>A one-page A4 PDF 1.4 that prints the lines from the top, in Helvetica.</summary>
    public static byte[] Pdf(string title, IEnumerable<Line> lines)
    {
        var content = new StringBuilder();
        var y = 800f;
        foreach (var line in lines)
        {
            y -= line.Size * 1.45f;
            if (y < 40) break; // one page: what would overflow is left out
            if (line.Text.Length == 0) continue;
            content.Append(FormattableString.Invariant(
                $"BT /{(line.Bold ? "F2" : "F1")} {line.Size:0.##} Tf 1 0 0 1 50 {y:0.##} Tm <{Hex(WinAnsi(line.Text))}> Tj ET\n"));
        }
        var stream = Encoding.ASCII.GetBytes(content.ToString());

        var output = new MemoryStream();
        var offsets = new List<long>();
        void Write(string text) => output.Write(Encoding.ASCII.GetBytes(text));
        void Object(string body)
        {
            offsets.Add(output.Position);
            Write($"{offsets.Count} 0 obj\n{body}\nendobj\n");
        }

        Write("%PDF-1.4\n");
        output.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']); // marks the file as binary
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        offsets.Add(output.Position);
        Write($"6 0 obj\n<< /Length {stream.Length} >>\nstream\n");
        output.Write(stream);
        Write("\nendstream\nendobj\n");
        Object($"<< /Title <{Hex(Utf16Be(title))}> /Producer (FenveTra stand-in API) /CreationDate (D:{DateTime.UtcNow:yyyyMMddHHmmss}Z) >>");

        var xref = output.Position;
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) Write($"{offset:0000000000} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info {offsets.Count} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

    private static byte[] Utf16Be(string text) => [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)];

    /// <summary>The text in WinAnsiEncoding (Windows-1252); characters it lacks become '?'.</summary>
    private static byte[] WinAnsi(string text)
    {
        var bytes = new List<byte>(text.Length);
        foreach (var c in text)
        {
            bytes.Add(c switch
            {
                '\u202F' or '\u00A0' => 0x20,
                '€' => 0x80, '‚' => 0x82, '„' => 0x84, '…' => 0x85, 'Œ' => 0x8C, '‘' => 0x91, '’' => 0x92,
                '“' => 0x93, '”' => 0x94, '•' => 0x95, '–' => 0x96, '—' => 0x97, 'œ' => 0x9C, 'Ÿ' => 0x9F,
                _ when c < 0x80 || (c >= 0xA0 && c <= 0xFF) => (byte)c,
                _ => (byte)'?',
            });
        }
        return [.. bytes];
    }
}
