using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Services.Logging;
using Nop.Services.Security;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine
{
    /// <summary>
    /// HTTP client for Elasticsearch / OpenSearch with endpoint resolution (multiple <c>ServerUrls</c>
    /// or Elastic Cloud <c>CloudId</c>), node failover, a single retry for idempotent calls and a
    /// shared circuit breaker for search and autocomplete requests.
    /// </summary>
    public class EngineClient : IEngineClient
    {
        #region Error strings

        /// <summary>
        /// Error surfaced on <see cref="EngineResponse.Error"/> when no server URL or CloudId is configured.
        /// </summary>
        public const string NotConfiguredError = "Engine connection is not configured";

        /// <summary>
        /// Error surfaced on <see cref="EngineResponse.Error"/> when an engine call is refused
        /// by the circuit breaker without reaching the network.
        /// </summary>
        public const string CircuitOpenError = "circuit open";

        #endregion

        #region Constants

        /// <summary>Default timeout for search calls.</summary>
        const int SearchTimeoutMs = 1500;

        /// <summary>Default timeout for autocomplete calls.</summary>
        const int AutocompleteTimeoutMs = 800;

        /// <summary>Default timeout for all other calls.</summary>
        const int BulkTimeoutMs = 30000;

        /// <summary>Timeout for the engine info requests.</summary>
        const int AdminTimeoutMs = 5000;

        const int HealthCheckTimeoutMs = 1000;

        const int GetInfoTimeoutMs = 2000;

        const int VisibilityWriteTimeoutMs = 500;

        const int IndexMetadataTimeoutMs = 1500;

        /// <summary>Minimum time between repeated advisories for the same key.</summary>
        const long AdvisoryThrottleMs = 60000L;

        /// <summary>Content type sent with every JSON body.</summary>
        const string JsonContentType = "application/json";

        #endregion

        #region Fields

        private readonly CircuitBreaker circuitBreaker;
        private readonly ElasticSearchSettings elasticSearchSettings;
        private readonly EngineConnectionPool connectionPool;
        private readonly MelveVo.Plugin.Search.Elastic.Logger.ZENDATRALogger zendatraLogger;
        private readonly IEncryptionService encryptionService;
        private readonly Nop.Services.Logging.ILogger nopLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="circuitBreaker">The process-wide circuit breaker.</param>
        /// <param name="settings">The engine settings.</param>
        /// <param name="connectionPool">The shared per-settings HTTP client pool.</param>
        /// <param name="zendatraLogger">The package logger (file).</param>
        /// <param name="encryptionService">The store's encryption service (decrypts stored secrets).</param>
        /// <param name="logger">The nop logger.</param>
        public EngineClient(
            CircuitBreaker circuitBreaker,
            ElasticSearchSettings settings,
            EngineConnectionPool connectionPool,
            MelveVo.Plugin.Search.Elastic.Logger.ZENDATRALogger zendatraLogger,
            IEncryptionService encryptionService,
            ILogger logger)
        {
            this.circuitBreaker = circuitBreaker;
            this.elasticSearchSettings = settings;
            this.connectionPool = connectionPool;
            this.zendatraLogger = zendatraLogger;
            this.encryptionService = encryptionService;
            nopLogger = logger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Whether a request of this kind consults the circuit breaker (and can therefore trip it).
        /// Search and autocomplete only.
        /// </summary>
        static bool IsBreakerProtected(EngineRequestKind kind)
        {
            return kind == EngineRequestKind.Search || kind == EngineRequestKind.Autocomplete;
        }

        private int resolveTimeoutMs(EngineRequestKind kind)
        {
            switch (kind)
            {
                case EngineRequestKind.Search:
                    return elasticSearchSettings.SearchTimeoutMs > 0
                        ? elasticSearchSettings.SearchTimeoutMs : SearchTimeoutMs;

                case EngineRequestKind.Autocomplete:
                    return elasticSearchSettings.AutocompleteTimeoutMs > 0
                        ? elasticSearchSettings.AutocompleteTimeoutMs : AutocompleteTimeoutMs;

                default:
                    return elasticSearchSettings.BulkTimeoutMs > 0
                        ? elasticSearchSettings.BulkTimeoutMs : BulkTimeoutMs;
            }
        }

        private EngineConnection getConnection()
        {
            return connectionPool.GetConnection(computeConnectionKey(elasticSearchSettings), buildOptions);
        }

        /// <summary>
        /// Hashes every field that shapes the connection; SHA-256 keeps secrets out of the key string.
        /// </summary>
        static string computeConnectionKey(ElasticSearchSettings settings)
        {
            var builder = new StringBuilder();
            appendSegment(builder, settings.ServerUrls);
            appendSegment(builder, settings.CloudId);
            appendSegment(builder, settings.AuthTypeId.ToString(CultureInfo.InvariantCulture));
            appendSegment(builder, settings.UserName);
            appendSegment(builder, settings.Password);
            appendSegment(builder, settings.ApiKey);
            appendSegment(builder, settings.CertificateFingerprint);
            appendSegment(builder, settings.CaCertificatePem);

            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        }

        private static void appendSegment(StringBuilder builder, string value)
        {
            if (value == null)
                value = string.Empty;

            builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(value).Append('|');
        }

        private EngineConnectionOptions buildOptions()
        {
            var options = new EngineConnectionOptions
            {
                CertificateFingerprint = elasticSearchSettings.CertificateFingerprint,
                CaCertificatePem = elasticSearchSettings.CaCertificatePem
            };

            if (!string.IsNullOrWhiteSpace(elasticSearchSettings.CloudId))
            {
                var cloudUri = ResolveCloudId(elasticSearchSettings.CloudId);
                if (cloudUri == null)
                {
                    options.Error = "ElasticSearch.ConnectionStatus.CloudIdUnparseable";
                    return options;
                }

                options.Nodes.Add(cloudUri);
            }
            else
            {
                foreach (var uri in ParseServerUrls(elasticSearchSettings.ServerUrls))
                    options.Nodes.Add(uri);

                if (options.Nodes.Count == 0)
                {
                    options.Error = "ElasticSearch.ConnectionStatus.NotConfigured";
                    return options;
                }
            }

            switch ((EngineAuthType)elasticSearchSettings.AuthTypeId)
            {
                case EngineAuthType.Basic:
                    if (string.IsNullOrWhiteSpace(elasticSearchSettings.UserName))
                    {
                        options.Error = "ElasticSearch.ConnectionStatus.CredentialsMissing";
                        return options;
                    }

                    var credentials = elasticSearchSettings.UserName.Trim() + ":"
                        + decryptStoredSecret(elasticSearchSettings.Password);
                    options.AuthorizationScheme = "Basic";
                    options.AuthorizationParameter = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                    break;

                case EngineAuthType.ApiKey:
                    var key = normalizeApiKey(decryptStoredSecret(elasticSearchSettings.ApiKey));
                    if (string.IsNullOrEmpty(key))
                    {
                        options.Error = "ElasticSearch.ConnectionStatus.ApiKeyMissing";
                        return options;
                    }

                    options.AuthorizationScheme = "ApiKey";
                    options.AuthorizationParameter = key.Contains(':')
                        ? Convert.ToBase64String(Encoding.UTF8.GetBytes(key)) : key;
                    break;
            }

            return options;
        }

        /// <summary>
        /// Best-effort decryption of a stored secret. An empty, failed or non-printable decrypt
        /// means the value was never encrypted, so the stored value is used as it is.
        /// </summary>
        private string decryptStoredSecret(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            try
            {
                var decrypted = encryptionService.DecryptText(value);
                if (!string.IsNullOrEmpty(decrypted) && isPrintable(decrypted))
                    return decrypted;
            }
            catch
            {
                // Not an encrypted value — use it as stored.
            }

            return value;
        }

        /// <summary>
        /// True when the decrypted text contains no control characters and no replacement characters.
        /// </summary>
        private static bool isPrintable(string value)
        {
            foreach (var c in value)
            {
                if ((char.IsControl(c) && !char.IsWhiteSpace(c)) || c == '\uFFFD')
                    return false;
            }

            return true;
        }

        private static string normalizeApiKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var key = value.Trim();
            if (key.StartsWith("ApiKey ", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(7);

            // Drop whitespace so a copy-pasted key with a stray space still connects.
            return new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Splits a trailing ":port" off <paramref name="value"/> and stores it in
        /// <paramref name="defaultPort"/>; false when the port is not a valid number.
        /// </summary>
        private static bool trySplitPort(ref string value, ref int defaultPort)
        {
            var colon = value.LastIndexOf(':');
            if (colon < 0)
                return true;

            if (!int.TryParse(value.Substring(colon + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var port) || port <= 0 || port > 65535)
                return false;

            defaultPort = port;
            value = value.Substring(0, colon);

            return true;
        }

        /// <summary>
        /// Builds the request message for one attempt against <paramref name="node"/>.
        /// </summary>
        private static HttpRequestMessage buildHttpRequest(
            HttpMethod method, Uri node, string relativePath, EngineRequest request)
        {
            var absolute = relativePath.Length == 0
                ? node
                : new Uri(node.AbsoluteUri + relativePath, UriKind.Absolute);

            var httpRequest = new HttpRequestMessage(method, absolute);
            if (request.Body != null && !method.Equals(HttpMethod.Head))
            {
                httpRequest.Content = new StringContent(
                    request.Body, Encoding.UTF8, normalizeContentType(request.ContentType));
            }

            return httpRequest;
        }

        /// <summary>
        /// Resolves the content type to send: the request's media type minus any parameters,
        /// falling back to <see cref="JsonContentType"/> when it is empty.
        /// </summary>
        private static string normalizeContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return JsonContentType;

            var semicolon = contentType.IndexOf(';');
            var mediaType = (semicolon >= 0 ? contentType.Substring(0, semicolon) : contentType).Trim();

            return mediaType.Length == 0 ? JsonContentType : mediaType;
        }

        /// <summary>
        /// 429, 502, 503 and 504 responses are retryable.
        /// </summary>
        private static bool isRetryableStatus(int statusCode)
        {
            return statusCode == 429
                || statusCode == 502
                || statusCode == 503
                || statusCode == 504;
        }

        /// <summary>
        /// Outcomes after which an idempotent request is retried on the next node.
        /// </summary>
        private static bool isRetryableOutcome(EngineInvocationOutcome outcome)
        {
            return outcome == EngineInvocationOutcome.ConnectionError
                || outcome == EngineInvocationOutcome.TransportError
                || outcome == EngineInvocationOutcome.Retryable;
        }

        /// <summary>
        /// True when the node itself could not be reached (name resolution, connect, TLS or proxy tunnel failure).
        /// </summary>
        private static bool isNodeUnreachable(HttpRequestException exception)
        {
            var error = exception.HttpRequestError;

            return error == HttpRequestError.NameResolutionError
                || error == HttpRequestError.ConnectionError
                || error == HttpRequestError.SecureConnectionError
                || error == HttpRequestError.ProxyTunnelError;
        }

        /// <summary>
        /// Reads the Retry-After hint of a response; zero when absent or already past.
        /// </summary>
        private static TimeSpan getRetryAfter(HttpResponseMessage httpResponse)
        {
            var retryAfter = httpResponse.Headers.RetryAfter;
            if (retryAfter == null)
                return TimeSpan.Zero;

            if (retryAfter.Delta.HasValue)
                return retryAfter.Delta.Value > TimeSpan.Zero ? retryAfter.Delta.Value : TimeSpan.Zero;

            if (retryAfter.Date.HasValue)
            {
                var wait = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Aggregate outcome of a request, reported to the breaker once per request.
        /// </summary>
        private enum EngineInvocationOutcome
        {
            /// <summary>The request succeeded.</summary>
            Success = 0,

            /// <summary>A non-retryable error response.</summary>
            Failure = 1,

            /// <summary>A retryable HTTP response (429/502/503/504).</summary>
            Retryable = 2,

            /// <summary>The node could not be reached; it is marked dead.</summary>
            ConnectionError = 3,

            /// <summary>Any other transport failure.</summary>
            TransportError = 4,

            /// <summary>The request exceeded its timeout.</summary>
            Timeout = 5,

            /// <summary>
            /// The caller aborted the request; it neither opens nor closes the circuit and is never retried.
            /// </summary>
            Cancelled = 6
        }

        /// <summary>
        /// Sends the request to the selected node and, for idempotent calls, retries once on the
        /// next node after a retryable outcome. Breaker-protected requests are gated by the
        /// circuit breaker and report their outcome to it.
        /// </summary>
        private async Task<EngineResponse> sendWithRetryAsync(
            EngineConnection connection,
            EngineRequest request,
            int timeoutMs,
            CancellationToken cancellationToken)
        {
            var breakerProtected = IsBreakerProtected(request.Kind);
            var method = request.Method ?? HttpMethod.Get;
            var path = (request.Path ?? string.Empty).TrimStart('/');

            if (breakerProtected && !circuitBreaker.AllowRequest())
            {
                if (elasticSearchSettings.showDebugInfo)
                    await zendatraLogger.LogMessageAsync($"[Engine {method.Method} {path}] refused: circuit breaker is open");

                return EngineResponse.Fail(CircuitOpenError, true);
            }

            var outcomeReported = false;
            try
            {
                var stopwatch = Stopwatch.StartNew();
                var outcome = EngineInvocationOutcome.Cancelled;
                EngineResponse response = null;

                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutSource.CancelAfter(timeoutMs);
                    var nodeIndex = connection.SelectNode();
                    var attempt = 1;

                    while (true)
                    {
                        var node = connection.Nodes[nodeIndex];
                        var attemptStartedMs = stopwatch.ElapsedMilliseconds;
                        var retryAfter = TimeSpan.Zero;

                        try
                        {
                            using (var httpRequest = buildHttpRequest(method, node, path, request))
                            using (var httpResponse = await connection.Client.SendAsync(
                                       httpRequest, HttpCompletionOption.ResponseContentRead, timeoutSource.Token))
                            {
                                var body = method == HttpMethod.Head
                                    ? null
                                    : await httpResponse.Content.ReadAsStringAsync(timeoutSource.Token);
                                var statusCode = (int)httpResponse.StatusCode;
                                connection.MarkNodeAlive(nodeIndex);

                                response = new EngineResponse
                                {
                                    StatusCode = statusCode,
                                    Body = body
                                };

                                if (response.IsSuccess)
                                {
                                    outcome = EngineInvocationOutcome.Success;
                                }
                                else
                                {
                                    response.Error = describeHttpError(statusCode, httpResponse.ReasonPhrase, body);
                                    if (isRetryableStatus(statusCode))
                                    {
                                        outcome = EngineInvocationOutcome.Retryable;
                                        retryAfter = getRetryAfter(httpResponse);
                                    }
                                    else
                                    {
                                        outcome = EngineInvocationOutcome.Failure;
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            outcome = EngineInvocationOutcome.Cancelled;
                            response = EngineResponse.Fail("Request cancelled", true);
                        }
                        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
                        {
                            outcome = EngineInvocationOutcome.Timeout;
                            response = EngineResponse.Fail($"Engine request timed out after {timeoutMs} ms", true);
                        }
                        catch (OperationCanceledException)
                        {
                            outcome = EngineInvocationOutcome.ConnectionError;
                            response = EngineResponse.Fail($"Connection to {node.Authority} timed out after {EngineConnectionPool.ConnectTimeoutSeconds} s", true);
                            connection.MarkNodeDead(nodeIndex);
                        }
                        catch (HttpRequestException ex)
                        {
                            var nodeUnreachable = isNodeUnreachable(ex);
                            outcome = nodeUnreachable
                                ? EngineInvocationOutcome.ConnectionError
                                : EngineInvocationOutcome.TransportError;
                            response = EngineResponse.Fail(describeException(ex, connection), true);

                            if (nodeUnreachable)
                                connection.MarkNodeDead(nodeIndex);
                        }
                        catch (IOException ex)
                        {
                            outcome = EngineInvocationOutcome.TransportError;
                            response = EngineResponse.Fail(describeException(ex, connection), true);
                        }

                        if (elasticSearchSettings.showDebugInfo)
                        {
                            await logAttemptAsync(method, path, node, attempt, request.Body, response,
                                stopwatch.ElapsedMilliseconds - attemptStartedMs);
                        }

                        if (attempt > 1 || !request.Idempotent || !isRetryableOutcome(outcome))
                            break;

                        var delayMs = Math.Min((long)retryAfter.TotalMilliseconds, 1000L);
                        if (breakerProtected)
                        {
                            // Protected calls keep half of their budget for the retry itself.
                            var remainingMs = timeoutMs / 2 - stopwatch.ElapsedMilliseconds;
                            if (remainingMs <= 0L)
                                break;

                            delayMs = Math.Min(delayMs, remainingMs);
                        }

                        if (delayMs > 0L)
                        {
                            try
                            {
                                await Task.Delay((int)delayMs, timeoutSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                    outcome = EngineInvocationOutcome.Cancelled;

                                break;
                            }
                        }

                        nodeIndex = connection.NextNode(nodeIndex);
                        attempt++;
                    }
                }

                response.ElapsedMs = stopwatch.ElapsedMilliseconds;

                if (breakerProtected)
                {
                    outcomeReported = true;
                    await reportOutcomeAsync(outcome, response, method, path);
                }

                return response;
            }
            finally
            {
                if (breakerProtected && !outcomeReported)
                    circuitBreaker.RecordCancelled();
            }
        }

        /// <summary>
        /// Applies one aggregate outcome to the breaker and raises throttled advisories for failures.
        /// </summary>
        private async Task reportOutcomeAsync(
            EngineInvocationOutcome outcome, EngineResponse response, HttpMethod method, string relativePath)
        {
            switch (outcome)
            {
                case EngineInvocationOutcome.Success:
                    circuitBreaker.RecordSuccess();
                    return;

                case EngineInvocationOutcome.Cancelled:
                    circuitBreaker.RecordCancelled();
                    return;
            }

            if (outcome == EngineInvocationOutcome.Failure && response.StatusCode < 500)
            {
                // A client error response still proves the engine is alive.
                circuitBreaker.RecordSuccess();
            }
            else
            {
                var wasOpen = circuitBreaker.IsOpen;
                circuitBreaker.RecordFailure();

                if (!wasOpen && circuitBreaker.IsOpen)
                {
                    await advisoryAsync("Engine.CircuitOpened", false,
                        $"Engine circuit opened for {CircuitBreaker.OpenSeconds} s after repeated failures: {response.Error}");
                }
            }

            string kind;
            if (outcome == EngineInvocationOutcome.Failure || outcome == EngineInvocationOutcome.Retryable)
                kind = "Engine.Http." + response.StatusCode.ToString(CultureInfo.InvariantCulture);
            else if (outcome == EngineInvocationOutcome.Timeout)
                kind = "Engine.Timeout";
            else
                kind = "Engine.Transport";

            await advisoryAsync(kind, outcome == EngineInvocationOutcome.Failure,
                $"Engine request {method.Method} {stripQuery(relativePath)} failed: {response.Error}");
        }

        /// <summary>
        /// Describes an error response: the engine's own error text when the body carries one,
        /// otherwise the status, reason phrase and the start of the body.
        /// </summary>
        private static string describeHttpError(int statusCode, string reasonPhrase, string body)
        {
            var engineError = extractErrorMessage(body);
            if (!string.IsNullOrEmpty(engineError))
                return truncate(engineError, 1500);

            var error = "HTTP " + statusCode.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(reasonPhrase))
                error = error + " " + reasonPhrase;

            if (!string.IsNullOrWhiteSpace(body))
                error = error + ": " + truncate(body.Trim(), 500);

            return error;
        }

        /// <summary>
        /// Reads the error text from a JSON error body, or null when there is none.
        /// </summary>
        private static string extractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{')
                return null;

            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return null;

                if (root.TryGetProperty("error", out var error))
                {
                    if (error.ValueKind == JsonValueKind.String)
                        return error.GetString();

                    if (error.ValueKind == JsonValueKind.Object)
                    {
                        var description = describeErrorObject(error);
                        if (error.TryGetProperty("root_cause", out var rootCause)
                            && rootCause.ValueKind == JsonValueKind.Array && rootCause.GetArrayLength() > 0)
                        {
                            var rootDescription = describeErrorObject(rootCause[0]);
                            if (string.IsNullOrEmpty(description))
                                description = rootDescription;
                            else if (!string.IsNullOrEmpty(rootDescription)
                                     && !string.Equals(rootDescription, description, StringComparison.Ordinal))
                                description = description + " (" + rootDescription + ")";
                        }

                        if (!string.IsNullOrEmpty(description))
                            return description;
                    }
                }

                var message = getString(root, "message") ?? getString(root, "reason");
                if (!string.IsNullOrEmpty(message))
                    return message;
            }
            catch (Exception)
            {
                // Not JSON — the caller falls back to the raw body.
            }

            return null;
        }

        private static string describeErrorObject(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return null;

            var type = getString(element, "type");
            var reason = getString(element, "reason");
            if (string.IsNullOrEmpty(type))
                return reason;

            return string.IsNullOrEmpty(reason) ? type : type + ": " + reason;
        }

        private static string getString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(propertyName, out var value)
                || value.ValueKind != JsonValueKind.String)
                return null;

            return value.GetString();
        }

        /// <summary>
        /// Describes a transport exception with up to three inner messages and, for TLS failures,
        /// the connection's last certificate error.
        /// </summary>
        private static string describeException(Exception exception, EngineConnection connection)
        {
            var description = new StringBuilder(exception.Message);
            var depth = 0;
            for (var inner = exception.InnerException; inner != null && depth < 3; inner = inner.InnerException, depth++)
            {
                if (!string.IsNullOrEmpty(inner.Message)
                    && description.ToString().IndexOf(inner.Message, StringComparison.Ordinal) < 0)
                    description.Append(' ').Append(inner.Message);
            }

            if (exception is HttpRequestException requestException
                && requestException.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                var certificateError = connection.LastCertificateError;
                if (!string.IsNullOrEmpty(certificateError))
                    description.Append(' ').Append(certificateError);
            }

            return truncate(description.ToString(), 1500);
        }

        private static string stripQuery(string path)
        {
            var question = path.IndexOf('?');

            return question < 0 ? path : path.Substring(0, question);
        }

        private static string truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength) + "…";
        }

        /// <summary>
        /// Logs one attempt: method, path, node authority, a retry marker, status, elapsed time,
        /// the error and the request/response bodies bounded to 2000 characters each.
        /// </summary>
        private async Task logAttemptAsync(
            HttpMethod method,
            string path,
            Uri node,
            int attempt,
            string requestBody,
            EngineResponse response,
            long elapsedMs)
        {
            var debug = new StringBuilder();
            debug.Append("[Engine ").Append(method.Method).Append(' ').Append(path)
                .Append(" ⇒ ").Append(node.Authority).Append(']');

            if (attempt > 1)
                debug.Append(" attempt=2");

            debug.Append(" status=")
                .Append(response.StatusCode > 0 ? response.StatusCode.ToString(CultureInfo.InvariantCulture) : "-")
                .Append(" elapsed=").Append(elapsedMs.ToString(CultureInfo.InvariantCulture)).Append(" ms");

            if (!string.IsNullOrEmpty(response.Error))
                debug.AppendLine().Append("  error: ").Append(response.Error);

            if (!string.IsNullOrEmpty(requestBody))
                debug.AppendLine().Append("  request: ").Append(truncate(requestBody, 2000));

            if (!string.IsNullOrEmpty(response.Body))
                debug.AppendLine().Append("  response: ").Append(truncate(response.Body, 2000));

            await zendatraLogger.LogMessageAsync(debug.ToString());
        }

        /// <summary>
        /// Writes <paramref name="message"/> to the nop log as an error or a warning, at most
        /// once per minute per <paramref name="kind"/>. Never throws.
        /// </summary>
        private async Task advisoryAsync(string kind, bool isError, string message)
        {
            if (!advisoryDue(kind))
                return;

            try
            {
                if (isError)
                    await nopLogger.ErrorAsync(message);
                else
                    await nopLogger.WarningAsync(message);
            }
            catch
            {
                // Advisories must never break a request.
            }
        }

        private static bool advisoryDue(string kind)
        {
            var now = Environment.TickCount64;
            if (advisoryThrottle.TryGetValue(kind, out var last))
                return now - last >= AdvisoryThrottleMs && advisoryThrottle.TryUpdate(kind, now, last);

            return advisoryThrottle.TryAdd(kind, now);
        }

        /// <summary>
        /// Parses the engine's root info response into an <see cref="EngineInfo"/>; the distribution
        /// is OpenSearch when the version's distribution field or the tagline says so.
        /// </summary>
        private static EngineInfo parseRootInfo(EngineResponse response)
        {
            var info = new EngineInfo { ElapsedMs = response.ElapsedMs };
            if (response.IsTransportError)
            {
                info.Message = "Engine unreachable — " + response.Error;
                return info;
            }

            info.Reachable = true;
            if (response.StatusCode == 401)
            {
                info.Message = "Authentication failed — " + response.Error;
                return info;
            }

            if (response.StatusCode == 403)
            {
                info.Message = "Access denied (check the user's cluster/index privileges) — " + response.Error;
                return info;
            }

            if (!response.IsSuccess)
            {
                info.Message = "Engine error — " + response.Error;
                return info;
            }

            try
            {
                using var document = JsonDocument.Parse(response.Body ?? string.Empty);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Object)
                {
                    info.Version = getString(version, "number");
                    info.BuildFlavor = getString(version, "build_flavor");
                    info.ClusterName = getString(root, "cluster_name");

                    var flavor = getString(version, "distribution");
                    var tagline = getString(root, "tagline") ?? string.Empty;
                    info.Distribution = (string.Equals(flavor, "opensearch", StringComparison.OrdinalIgnoreCase)
                        || tagline.IndexOf("opensearch", StringComparison.OrdinalIgnoreCase) >= 0)
                        ? EngineDistribution.OpenSearch
                        : EngineDistribution.Elasticsearch;

                    parseVersion(info);
                }
            }
            catch (Exception)
            {
                // Unparseable body — handled below as an unknown version.
            }

            if (string.IsNullOrEmpty(info.Version))
            {
                info.Distribution = EngineDistribution.Unknown;
                info.Message = "Engine version could not be determined.";
            }

            return info;
        }

        /// <summary>
        /// Splits "major.minor.patch" into numbers (leading digits only); both are zeroed first.
        /// </summary>
        private static void parseVersion(EngineInfo info)
        {
            info.Major = 0;
            info.Minor = 0;
            if (string.IsNullOrEmpty(info.Version))
                return;

            var parts = info.Version.Split('.');
            info.Major = readLeadingInt(parts[0]);
            if (parts.Length > 1)
                info.Minor = readLeadingInt(parts[1]);
        }

        private static int readLeadingInt(string value)
        {
            var result = 0;
            var trimmed = value.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                if (c < '0' || c > '9' || result > 100000)
                    break;

                result = (result * 10) + (c - '0');
            }

            return result;
        }

        /// <summary>
        /// Takes the first usable "nodes.*.version" as the engine version.
        /// </summary>
        private static void applyNodesVersion(EngineInfo info, EngineResponse response)
        {
            if (!response.IsSuccess || string.IsNullOrEmpty(response.Body))
                return;

            try
            {
                using var document = JsonDocument.Parse(response.Body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("nodes", out var nodes)
                    || nodes.ValueKind != JsonValueKind.Object)
                    return;

                foreach (var node in nodes.EnumerateObject())
                {
                    var version = getString(node.Value, "version");
                    if (!string.IsNullOrEmpty(version))
                    {
                        info.Version = version;
                        parseVersion(info);
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Keep the root GET's version.
            }
        }

        /// <summary>
        /// Classifies the engine as supported or not: OpenSearch 2.x and later, Elasticsearch 8.x
        /// and later (non-OSS builds).
        /// </summary>
        private static void applySupportClassification(EngineInfo info)
        {
            info.IsSupported = false;
            if (!info.Reachable || string.IsNullOrEmpty(info.Version))
                return;

            var cluster = string.IsNullOrEmpty(info.ClusterName)
                ? string.Empty : "; cluster \"" + info.ClusterName + "\"";

            if (info.Distribution == EngineDistribution.OpenSearch)
            {
                if (info.Major >= 2)
                {
                    info.IsSupported = true;
                    info.Message = "OpenSearch " + info.Version + cluster;
                }
                else if (info.Major == 7)
                {
                    info.Message = "OpenSearch 7.10.2+ security-plugin builds (version number 7.10.2 over an OpenSearch 1.x engine) are not supported — install OpenSearch 2.x, or use the Elasticsearch distribution (8.x).";
                }
                else
                {
                    info.Message = "OpenSearch " + info.Version + " is below the minimum supported version (2.0).";
                }
            }
            else if (string.Equals(info.BuildFlavor, "oss", System.StringComparison.OrdinalIgnoreCase))
            {
                info.Message = "Elasticsearch licences its OSS build under the Server Side Public License (SSPL), which the Android Open Source Project forbids distributing with the OS — check the licence obligations before connecting this plugin to an Elasticsearch OSS build.";
            }
            else if (info.Major < 8)
            {
                info.Message = "Elasticsearch " + info.Version + " is not supported — minimum is 8.0.";
            }
            else
            {
                info.IsSupported = true;
                info.Message = "Elasticsearch " + info.Version + cluster;
            }
        }

        /// <summary>
        /// Normalizes a manually configured URL set into base node URIs — http/https only,
        /// user info, query and fragment stripped, a trailing slash added, duplicates dropped.
        /// </summary>
        public static IList<Uri> ParseServerUrls(string serverUrls)
        {
            var result = new List<Uri>();
            if (string.IsNullOrWhiteSpace(serverUrls))
                return result;

            foreach (var raw in serverUrls.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
                    continue;

                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    continue;

                if (string.IsNullOrEmpty(uri.Host))
                    continue;

                var builder = new UriBuilder(uri)
                {
                    UserName = string.Empty,
                    Password = string.Empty,
                    Query = string.Empty,
                    Fragment = string.Empty
                };

                if (!builder.Path.EndsWith("/", StringComparison.Ordinal))
                    builder.Path += "/";

                var normalized = builder.Uri;
                if (!result.Contains(normalized))
                    result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Resolves an Elastic Cloud id (<c>deployment-name:BASE64</c> or bare Base64 of
        /// "host$es-id$kibana-id"; padding and base64url form are tolerated) into the deployment's
        /// Elasticsearch URI, or <c>null</c> when unparseable.
        /// </summary>
        public static Uri ResolveCloudId(string cloudId)
        {
            if (string.IsNullOrWhiteSpace(cloudId))
                return null;

            try
            {
                var raw = Uri.UnescapeDataString(cloudId.Trim());
                var colon = raw.LastIndexOf(':');
                var encoded = (colon >= 0 ? raw.Substring(colon + 1) : raw).Trim()
                    .Replace('-', '+').Replace('_', '/');

                if (encoded.Length == 0)
                    return null;

                switch (encoded.Length % 4)
                {
                    case 2:
                        encoded += "==";
                        break;

                    case 3:
                        encoded += "=";
                        break;
                }

                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split('$');
                if (parts.Length < 2)
                    return null;

                var serverHost = parts[0].Trim().TrimEnd('/');
                var esSegment = parts[1].Trim();

                var defaultPort = 443;
                if (!trySplitPort(ref serverHost, ref defaultPort)
                    || !trySplitPort(ref esSegment, ref defaultPort))
                    return null;

                if (serverHost.Length == 0 || esSegment.Length == 0)
                    return null;

                return Uri.TryCreate(
                    "https://" + esSegment + "." + serverHost
                    + (defaultPort == 443 ? string.Empty : ":" + defaultPort.ToString(CultureInfo.InvariantCulture))
                    + "/",
                    UriKind.Absolute, out var uri) ? uri : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Drops the cached HTTP clients and resets the circuit breaker so the next request starts
        /// fresh. Never throws.
        /// </summary>
        public void ResetConnection()
        {
            try
            {
                connectionPool.Reset();
                circuitBreaker.Reset();
            }
            catch
            {
                // Reset is best-effort, never a save error.
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Whether the breaker is currently refusing requests.
        /// </summary>
        public bool IsCircuitOpen => circuitBreaker.IsOpen;

        /// <summary>
        /// True when at least one server URL or a Cloud id is configured.
        /// </summary>
        public bool IsConfigured =>
            elasticSearchSettings != null
            && (!string.IsNullOrWhiteSpace(elasticSearchSettings.ServerUrls)
                || !string.IsNullOrWhiteSpace(elasticSearchSettings.CloudId));

        #endregion

        /// <summary>
        /// Lifetime of a cached successful engine info.
        /// </summary>
        private static readonly System.TimeSpan GetInfoSuccessTtl = System.TimeSpan.FromMinutes(5);

        /// <summary>Lifetime of a cached failed engine info, short so an outage recovers promptly.</summary>
        private static readonly System.TimeSpan GetInfoErrorTtl = System.TimeSpan.FromSeconds(30);

        /// <summary>
        /// Per-key tick count of the last emitted advisory.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> advisoryThrottle =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        #region IEngineClient

        /// <summary>
        /// Executes <paramref name="request"/> against the configured engine. Never throws — all
        /// failures surface on the returned <see cref="EngineResponse"/>.
        /// </summary>
        public async Task<EngineResponse> SendAsync(
            EngineRequest request,
            CancellationToken cancellationToken = default)
        {
            if (request == null)
                return EngineResponse.Fail("request must not be null", false);

            try
            {
                if (!IsConfigured)
                    return EngineResponse.Fail(NotConfiguredError, true);

                // Resolved per request, so saved settings take effect without a restart.
                var connection = getConnection();

                if (!string.IsNullOrEmpty(connection.Error))
                    return EngineResponse.Fail(connection.Error, true);

                return await sendWithRetryAsync(
                    connection, request, resolveTimeoutMs(request.Kind), cancellationToken);
            }
            catch (Exception ex)
            {
                if (elasticSearchSettings?.showDebugInfo ?? false)
                {
                    await zendatraLogger.LogMessageAsync(
                        $"[Engine {request.Method} {request.Path} unhandled]{Environment.NewLine}{ex}");
                }

                return EngineResponse.Fail("Engine request failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Probes the engine for its version, distribution and support status. Successes are cached
        /// for <see cref="GetInfoSuccessTtl"/>, failures for <see cref="GetInfoErrorTtl"/>.
        /// </summary>
        public async Task<EngineInfo> GetInfoAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!IsConfigured)
                    return new EngineInfo { Message = NotConfiguredError };

                var connection = getConnection();
                if (!string.IsNullOrEmpty(connection.Error))
                    return new EngineInfo { Message = connection.Error };

                if (!forceRefresh && connection.TryGetInfo(out var cached))
                    return cached;

                var probe = await sendWithRetryAsync(connection,
                    EngineRequest.Get(string.Empty, EngineRequestKind.Admin), AdminTimeoutMs, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    // Not cached: a cancelled probe says nothing about the engine.
                    return new EngineInfo { Message = "Caller cancelled", ElapsedMs = probe.ElapsedMs };
                }

                var info = parseRootInfo(probe);
                if (info.Distribution == EngineDistribution.OpenSearch && info.Major == 7)
                {
                    var nodes = await sendWithRetryAsync(connection,
                        EngineRequest.Get("_nodes/_all/version", EngineRequestKind.Admin), AdminTimeoutMs, cancellationToken);
                    applyNodesVersion(info, nodes);
                    info.ElapsedMs += nodes.ElapsedMs;
                }

                applySupportClassification(info);
                connection.SetInfo(info, info.Reachable && info.Major > 0 ? GetInfoSuccessTtl : GetInfoErrorTtl);

                if (elasticSearchSettings.showDebugInfo)
                {
                    await zendatraLogger.LogMessageAsync(
                        $"[Engine info] {info.Message} supported={info.IsSupported} elapsed={info.ElapsedMs} ms");
                }

                return info;
            }
            catch (Exception ex)
            {
                return new EngineInfo { Message = "Engine probe failed: " + ex.Message };
            }
        }

        #endregion
    }
}
