/*
 * Sends images to the remove.bg background-removal endpoint, either as a URL or as uploaded file
 * bytes, and writes the returned image to a PNG path. Both public methods build a multipart form
 * carrying the API key header, the size and optional crop fields, then post it through one Polly
 * pipeline built in the constructor. That pipeline takes a permit from a sliding-window rate
 * limiter, then retries throttling and server-error status codes with delays taken from
 * Retry-After or from exponential backoff. A final non-success response becomes a
 * RemoveBGException, and Dispose releases the HttpClient and the rate limiter.
 */
using Polly;
using Polly.RateLimiting;
using Polly.Retry;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Vanara.PInvoke;

namespace DalveTro.Clients
{
    /// <summary>
    /// Client for interacting with the remove.bg API.
    /// </summary>
    public class RemoveBGClient : IDisposable
    {
        /// <summary>
        /// Seconds multiplier for the exponential backoff in GenerateDelay.
        /// </summary>
        private const int baseDelay = 1;
        private static string removeBgApiURL => Global.RemoveBgApiUrl;
        private const string removeBgApiKey = "YOUR_REMOVE_BG_API_KEY";
        private readonly IHttpClientFactory _httpclientFactory;
        private readonly HttpClient? httpClient;
        private readonly IProgress<string>? _progress;
        private readonly ResiliencePipeline<HttpResponseMessage> resiliencePipeline;
        private RateLimiter? rateLimiter;
        /// <summary>
        /// Status codes 429, 500, 501, 502, 503 and 504 trigger a retry; any other non-success code
        /// goes straight to the caller's error check.
        /// </summary>
        private int[] responseCodesToHandle = [(int)HttpStatusCode.TooManyRequests
            , (int)HttpStatusCode.InternalServerError
            , (int)HttpStatusCode.NotImplemented
            , (int)HttpStatusCode.BadGateway
            , (int)HttpStatusCode.ServiceUnavailable
            , (int)HttpStatusCode.GatewayTimeout];
        private bool isDisposed;

        public RemoveBGClient(IHttpClientFactory httpclientFactory, IProgress<string>? progress = null)
        {
            _httpclientFactory = httpclientFactory;
            // One HttpClient is created per instance and disposed with it.
            httpClient = _httpclientFactory.CreateClient();
            _progress = progress;
            // The pipeline also assigns rateLimiter, so it must be built here before any request
            // is sent.
            resiliencePipeline = CreatePollyPipeLine();
        }

        /// <summary>
        /// Removes the background from an image using a cloud URL.
        /// </summary>
        /// <param name="imageSignedUrl">The signed URL of the image stored on the cloud.</param>
        /// <param name="outputPngFilePath">The file path to save the resulting PNG image.</param>        
        /// <param name="sizeName">The size name for the removed background image.</param>
        /// <param name="cropToSubject">A flag indicating whether the image subject should be cropped after background removal.</param>
        public async Task RemoveBackGroundCloudUrl(string imageSignedUrl, string outputPngFilePath, string sizeName, bool cropToSubject)
        {            
            using var formData = new MultipartFormDataContent();
            formData.Headers.Add("X-Api-Key", removeBgApiKey);
            formData.Add(new StringContent(imageSignedUrl), "image_url");
            // The size value is lowercased before sending, so callers may pass any casing.
            formData.Add(new StringContent(sizeName.ToLower()), "size");
            // Crop fields are added only when requested; otherwise the service's default applies.
            if (cropToSubject == true)
            {
                formData.Add(new StringContent("true"), "crop");
                formData.Add(new StringContent("5px 10px 0px 10px"), "crop_margin");
            }            
            // After the retries run out, the last handled response is returned rather than thrown,
            // so the status check below still runs on it.
            var response = await resiliencePipeline.ExecuteAsync(async token => await httpClient!.PostAsync(removeBgApiURL, formData), CancellationToken.None);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // If the error body is not JSON, Deserialize throws a JsonException instead of
                // RemoveBGException; a missing Errors list leaves the title empty.
                var errorDetails = JsonSerializer.Deserialize<ApiErrorResponse>(errorContent);
                throw new RemoveBGException($"Error removing background.{errorDetails?.Errors?.FirstOrDefault()?.Title}{Environment.NewLine}ResponseCode:{response.StatusCode}");
            }                        
            // The file is opened only after a successful response, so a failed call leaves any
            // existing file at this path unchanged; FileMode.Create overwrites it on success.
            using var outputStream = new FileStream(outputPngFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(outputStream);
        }

        /// <summary>
        /// Removes the background from an image using a local file.
        /// </summary>
        /// <param name="imagePath">The path to the local image.</param>
        /// <param name="outputPngFilePath">The file path to save the resulting PNG image.</param>        
        /// <param name="sizeName">The size name for the removed background image.</param>
        /// <param name="cropToSubject">A flag indicating whether the image subject should be cropped after background removal.</param>
        public async Task RemoveBackGroundLocalImage(string imagePath, string outputPngFilePath, string sizeName, bool cropToSubject)
        {            
            using var formData = new MultipartFormDataContent();
            formData.Headers.Add("X-Api-Key", removeBgApiKey);
            // The whole image is read into memory and sent as the image_file part, with its file
            // name.
            formData.Add(new ByteArrayContent(File.ReadAllBytes(imagePath)), "image_file", Path.GetFileName(imagePath));
            formData.Add(new StringContent(sizeName.ToLower()), "size");
            if (cropToSubject == true)
            {
                formData.Add(new StringContent("true"), "crop");
                formData.Add(new StringContent("5px 10px 0px 10px"), "crop_margin");
            }            
            var response = await resiliencePipeline.ExecuteAsync(async token => await httpClient!.PostAsync(removeBgApiURL, formData), CancellationToken.None);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                var errorDetails = JsonSerializer.Deserialize<ApiErrorResponse>(errorContent);
                throw new RemoveBGException($"Error removing background.{errorDetails?.Errors?.FirstOrDefault()?.Title}{Environment.NewLine}ResponseCode:{response.StatusCode.ToString()}");
            }
            
            using var outputStream = new FileStream(outputPngFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(outputStream);
        }

        /// <summary>
        /// Polly runs strategies in the order they are added, so the rate limiter wraps the retry:
        /// one call takes a single permit however many retries follow.
        /// </summary>
        private ResiliencePipeline<HttpResponseMessage> CreatePollyPipeLine()
        {
            // Up to 125 calls per rolling 60 seconds, tracked in 1-second segments; up to 50 extra
            // callers wait in queue, oldest first, before more are rejected.
            rateLimiter = new SlidingWindowRateLimiter(new()
            {
                PermitLimit = 125,
                Window = TimeSpan.FromSeconds(60),
                SegmentsPerWindow = 60,
                QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst,
                QueueLimit = 50
            });
            var options = new RetryStrategyOptions<HttpResponseMessage>
            {
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>().HandleResult(response => { int statusCode = (int)response.StatusCode; return responseCodesToHandle.Contains(statusCode); }),
                MaxRetryAttempts = 4,
                DelayGenerator = GenerateDelay,
                OnRetry = LogRetry
            };
            return new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRateLimiter(rateLimiter)
            .AddRetry(options)
            .Build();
        }

        #region Polly callbacks

        private ValueTask<TimeSpan?> GenerateDelay(RetryDelayGeneratorArguments<HttpResponseMessage> args)
        {
            try
            {
                HttpResponseMessage? outcome = args.Outcome.Result;
                // A Retry-After header wins over backoff; the header name match is
                // case-insensitive in HttpHeaders.
                if (outcome != null && outcome.Headers.TryGetValues("retry-after", out var retryAfterValues))
                {
                    string? firstValue = retryAfterValues.FirstOrDefault();
                    if (firstValue != null)
                    {
                        // Only a whole number of seconds is parsed; any other form, such as an
                        // HTTP date, falls back to 5 seconds.
                        if (int.TryParse(firstValue, out var retryAfterSeconds))
                        {
                            return new ValueTask<TimeSpan?>(TimeSpan.FromSeconds(retryAfterSeconds));
                        }
                        return new ValueTask<TimeSpan?>(TimeSpan.FromSeconds(5));
                    }
                }
                // With no Retry-After, AttemptNumber 0, 1, 2 and 3 give 1, 2, 4 and 8 seconds.
                return new ValueTask<TimeSpan?>(TimeSpan.FromSeconds(Math.Pow(2, args.AttemptNumber) * baseDelay));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred in GenerateDelay.");
            }
            // Reached only after an exception, so a failure in delay calculation still yields a
            // 5-second wait instead of failing the request.
            return new ValueTask<TimeSpan?>(TimeSpan.FromSeconds(5));
        }

        private async ValueTask LogRetry(OnRetryArguments<HttpResponseMessage> args)
        {
            var logString = $"Api rate limit message received.Waiting for {args.RetryDelay.TotalSeconds} seconds.";
            Log.Debug(logString);
            // Without a progress sink the retry is only logged at Debug level.
            if (_progress != null)
            {
                _progress.Report(logString);
                await Task.Delay(args.RetryDelay);
                // The empty report clears the waiting message from whatever shows progress.
                _progress.Report(string.Empty);
            }
        }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless.
            if (!isDisposed)
            {
                if (disposing)
                {
                    httpClient?.Dispose();
                    rateLimiter?.Dispose();
                }
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
