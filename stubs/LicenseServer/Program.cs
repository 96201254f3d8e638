// Stand-in for the licence and billing server (the real one is not part of this project). It
// listens on this machine's loopback only and never grants anything: every billing status is
// unpaid, a checkout never completes, and every licence key and token request is refused. The
// membrane and seam services have no stand-in; they are reached only with a token, which this
// server never issues.
// Port: the first argument, else LICENSE_SERVER_PORT, else 5087.
using System.Security.Cryptography;

int port = int.TryParse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LICENSE_SERVER_PORT"), out int p) ? p : 5087;
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// The plug-in's RemoteConnection maps 403 to its licence refusal ("auto.remote.license").
IResult Refused() => Results.Json(new { error = "license_refused" }, statusCode: StatusCodes.Status403Forbidden);

// Checkout (and a trial, which here always needs a card) hands out a session that stays pending.
IResult Checkout()
{
    string session = Guid.NewGuid().ToString("N");
    return Results.Json(new
    {
        mode = "checkout", provider = "stand-in", sessionId = session,
        pollToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        checkoutUrl = $"http://127.0.0.1:{port}/checkout/{session}",
        licenseKey = (string?)null, licenseId = (string?)null, daysRemaining = 0,
    });
}

app.MapPost("/v1/license/token", Refused);
app.MapPost("/v1/billing/portal", Refused);
app.MapPost("/v1/billing/status", () => Results.Json(new
{
    licenseId = "", plan = "none", status = "unpaid", email = "", expiresAt = 0L, daysRemaining = 0,
    trialDays = 0, trialRequireCard = true, stripeConfigured = false, canManageBilling = false,
}));
app.MapPost("/v1/billing/trial", Checkout);
app.MapPost("/v1/billing/checkout", Checkout);
app.MapPost("/v1/billing/checkout/convert", () => Results.Json(new { state = "pending", key = (string?)null }));
app.MapGet("/checkout/{session}", (string session) =>
    Results.Text($"Stand-in checkout {session}: no payment can be made here, and this checkout never completes.\n"));

Console.WriteLine($"Licence server stand-in listening on http://127.0.0.1:{port}/ (everything unpaid, every key refused)");
app.Run();
