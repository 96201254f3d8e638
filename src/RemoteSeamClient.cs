/*
 * Sends locally computed seam candidates, or a region graph description, to a remote job service
 * and returns either a reordering of those candidates or a set of partitions. Both paths go
 * through Execute, which posts an envelope carrying the operation name and contract version, then
 * polls the job every 500 ms while it is queued or running, checking each reply's id, operation
 * and version. Each request passes through SendAuthorized, which fetches a bearer token first and
 * re-authorizes once on a 401, and then through Send, which retries timeouts and gateway errors.
 * Failures surface as RemoteSeamException with a message key.
 */
namespace CynoVel;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class RemoteSeamClient
{
    /// <summary>
    /// Job replies must echo these names back, since Validate compares them with the operation that
    /// was sent.
    /// </summary>
    private const string Operation = "seam-plan.preview";
    private const string RegionOperation = "seam-regions.preview";
    private const int ContractVersion = 1;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so RankedIds binds to
    /// rankedIds and Choice serializes as id, pieces and seamLengthMm.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The 5-second timeout applies to each attempt. When it expires, HttpClient throws
    /// OperationCanceledException with the caller's token still uncancelled, and Send treats that
    /// as a retryable failure.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 64 * 1024
    };
    private readonly Uri endpoint;
    private readonly Configuration configuration;
    /// <summary>
    /// Holds the latest access token. Authorize replaces it before every request, and it is cleared
    /// after a 401.
    /// </summary>
    private Activation? active;

    internal bool RegionPlanning => configuration.RegionPlanning;
    private RemoteSeamClient(Uri endpoint, Configuration configuration) => (this.endpoint, this.configuration) = (endpoint, configuration);

    internal static RemoteSeamClient FromPreviewConfiguration()
        => new(RemoteConnection.Endpoint, new Configuration(Endpoint: RemoteConnection.Endpoint.AbsoluteUri, LicenseKey: "", Guid.Empty, RegionPlanning: true));

    internal async Task Authorize(CancellationToken token)
        => active = new Activation(await RemoteConnection.Authorize(token).ConfigureAwait(false), long.MaxValue);

    internal async Task<AutoSeamResults> Rank(AutoSeamResults local, CancellationToken token)
    {
        if (local.Candidates.Length == 0) return local;
        // Ids follow local order, so three candidates become candidate-1, candidate-2 and
        // candidate-3. The service sees only the piece count and seam length of each.
        Choice[] choices = [.. local.Candidates.Select((candidate, i) => new Choice($"candidate-{i + 1}", candidate.Count, candidate.SeamLength))];
        Dictionary<string, AutoSeamCandidate> byId = choices.Select((choice, i) => KeyValuePair.Create(choice.Id, local.Candidates[i])).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        Ranking ranking = await Execute<Ranking>(Operation, new { candidates = choices }, token);
        // The reply must be a permutation of the sent ids. For example,
        // ["candidate-1","candidate-1","candidate-2"] passes the length check, but its set lacks
        // candidate-3, so it is rejected.
        if (ranking.RankedIds is null || ranking.RankedIds.Length != byId.Count || !new HashSet<string>(ranking.RankedIds, StringComparer.Ordinal).SetEquals(byId.Keys)) throw new RemoteSeamException("auto.remote.response");
        return local with { Candidates = [.. ranking.RankedIds.Select(candidate => byId[candidate])] };
    }

    internal async Task<int[][][]> Group(CadRegionGraph graph, CancellationToken token)
    {
        // Malformed description JSON throws JsonException here, before any request is sent.
        var payload = JsonSerializer.Deserialize<JsonElement>(graph.Description, Json);
        Grouping grouping = await Execute<Grouping>(RegionOperation, payload, token);
        // Only the outer partition count is checked, and it must be at most three.
        if (grouping.Partitions is null || grouping.Partitions.Length > 3) throw new RemoteSeamException("auto.remote.response");
        return grouping.Partitions;
    }

    private async Task<T> Execute<T>(string operation, object payload, CancellationToken token) where T : class
    {
        // The POST carries this key on every retry inside Send. Polling requests carry no key.
        string key = Guid.NewGuid().ToString("D");
        byte[] body = Encode(new { operation, contractVersion = ContractVersion, payload });
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This deadline covers the POST and all polling: 25 s for regions and 65 s for ranking.
        // Because the source is linked, caller cancellation also trips it.
        limit.CancelAfter(TimeSpan.FromSeconds(operation == RegionOperation ? 25 : 65));
        // The id stays null until the first reply validates, so a timeout before that point sends
        // no DELETE.
        string? id = null;
        try
        {
            using HttpResponseMessage accepted = await SendAuthorized(HttpMethod.Post, "v1/jobs", body, key, limit.Token);
            Job<T> job = await Decode<Job<T>>(accepted, limit.Token); Validate(job, operation, null); id = job.Id;
            // Any status other than queued or running ends the loop. An unknown status then fails
            // the succeeded check below.
            while (job.Status is "queued" or "running")
            {
                await Task.Delay(500, limit.Token);
                using HttpResponseMessage status = await SendAuthorized(HttpMethod.Get, "v1/jobs/" + id, null, null, limit.Token);
                job = await Decode<Job<T>>(status, limit.Token); Validate(job, operation, id);
            }
            if (job.Status is "failed" or "cancelled") throw new RemoteSeamException("auto.remote.job");
            return job.Status == "succeeded" && job.Result is not null ? job.Result : throw new RemoteSeamException("auto.remote.response");
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested)
        {
            // The DELETE is fire-and-forget and runs under its own 2-second limit with the current
            // token.
            if (id is not null) _ = TryCancel(id, active?.AccessToken);
            // Caller cancellation is rethrown unchanged, while expiry of the internal deadline
            // becomes a timeout error.
            if (token.IsCancellationRequested) throw;
            throw new RemoteSeamException("auto.remote.timeout");
        }
    }

    private static void Validate<T>(Job<T>? job, string operation, string? expectedId)
    {
        // The id must be a 32-hex-digit "N"-format Guid. Because && binds tighter than ||, the id
        // comparison applies only while polling, when expectedId is set.
        if (job is null || !Guid.TryParseExact(job.Id, "N", out Guid guid) || guid == Guid.Empty || job.Operation != operation || job.ContractVersion != ContractVersion || expectedId is not null && job.Id != expectedId)
            throw new RemoteSeamException("auto.remote.response");
    }

    private async Task<HttpResponseMessage> SendAuthorized(HttpMethod method, string route, byte[]? body, string? key, CancellationToken token)
    {
        // A token is requested for every request, not just the first.
        await Authorize(token);
        HttpResponseMessage response = await Send(method, route, body, key, active!.AccessToken, retry: true, token);
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
        // The rejected token is invalidated and replaced, and the request is retried exactly once.
        // A second 401 becomes a license error.
        response.Dispose(); await RemoteConnection.Invalidate(active?.AccessToken).ConfigureAwait(false); active = null; await Authorize(token);
        response = await Send(method, route, body, key, active!.AccessToken, retry: true, token);
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
        response.Dispose(); throw new RemoteSeamException("auto.remote.license");
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string route, byte[]? body, string? key, string bearer, bool retry, CancellationToken token)
    {
        // With retry, there are up to three attempts, waiting 350 ms before the second and 700 ms
        // before the third.
        for (int attempt = 0, attempts = retry ? 3 : 1; attempt < attempts; attempt++)
        {
            if (attempt > 0) await Task.Delay(attempt * 350, token);
            // A new message is built for each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(method, new Uri(endpoint, route));
            if (body is not null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new("application/json"); }
            if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer); if (key is not null) request.Headers.Add("Idempotency-Key", key);
            try
            {
                HttpResponseMessage response = await Http.SendAsync(request, token);
                // Only 408 and 502–504 are retried. Every other status, including 500 and 401,
                // goes back to the caller.
                if (response.StatusCode is not (HttpStatusCode.RequestTimeout or >= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout)) return response;
                response.Dispose();
            }
            catch (HttpRequestException) { token.ThrowIfCancellationRequested(); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        // Once attempts run out, caller cancellation takes precedence over the unavailable error.
        token.ThrowIfCancellationRequested(); throw new RemoteSeamException("auto.remote.unavailable");
    }

    private async Task TryCancel(string id, string? bearer)
    {
        if (bearer is null) return;
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // A single attempt is made, and its status code and any failures are ignored.
        try { using HttpResponseMessage response = await Send(HttpMethod.Delete, "v1/jobs/" + id, null, null, bearer, retry: false, limit.Token); }
        catch (Exception ex) when (ex is RemoteSeamException or OperationCanceledException) { }
    }

    private static byte[] Encode<T>(T body) => JsonSerializer.SerializeToUtf8Bytes(body, Json);
    private static bool SecretFormat(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);
    private static async Task<T> Decode<T>(HttpResponseMessage response, CancellationToken token)
    {
        // 429 is checked first so it maps to busy rather than the generic response error.
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new RemoteSeamException("auto.remote.busy");
        if (!response.IsSuccessStatusCode) throw new RemoteSeamException("auto.remote.response");
        // A literal JSON null deserializes to null and is also reported as a response error.
        try { return JsonSerializer.Deserialize<T>(await response.Content.ReadAsByteArrayAsync(token), Json) ?? throw new RemoteSeamException("auto.remote.response"); }
        catch (JsonException) { throw new RemoteSeamException("auto.remote.response"); }
    }
    private sealed record Job<T>(string Id, string Operation, int ContractVersion, string Status, T? Result);
    private sealed record Configuration(string Endpoint, string LicenseKey, Guid InstallationId, bool RegionPlanning = false);
    private sealed record Activation(string AccessToken, long ExpiresAt);
    private sealed record Choice(string Id, int Pieces, double SeamLengthMm);
    private sealed record Ranking(string[] RankedIds);
    private sealed record Grouping(int[][][] Partitions);
}
