using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using CynoVel.Contracts;
namespace CynoVel {
    internal static partial class RemoteMembrane {
        /// <summary>
        /// Sends one authorized request to the membrane service and decodes the reply as T. A 401
        /// drops the token and retries once with a new one; a second 401 is a licence error. A 503
        /// means the server is being updated: the queue observers get -1 and the request is sent
        /// again once the server accepts jobs. A 429 is busy, any other failure status is a
        /// response error, an unreadable body an invalid result, and a lost connection NoServer.
        /// </summary>
        private static async Task<T> Exchange<T>(Uri root, string route, HttpMethod method, byte[] body, CancellationToken stop) where T : class {
            for (bool renewed = false; ; ) {
                string bearer = await RemoteConnection.Authorize(stop).ConfigureAwait(false);
                using var request = new HttpRequestMessage(method, new Uri(root, route));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (body != null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
                try {
                    using HttpResponseMessage reply = await Client.SendAsync(request, stop).ConfigureAwait(false);
                    if (reply.StatusCode == HttpStatusCode.Unauthorized) {
                        await RemoteConnection.Invalidate(bearer).ConfigureAwait(false);
                        if (renewed) throw new RemoteSeamException("auto.remote.license");
                        renewed = true; continue;
                    }
                    if (reply.StatusCode == HttpStatusCode.ServiceUnavailable) {
                        RemoteCalculation.NotifyQueue(-1); await WaitForUpdate(root, stop).ConfigureAwait(false); continue;
                    }
                    if (reply.StatusCode == HttpStatusCode.TooManyRequests) throw new RemoteSeamException("auto.remote.busy");
                    if (!reply.IsSuccessStatusCode) throw new RemoteSeamException("auto.remote.response");
                    return JsonSerializer.Deserialize<T>(await reply.Content.ReadAsByteArrayAsync(stop).ConfigureAwait(false), MembraneWire.Json) ?? throw InvalidResponse();
                } catch (JsonException) { throw InvalidResponse(); } catch (Exception ex) when (ex is HttpRequestException or IOException && !stop.IsCancellationRequested) { throw new RemoteMembraneException("ERR_UNAVAILABLE", NoServer); }
            }
        }
    }
}
