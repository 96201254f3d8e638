namespace CynoVel;

using System.Diagnostics;
using System.Net.Http;

/// <summary>
/// Billing on the licence server: the licence status, trials, subscription checkouts and the
/// billing portal. A licence key reaches this machine only from the server, after a completed
/// checkout or trial, and is installed through RemoteConnection, which has the server confirm it.
/// </summary>
internal static class RemoteBillingClient
{
    internal static Task<LicenseStatusInfo> GetStatusAsync(CancellationToken token)
        => RemoteConnection.Post<LicenseStatusInfo>(RemoteConnection.Endpoint, "v1/billing/status",
            new { licenseKey = RemoteConnection.LicenseKey }, null, null, token);

    /// <summary>
    /// Mode "checkout" means the trial needs a card: the caller opens CheckoutUrl and polls. Any
    /// other mode started the trial at once, and its key is installed here.
    /// </summary>
    internal static async Task<CheckoutStartResult> StartTrialAsync(string email, CancellationToken token)
    {
        CheckoutStartResult start = await RemoteConnection.Post<CheckoutStartResult>(RemoteConnection.Endpoint, "v1/billing/trial",
            new { email }, null, null, token).ConfigureAwait(false);
        if (start.Mode == "checkout") return start;
        await RemoteConnection.InstallLicense(start.LicenseKey, token).ConfigureAwait(false);
        return start;
    }

    internal static Task<CheckoutStartResult> CreateSubscriptionCheckoutAsync(string email, CancellationToken token)
        => RemoteConnection.Post<CheckoutStartResult>(RemoteConnection.Endpoint, "v1/billing/checkout",
            new { email, licenseKey = RemoteConnection.LicenseKey }, null, null, token);

    /// <summary>
    /// Asks once whether the checkout session has produced a licence. State is "pending",
    /// "completed" (Key then holds the new licence key) or "payment_failed".
    /// </summary>
    internal static Task<CheckoutConversion> ConvertCheckoutAsync(string sessionId, string pollToken, HttpClient http, CancellationToken token)
        => RemoteConnection.Post<CheckoutConversion>(RemoteConnection.Endpoint, "v1/billing/checkout/convert", new { sessionId, pollToken }, null, http, token);

    /// <summary>
    /// Polls every 2 seconds for up to 15 minutes. Returns true once the checkout completed and
    /// its key is installed, false on a failed payment or when the time runs out. Errors of a
    /// single round are retried in the next.
    /// </summary>
    internal static async Task<bool> PollCheckoutCompletionAsync(string sessionId, string pollToken, CancellationToken stop)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromMinutes(15); await Task.Delay(TimeSpan.FromSeconds(2), stop).ConfigureAwait(false))
        {
            CheckoutConversion convert;
            try { convert = await ConvertCheckoutAsync(sessionId, pollToken, http, stop).ConfigureAwait(false); }
            catch (RemoteSeamException) { continue; }
            if (convert.State == "payment_failed") return false;
            if (convert.State != "completed" || string.IsNullOrEmpty(convert.Key)) continue;
            await RemoteConnection.InstallLicense(convert.Key, stop).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The portal manages an existing licence, so it needs a token for it.
    /// </summary>
    internal static async Task OpenBillingPortalAsync(CancellationToken token)
    {
        string bearer = await RemoteConnection.Authorize(token).ConfigureAwait(false);
        Portal portal = await RemoteConnection.Post<Portal>(RemoteConnection.Endpoint, "v1/billing/portal", new { }, bearer, null, token).ConfigureAwait(false);
        OpenBrowser(portal.Url);
    }

    /// <summary>
    /// Opens url in the default browser.
    /// </summary>
    internal static void OpenBrowser(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    internal sealed record CheckoutConversion(string State, string? Key);
    private sealed record Portal(string Url);
}
