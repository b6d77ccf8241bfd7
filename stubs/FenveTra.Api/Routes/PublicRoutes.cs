// Stand-in for the FenveTra API (not the product's server): the routes that need no session.
using FenveTra.Api.State;

namespace FenveTra.Api.Routes;

public static class PublicRoutes
{
    public static void MapPublicRoutes(this WebApplication app, RouteGroupBuilder api)
    {
        app.MapGet("/health", () => Results.Json(new { service = "fenvetra-api" }));

        api.MapGet("/public/config", (ApiState state) =>
        {
            lock (state.Sync) return Results.Json(new { passwordRecoveryEnabled = state.Organization.PasswordRecoveryEnabled });
        }).AllowAnonymous();

        app.MapGet("/password-reset.html", () => Results.Content(PasswordResetPage, "text/html; charset=utf-8"));
    }

    private const string PasswordResetPage = """
        <!DOCTYPE html>
        <html lang="fr">
        <head>
          <meta charset="utf-8">
          <title>FenveTra — Réinitialiser votre mot de passe</title>
        </head>
        <body>
          <h1>Mot de passe oublié</h1>
          <p>La réinitialisation en libre-service n’est pas proposée par ce serveur.</p>
          <ol>
            <li>Contactez un administrateur de votre organisation.</li>
            <li>Dans l’application FenveTra, page « Utilisateurs », il choisit votre compte puis
                « Réinitialiser le mot de passe » et vous transmet un mot de passe provisoire.</li>
            <li>Connectez-vous avec ce mot de passe provisoire : l’application vous demande aussitôt
                d’en choisir un nouveau (12 caractères au moins).</li>
          </ol>
          <p>Pour votre sécurité, ne communiquez jamais votre mot de passe par courriel.</p>
        </body>
        </html>
        """;
}
