// Stand-in for the FenveTra API (not the product's server): the audit journal for administrators —
// one page of events, newest first, filtered by a text search and an author, and the CSV export of
// every event that the same filter keeps.
using System.Text;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class AuditRoutes
{
    private const int DefaultLimit = 100;
    private const int MaxLimit = 500;

    public static void MapAuditRoutes(this RouteGroupBuilder api)
    {
        var audit = api.MapGroup("/audit");
        audit.MapGet("/page", Page);
        audit.MapGet("/export.csv", Export);
    }

    /// <summary>The events the filter keeps, newest first; null with the refusal when a parameter is wrong.</summary>
    private static List<AuditEntry>? Filter(ApiState state, Caller caller, string? q, string? userId, out IResult? refusal)
    {
        refusal = UserAdminRoutes.RequireAdministrator(caller);
        if (refusal is not null) return null;
        Guid? author = null;
        if (!string.IsNullOrWhiteSpace(userId))
        {
            if (!Guid.TryParse(userId, out var parsed))
            {
                refusal = ApiErrors.BadRequest("Le paramètre userId doit être un identifiant de compte.", "invalid_user_id");
                return null;
            }
            // Guid.Empty is the client's "Tous les auteurs".
            if (parsed != Guid.Empty) author = parsed;
        }
        var text = q?.Trim() ?? "";
        lock (state.Sync)
            return state.Audit
                .Where(e => author is null || e.ActorId == author)
                .Where(e => text.Length == 0 || Matches(e, text))
                .OrderByDescending(e => e.Timestamp)
                .ToList();
    }

    private static bool Matches(AuditEntry entry, string text) =>
        new[] { entry.CorrelationId, entry.Action, entry.Category, entry.Detail, entry.Target, entry.Actor, entry.IpAddress }
            .Any(field => field?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true);

    private static string? DetailOf(AuditEntry entry) =>
        string.Join(" · ", new[] { entry.Target, entry.Detail }.Where(part => !string.IsNullOrWhiteSpace(part))) is { Length: > 0 } joined ? joined : null;

    private static IResult Page(Caller caller, ApiState state, string? q, string? userId, int? limit, int? offset)
    {
        var events = Filter(state, caller, q, userId, out var refusal);
        if (events is null) return refusal!;
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var skip = Math.Max(0, offset ?? 0);
        return Results.Json(new AuditPageDto
        {
            Total = events.Count,
            Events = events.Skip(skip).Take(take).Select(e => new AuditEventDto
            {
                Timestamp = e.Timestamp,
                Category = e.Category,
                Action = e.Action,
                UserId = e.ActorId ?? Guid.Empty,
                CorrelationId = e.CorrelationId,
                Detail = DetailOf(e),
            }).ToList(),
        });
    }

    private static IResult Export(Caller caller, ApiState state, HttpContext http, string? q, string? userId)
    {
        var events = Filter(state, caller, q, userId, out var refusal);
        if (events is null) return refusal!;
        var csv = new StringBuilder();
        csv.Append("Horodatage UTC;Catégorie;Action;Auteur;Identifiant auteur;Cible;Détail;Adresse IP;Corrélation\r\n");
        foreach (var e in events)
        {
            csv.AppendJoin(';', new[]
            {
                e.Timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), e.Category, e.Action, e.Actor,
                e.ActorId?.ToString("D") ?? "", e.Target ?? "", e.Detail ?? "", e.IpAddress ?? "", e.CorrelationId,
            }.Select(Cell));
            csv.Append("\r\n");
        }
        state.AddAudit("Journal d’audit", "Export CSV", caller.Account, null, null,
            $"{events.Count} événement(s)" + (string.IsNullOrWhiteSpace(q) ? "" : $" · recherche « {q.Trim()} »")
            + (Guid.TryParse(userId, out var author) && author != Guid.Empty ? $" · auteur {author:D}" : ""), http);
        // A BOM so that spreadsheet programs read the accents as UTF-8.
        return Results.File([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(csv.ToString())],
            "text/csv; charset=utf-8", $"audit-{DateTime.UtcNow:yyyy-MM-dd}.csv");
    }

    /// <summary>A CSV cell: quoted when needed, and a leading ' before =, +, - or @ so that no spreadsheet runs it as a formula.</summary>
    private static string Cell(string value)
    {
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@') value = "'" + value;
        return value.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
