// Stand-in for the FenveTra API (not the product's server): an ASP.NET Core minimal API that keeps
// its whole state in memory, loaded at start from seed.json beside the program. It serves only the
// routes the desktop client calls; each area maps its routes from its own file under Routes/.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.Routes;
using FenveTra.Api.State;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton(ApiState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));

var app = builder.Build();
app.UseApiErrorBodies();
// Routing runs before the bearer check, so that the check sees the matched route's metadata.
app.UseRouting();
app.UseBearerSessions();

var api = app.MapGroup("/api");
app.MapPublicRoutes(api);
api.MapAuthRoutes();
api.MapUserAdminRoutes();
api.MapBillingRoutes();
api.MapLicenseRoutes();
api.MapAuditRoutes();
api.MapWorkspaceRoutes();
api.MapAssistantRoutes();
app.MapIntegrationsRoutes(api);

app.Run();
