// Stand-in for the FenveTra API (not the product's server): every error answer carries an ApiError.
using FenveTra.Contracts;
using Microsoft.AspNetCore.Diagnostics;

namespace FenveTra.Api.Infrastructure;

public static class ApiErrors
{
    public const string LicenseExpiredMessage = "La licence de cette organisation a expiré. Contactez le SuperAdmin.";

    public static IResult Error(int status, string message, string code) =>
        Results.Json(new ApiError(message, code), statusCode: status);

    public static IResult BadRequest(string message, string code = "invalid_request") =>
        Error(StatusCodes.Status400BadRequest, message, code);

    public static IResult Unauthorized(string message = "Session absente, expirée ou révoquée. Reconnectez-vous.") =>
        Error(StatusCodes.Status401Unauthorized, message, "unauthorized");

    public static IResult LicenseExpired() =>
        Error(StatusCodes.Status402PaymentRequired, LicenseExpiredMessage, "license_expired");

    public static IResult Forbidden(string message, string code = "forbidden") =>
        Error(StatusCodes.Status403Forbidden, message, code);

    public static IResult NotFound(string message = "Ressource introuvable.") =>
        Error(StatusCodes.Status404NotFound, message, "not_found");

    /// <summary>
    /// Gives an ApiError body to the answers that have none (unknown route, wrong method, unreadable
    /// JSON body…) and to unhandled exceptions.
    /// </summary>
    public static void UseApiErrorBodies(this WebApplication app)
    {
        app.UseExceptionHandler(failed => failed.Run(async context =>
        {
            var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            var (status, body) = error is BadHttpRequestException bad
                ? (bad.StatusCode, new ApiError("Requête invalide : " + bad.Message, "invalid_request"))
                : (StatusCodes.Status500InternalServerError, new ApiError("Erreur interne du serveur.", "internal_error"));
            context.Response.StatusCode = status;
            await context.Response.WriteAsJsonAsync(body);
        }));

        app.UseStatusCodePages(async pages =>
        {
            var response = pages.HttpContext.Response;
            var (message, code) = response.StatusCode switch
            {
                400 => ("Requête invalide.", "invalid_request"),
                401 => ("Session absente, expirée ou révoquée. Reconnectez-vous.", "unauthorized"),
                403 => ("Accès refusé.", "forbidden"),
                404 => ("Ressource introuvable.", "not_found"),
                405 => ("Méthode non autorisée pour cette route.", "method_not_allowed"),
                415 => ("Le corps de la requête doit être du JSON.", "unsupported_media_type"),
                _ => ("La requête a échoué.", "error"),
            };
            await response.WriteAsJsonAsync(new ApiError(message, code));
        });
    }
}
