namespace CynoVel;

using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

/// <summary>
/// The connection to the licence server: its address (the plug-in setting "RemoteEndpoint"), the
/// installed licence key and the short-lived access token that the remote services require. The
/// server alone decides whether a licence is valid; nothing here grants one.
/// </summary>
internal static class RemoteConnection
{
    private const string EndpointSetting = "RemoteEndpoint", LicenseSetting = "LicenseKey";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(3) })
    {
        Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 64 * 1024
    };
    /// <summary>
    /// One token request at a time, so parallel jobs share a token instead of each fetching one.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static (Uri Root, Grant Grant)? access;

    /// <summary>
    /// The server address with a trailing slash, so routes resolve below its path. Throws
    /// "auto.remote.unavailable" when unset.
    /// </summary>
    internal static Uri Endpoint => Root(Setting(EndpointSetting)) ?? throw new RemoteSeamException("auto.remote.unavailable");

    /// <summary>
    /// True when an endpoint is set and a licence key the server accepted is installed.
    /// </summary>
    internal static bool Configured => Root(Setting(EndpointSetting)) is not null && Setting(LicenseSetting).Length > 0;

    internal static string LicenseKey => Setting(LicenseSetting);

    /// <summary>
    /// Returns a bearer token for the remote services, asking the server for one when none is
    /// held or it expires within a minute. Throws "auto.remote.license" when the server refuses
    /// (no licence, or not a valid one) and "auto.remote.unavailable" when it cannot be reached.
    /// </summary>
    internal static async Task<string> Authorize(CancellationToken token)
    {
        Uri root = Endpoint;
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (access is { } held && held.Root == root && held.Grant.ExpiresAt - 60 > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return held.Grant.AccessToken;
            access = null;
            Grant grant = await RequestGrant(root, LicenseKey, token).ConfigureAwait(false);
            access = (root, grant);
            return grant.AccessToken;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Keeps key only after the server has issued a token for it. A refused key throws
    /// "auto.remote.license" and leaves the installed licence as it was.
    /// </summary>
    internal static async Task InstallLicense(string key, CancellationToken token)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0) throw new RemoteSeamException("auto.remote.license");
        Uri root = Endpoint;
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Grant grant = await RequestGrant(root, key, token).ConfigureAwait(false);
            LabPlugin.Instance?.Settings.SetString(LicenseSetting, key);
            access = (root, grant);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Drops token after the server answered 401 to it, so the next Authorize fetches a new one.
    /// A token that was already replaced is left alone.
    /// </summary>
    internal static async Task Invalidate(string? token)
    {
        if (token is null) return;
        await Gate.WaitAsync().ConfigureAwait(false);
        try { if (access?.Grant.AccessToken == token) access = null; }
        finally { Gate.Release(); }
    }

    private static Task<Grant> RequestGrant(Uri root, string key, CancellationToken token)
        => Post<Grant>(root, "v1/license/token", new { licenseKey = key }, null, Http, token);

    /// <summary>
    /// Posts body as JSON to the licence server and decodes the reply. 401 and 403 are licence
    /// refusals, 429 is busy, a network error or timeout is unavailable, anything else that is not
    /// a success or not valid JSON is a response error.
    /// </summary>
    internal static async Task<T> Post<T>(Uri root, string route, object body, string? bearer, HttpClient? http, CancellationToken token) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(root, route)) { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json)) };
        request.Content.Headers.ContentType = new("application/json");
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        try
        {
            using HttpResponseMessage response = await (http ?? Http).SendAsync(request, token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new RemoteSeamException("auto.remote.license");
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new RemoteSeamException("auto.remote.busy");
            if (!response.IsSuccessStatusCode) throw new RemoteSeamException("auto.remote.response");
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false), Json) ?? throw new RemoteSeamException("auto.remote.response");
        }
        catch (JsonException) { throw new RemoteSeamException("auto.remote.response"); }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !token.IsCancellationRequested)
        {
            throw new RemoteSeamException("auto.remote.unavailable");
        }
    }

    private static string Setting(string key) => LabPlugin.Instance?.Settings.GetString(key, "")?.Trim() ?? "";

    private static Uri? Root(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)) return null;
        return new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + "/", Query = "", Fragment = "" }.Uri;
    }

    /// <summary>
    /// ExpiresAt is in Unix seconds.
    /// </summary>
    private sealed record Grant(string AccessToken, long ExpiresAt);
}
