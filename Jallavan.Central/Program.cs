using System.Text.Json;
using Jallavan.Central;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

var central = Central.FromEnvironment();
central.Factory.CreateSchema(); // does nothing when the schema is already there
// `provision ...` sets up a tenant for a POS and exits (Provisioning.cs); anything else starts the host.
if (args is ["provision", ..]) return await Provisioning.RunAsync(args[1..], central, Console.Out);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(central);
builder.Services.AddHttpClient(WebshopRoutes.Shop); // the tester webshop (MapWebshop.cs)
var app = builder.Build();

// A refusal by a service is answered { "code": "..." } with the status the POS maps.
app.Use(async (http, next) =>
{
    try { await next(http); }
    catch (Exception ex) when (!http.Response.HasStarted && Refusal(ex) is { } refusal)
    {
        http.Response.StatusCode = refusal.Status;
        await http.Response.WriteAsJsonAsync(new { code = refusal.Code });
    }
});

app.MapDevices(central);
app.MapSales(central);
app.MapCatalogue(central);
app.MapCustomers(central);
app.MapWebshop(central);
app.Run();
return 0;

static (int Status, string Code)? Refusal(Exception ex) => ex switch
{
    DbUpdateConcurrencyException => (409, "VERSION_CONFLICT"),
    SyncWriteContentionException => (503, ex.Message), // the POS retries it
    BadHttpRequestException or JsonException or FormatException or ArgumentException => (400, ex is ArgumentException { ParamName: null } ? ex.Message : "REQUEST_INVALID"),
    KeyNotFoundException => (404, ex.Message.EndsWith("_NOT_FOUND", StringComparison.Ordinal) ? ex.Message : "NOT_FOUND"),
    UnauthorizedAccessException => (403, ex.Message),
    InvalidOperationException when ex.Message.EndsWith("_NOT_FOUND", StringComparison.Ordinal) => (404, ex.Message),
    InvalidOperationException when ex.Message.Contains("CONFLICT") || ex.Message.Contains("STALE") => (409, ex.Message),
    InvalidOperationException => (422, ex.Message),
    _ => null
};

public partial class Program;
