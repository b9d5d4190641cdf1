// Stand-in for the Pharméo server: the endpoints the pharmacy program calls, answered from in-memory state
// seeded from pharmeo-data.json. Start: dotnet run --project stubs/PharmeoServer -- --urls http://127.0.0.1:5080
using System.Text.Json.Serialization;

namespace PharmeoServer;

internal static class Program
{
    public static void Main(string[] args) => ServerApp.Build(args).Run();
}

/// <summary>Builds the stand-in server; every call gives a new instance with its own state, fresh from the data file.</summary>
public static class ServerApp
{
    public const string DataFileName = "pharmeo-data.json";
    public const string CreatePermission = "pharmacy.sales.create";
    public const string RefundPermission = "pharmacy.sales.refund";

    /// <summary>Options: the usual --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var clock = TimeProvider.System;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var data = SeedData.Load(Path.Combine(AppContext.BaseDirectory, DataFileName),
            DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime));
        var store = new PharmacyStore(data, clock);

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            try
            {
                if (ctx.Request.Path.StartsWithSegments("/api/pharmacy"))
                {
                    var user = store.UserFor(ctx.Request.Headers.Authorization.ToString());
                    if (user is null)
                    {
                        // No body: the program compares the error with "HTTP 401" exactly.
                        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        ctx.Response.Headers.WWWAuthenticate = "Bearer";
                        return;
                    }
                    ctx.Items[nameof(StaffUser)] = user;
                }
                await next(ctx);
            }
            catch (ApiException ex) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = ex.Status;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync(ex.Message);
            }
        });

        app.MapGet("api/health", () => Results.Ok(new { status = "ok" }));
        app.MapPost("api/auth/login", (LoginBody body) => store.Login(body));
        app.MapPost("api/auth/refresh", (RefreshBody body) => store.Refresh(body.RefreshToken));

        var api = app.MapGroup("api/pharmacy");
        api.MapGet("settings", () => store.Officine());
        api.MapGet("medications", (int? page, int? pageSize, string? search) => store.Medications(search, page ?? 1, pageSize ?? 50));
        api.MapGet("customers", (int? page, int? pageSize) => store.Customers(page ?? 1, pageSize ?? 50));
        api.MapGet("dashboard/decision", (int? periodDays) => store.Dashboard(periodDays ?? 30));
        api.MapGet("expiry/insights", () => store.Expiry());
        api.MapPost("interactions/check", (InteractionBody body) => store.Interactions(body.MedicationIds ?? []));
        api.MapPost("sales", (HttpContext ctx, SaleBody body) =>
        {
            Need(ctx, CreatePermission);
            var sale = store.Sell(IdempotencyKey(ctx), body);
            return Results.Created($"/api/pharmacy/sales/{sale.SaleId:D}", sale);
        });
        api.MapGet("sales/{id:guid}/return-preview", (HttpContext ctx, Guid id) =>
        {
            Need(ctx, RefundPermission);
            return store.Preview(id);
        });
        api.MapPost("sales/{id:guid}/returns", (HttpContext ctx, Guid id, ReturnBody body) =>
        {
            Need(ctx, RefundPermission);
            var done = store.Return(id, IdempotencyKey(ctx), body);
            return Results.Created($"/api/pharmacy/sales/{id:D}/returns/{done.ReturnId:D}", done);
        });
        return app;
    }

    private static void Need(HttpContext ctx, string permission)
    {
        if (!((StaffUser)ctx.Items[nameof(StaffUser)]!).Permissions.Contains(permission))
        {
            throw new ApiException(StatusCodes.Status403Forbidden, $"Accès refusé\u00A0: votre profil n'a pas le droit {permission}.");
        }
    }

    private static string IdempotencyKey(HttpContext ctx)
    {
        var key = ctx.Request.Headers["Idempotency-Key"].ToString().Trim();
        return key.Length > 0
            ? key
            : throw new ApiException(StatusCodes.Status400BadRequest, "En-tête Idempotency-Key manquant\u00A0: la demande ne pourrait pas être rejouée sans risque.");
    }
}

/// <summary>A refusal with its HTTP status; the message (French) is sent as the plain-text body.</summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
