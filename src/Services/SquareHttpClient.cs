using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using Newtonsoft.Json;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Represents the plugin's client of the Square REST API
    /// </summary>
    public class SquareHttpClient
    {
        #region Fields

        private static readonly Regex _secretPropertyRegex = new("(\"(?:access_token|refresh_token|signature_key)\"\\s*:\\s*\")[^\"]*(\")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _bearerRegex = new(@"(Bearer\s+)[^\s""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        protected readonly HttpClient _httpClient;
        protected readonly ISettingService _settingService;

        #endregion

        #region Ctor

        public SquareHttpClient(HttpClient httpClient, ISettingService settingService)
        {
            //timeouts are set per request (image uploads and event sends wait differently)
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            _httpClient = httpClient;
            _settingService = settingService;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the JSON settings used for every Square request and response: nulls are left out, and timestamps stay strings
        /// </summary>
        public static JsonSerializerSettings SerializerSettings { get; } = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };

        #endregion

        #region Utilities

        /// <summary>
        /// Sends a request with retries on 429, 5xx and transport errors
        /// </summary>
        /// <param name="createRequest">Creates a fresh request message for each attempt</param>
        /// <param name="timeout">Timeout of one attempt</param>
        /// <param name="attempts">Maximum number of attempts</param>
        /// <returns>The buffered response (null on a transport error), the transport error and the duration of the last attempt</returns>
        protected virtual async Task<(HttpResponseMessage response, string error, int durationMs)> SendWithRetriesAsync(
            Func<HttpRequestMessage> createRequest, TimeSpan timeout, int attempts)
        {
            for (var attempt = 1; ; attempt++)
            {
                HttpResponseMessage response = null;
                string error = null;
                var stopwatch = Stopwatch.StartNew();

                using (var request = createRequest())
                using (var cancellation = new CancellationTokenSource(timeout))
                {
                    try
                    {
                        //the default completion option reads the whole body within the timeout
                        response = await _httpClient.SendAsync(request, cancellation.Token);
                    }
                    catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
                    {
                        error = exception is OperationCanceledException
                            ? $"The request timed out after {timeout.TotalSeconds:0} s"
                            : exception.Message;
                    }
                }

                var durationMs = (int)stopwatch.ElapsedMilliseconds;
                var retryable = response == null || response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500;

                if (!retryable || attempt >= attempts)
                    return (response, error, durationMs);

                //wait as Square asks, else back off exponentially (1 s, 2 s, 4 s ...)
                var delay = response?.Headers.RetryAfter?.Delta
                    ?? (response?.Headers.RetryAfter?.Date is DateTimeOffset date ? (TimeSpan?)(date - DateTimeOffset.UtcNow) : null)
                    ?? TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                if (delay > SquarePOSSyncDefaults.MaxRetryDelay)
                    delay = SquarePOSSyncDefaults.MaxRetryDelay;

                response?.Dispose();

                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
            }
        }

        /// <summary>
        /// Sends a Square API request and reads its response
        /// </summary>
        /// <typeparam name="TResult">Response type</typeparam>
        /// <param name="method">HTTP method</param>
        /// <param name="path">Path and query of the endpoint</param>
        /// <param name="requestBody">Request body as logged</param>
        /// <param name="createContent">Creates the request content for each attempt; null for none</param>
        /// <param name="timeout">Timeout of one attempt; null for the default</param>
        /// <param name="attempts">Maximum number of attempts; 0 for the default</param>
        /// <returns>The Square response</returns>
        protected virtual async Task<SquareResponse<TResult>> SendAsync<TResult>(HttpMethod method, string path, string requestBody,
            Func<HttpContent> createContent, TimeSpan? timeout = null, int attempts = 0) where TResult : SquareErrorResponse
        {
            var settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();
            var url = (settings.UseSandbox ? SquarePOSSyncDefaults.SandboxHost : SquarePOSSyncDefaults.ProductionHost) + path;

            var result = new SquareResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = requestBody
            };

            var (response, error, durationMs) = await SendWithRetriesAsync(() =>
            {
                var request = new HttpRequestMessage(method, url) { Content = createContent?.Invoke() };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);
                request.Headers.TryAddWithoutValidation("Square-Version", SquarePOSSyncDefaults.ApiVersion);
                request.Headers.TryAddWithoutValidation("User-Agent", SquarePOSSyncDefaults.UserAgent);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                return request;
            }, timeout ?? TimeSpan.FromSeconds(SquarePOSSyncDefaults.RequestTimeoutSeconds),
                attempts > 0 ? attempts : SquarePOSSyncDefaults.MaxAttemptsPerRequest);

            result.DurationMs = durationMs;

            if (response == null)
            {
                result.IsTransportError = true;
                result.Error = error;

                return result;
            }

            string reason, readError = null;
            using (response)
            {
                result.StatusCode = (int)response.StatusCode;
                result.Body = await response.Content.ReadAsStringAsync();
                reason = response.ReasonPhrase;
            }

            try
            {
                result.Data = string.IsNullOrWhiteSpace(result.Body)
                    ? null
                    : JsonConvert.DeserializeObject<TResult>(result.Body, SerializerSettings);
            }
            catch (JsonException exception)
            {
                //a gateway may answer with a page instead of JSON
                readError = "The Square response could not be read: " + exception.Message;
            }

            result.Errors = result.Data?.Errors ?? new List<SquareError>();

            var firstError = result.Errors.FirstOrDefault();
            result.ErrorCode = firstError?.Code;
            result.IsSuccess = result.StatusCode is >= 200 and < 300 && !result.Errors.Any() && readError == null;

            if (!result.IsSuccess)
                result.Error = firstError != null
                    ? string.IsNullOrEmpty(firstError.Detail) ? firstError.Code : $"{firstError.Detail} ({firstError.Code})"
                    : readError != null && result.StatusCode < 300 ? readError : $"HTTP {result.StatusCode} {reason}";

            var codes = result.Errors.Select(item => item.Code).ToList();
            result.RateLimited = result.StatusCode == (int)HttpStatusCode.TooManyRequests || codes.Contains(SquarePOSSyncDefaults.RateLimitedCode);
            result.ReauthorizationRequired = result.StatusCode == (int)HttpStatusCode.Unauthorized ||
                codes.Any(code => SquarePOSSyncDefaults.TokenErrorCodes.Contains(code) || code == SquarePOSSyncDefaults.ScopeErrorCode);
            result.VersionConflict = codes.Any(code => SquarePOSSyncDefaults.VersionConflictCodes.Contains(code));

            return result;
        }

        /// <summary>
        /// Posts a JSON request to a Square API endpoint
        /// </summary>
        protected virtual Task<SquareResponse<TResult>> PostAsync<TResult>(string path, object request,
            TimeSpan? timeout = null, int attempts = 0) where TResult : SquareErrorResponse
        {
            var json = JsonConvert.SerializeObject(request, SerializerSettings);

            return SendAsync<TResult>(HttpMethod.Post, path, json,
                () => new StringContent(json, Encoding.UTF8, "application/json"), timeout, attempts);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a new idempotency key
        /// </summary>
        public static string NewIdempotencyKey()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Formats a UTC date as an RFC 3339 timestamp (a date of unspecified kind is taken as UTC)
        /// </summary>
        public static string ToRfc3339(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses an RFC 3339 timestamp to a UTC date
        /// </summary>
        /// <returns>The UTC date; null when the value is empty or not a timestamp</returns>
        public static DateTime? ParseRfc3339(string value)
        {
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result)
                ? result.UtcDateTime
                : null;
        }

        /// <summary>
        /// Checks a webhook signature as Square signs: Base64 of HMAC-SHA256 over the notification URL and the body
        /// </summary>
        /// <param name="body">Request body</param>
        /// <param name="signature">Value of the signature header</param>
        /// <param name="key">Signature key of the subscription</param>
        /// <param name="url">Notification URL as registered</param>
        public static bool IsValidWebhookSignature(string body, string signature, string key, string url)
        {
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(key))
                return false;

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes((url ?? string.Empty) + (body ?? string.Empty))));

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature.Trim()));
        }

        /// <summary>
        /// Masks a token or a signature for the log, keeping only its first and last four characters
        /// </summary>
        public static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token))
                return string.Empty;

            return token.Length <= 12 ? new string('*', token.Length) : $"{token[..4]}...{token[^4..]}";
        }

        /// <summary>
        /// Hides access tokens and signature keys in a logged body
        /// </summary>
        public static string RedactSecrets(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            text = _secretPropertyRegex.Replace(text, "$1***$2");

            return _bearerRegex.Replace(text, "$1***");
        }

        /// <summary>
        /// Lists the locations of the merchant
        /// </summary>
        public virtual Task<SquareResponse<ListLocationsResponse>> ListLocationsAsync()
        {
            return SendAsync<ListLocationsResponse>(HttpMethod.Get, SquarePOSSyncDefaults.LocationsPath, null, null);
        }

        /// <summary>
        /// Lists catalog objects of the given types, one page
        /// </summary>
        /// <param name="types">Comma-separated object types</param>
        /// <param name="cursor">Cursor of the page; null for the first</param>
        public virtual Task<SquareResponse<ListCatalogResponse>> ListCatalogAsync(string types, string cursor)
        {
            var path = $"{SquarePOSSyncDefaults.CatalogListPath}?types={Uri.EscapeDataString(types ?? string.Empty)}";
            if (!string.IsNullOrEmpty(cursor))
                path += "&cursor=" + Uri.EscapeDataString(cursor);

            return SendAsync<ListCatalogResponse>(HttpMethod.Get, path, null, null);
        }

        /// <summary>
        /// Searches catalog objects
        /// </summary>
        public virtual Task<SquareResponse<SearchCatalogObjectsResponse>> SearchCatalogObjectsAsync(SearchCatalogObjectsRequest request)
        {
            return PostAsync<SearchCatalogObjectsResponse>(SquarePOSSyncDefaults.CatalogSearchPath, request);
        }

        /// <summary>
        /// Retrieves catalog objects by id
        /// </summary>
        /// <param name="ids">Object ids</param>
        /// <param name="includeRelatedObjects">Whether to return the related objects (items of variations, categories, images)</param>
        public virtual Task<SquareResponse<BatchRetrieveCatalogObjectsResponse>> BatchRetrieveCatalogObjectsAsync(List<string> ids, bool includeRelatedObjects)
        {
            return PostAsync<BatchRetrieveCatalogObjectsResponse>(SquarePOSSyncDefaults.CatalogBatchRetrievePath,
                new BatchRetrieveCatalogObjectsRequest { ObjectIds = ids, IncludeRelatedObjects = includeRelatedObjects });
        }

        /// <summary>
        /// Creates or updates catalog objects
        /// </summary>
        public virtual Task<SquareResponse<BatchUpsertCatalogObjectsResponse>> BatchUpsertCatalogObjectsAsync(BatchUpsertCatalogObjectsRequest request)
        {
            return PostAsync<BatchUpsertCatalogObjectsResponse>(SquarePOSSyncDefaults.CatalogBatchUpsertPath, request);
        }

        /// <summary>
        /// Uploads an image and creates its catalog image object (multipart request)
        /// </summary>
        /// <param name="request">Image request</param>
        /// <param name="data">Image bytes</param>
        /// <param name="fileName">File name</param>
        /// <param name="mimeType">MIME type</param>
        public virtual Task<SquareResponse<CreateCatalogImageResponse>> CreateCatalogImageAsync(CreateCatalogImageRequest request,
            byte[] data, string fileName, string mimeType)
        {
            var json = JsonConvert.SerializeObject(request, SerializerSettings);

            return SendAsync<CreateCatalogImageResponse>(HttpMethod.Post, SquarePOSSyncDefaults.CatalogImagesPath,
                $"{json}{Environment.NewLine}[image_file: {fileName}, {mimeType}, {data.Length} bytes]",
                () =>
                {
                    var requestPart = new StringContent(json, Encoding.UTF8, "application/json");
                    var imagePart = new ByteArrayContent(data);
                    imagePart.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(mimeType) ? "image/jpeg" : mimeType);

                    return new MultipartFormDataContent
                    {
                        { requestPart, "request" },
                        { imagePart, "image_file", string.IsNullOrEmpty(fileName) ? "image" : fileName }
                    };
                }, TimeSpan.FromSeconds(SquarePOSSyncDefaults.ImageUploadTimeoutSeconds));
        }

        /// <summary>
        /// Retrieves inventory counts
        /// </summary>
        public virtual Task<SquareResponse<BatchRetrieveInventoryCountsResponse>> BatchRetrieveInventoryCountsAsync(BatchRetrieveInventoryCountsRequest request)
        {
            return PostAsync<BatchRetrieveInventoryCountsResponse>(SquarePOSSyncDefaults.InventoryBatchRetrieveCountsPath, request);
        }

        /// <summary>
        /// Applies inventory changes (physical counts and adjustments)
        /// </summary>
        /// <param name="request">Changes</param>
        /// <param name="timeout">Timeout of one attempt; null for the default</param>
        /// <param name="attempts">Maximum number of attempts; 0 for the default</param>
        public virtual Task<SquareResponse<BatchChangeInventoryResponse>> BatchChangeInventoryAsync(BatchChangeInventoryRequest request,
            TimeSpan? timeout, int attempts)
        {
            return PostAsync<BatchChangeInventoryResponse>(SquarePOSSyncDefaults.InventoryBatchChangePath, request, timeout, attempts);
        }

        /// <summary>
        /// Lists the webhook subscriptions, one page
        /// </summary>
        /// <param name="cursor">Cursor of the page; null for the first</param>
        public virtual Task<SquareResponse<ListWebhookSubscriptionsResponse>> ListWebhookSubscriptionsAsync(string cursor)
        {
            var path = SquarePOSSyncDefaults.WebhookSubscriptionsPath;
            if (!string.IsNullOrEmpty(cursor))
                path += "?cursor=" + Uri.EscapeDataString(cursor);

            return SendAsync<ListWebhookSubscriptionsResponse>(HttpMethod.Get, path, null, null);
        }

        /// <summary>
        /// Creates a webhook subscription; Square returns it with its signature key
        /// </summary>
        public virtual Task<SquareResponse<WebhookSubscriptionResponse>> CreateWebhookSubscriptionAsync(CreateWebhookSubscriptionRequest request)
        {
            return PostAsync<WebhookSubscriptionResponse>(SquarePOSSyncDefaults.WebhookSubscriptionsPath, request);
        }

        /// <summary>
        /// Deletes a webhook subscription
        /// </summary>
        /// <param name="id">Subscription id</param>
        public virtual Task<SquareResponse<SquareErrorResponse>> DeleteWebhookSubscriptionAsync(string id)
        {
            return SendAsync<SquareErrorResponse>(HttpMethod.Delete,
                $"{SquarePOSSyncDefaults.WebhookSubscriptionsPath}/{Uri.EscapeDataString(id ?? string.Empty)}", null, null);
        }

        /// <summary>
        /// Downloads a catalog image (the URL is public: no credentials are sent)
        /// </summary>
        /// <param name="url">Image URL</param>
        /// <returns>The bytes and MIME type, or the error</returns>
        public virtual async Task<(byte[] data, string mimeType, string error)> DownloadAsync(string url)
        {
            var (response, error, _) = await SendWithRetriesAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", SquarePOSSyncDefaults.UserAgent);

                return request;
            }, TimeSpan.FromSeconds(SquarePOSSyncDefaults.ImageUploadTimeoutSeconds), SquarePOSSyncDefaults.MaxAttemptsPerRequest);

            if (response == null)
                return (null, null, error);

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    return (null, null, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

                return (await response.Content.ReadAsByteArrayAsync(), response.Content.Headers.ContentType?.MediaType, null);
            }
        }

        #endregion
    }
}
