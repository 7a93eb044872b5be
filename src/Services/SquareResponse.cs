using System.Collections.Generic;
using System.Text;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public class SquareResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }

    public IList<SquareError> Errors { get; set; } = new List<SquareError>();

    public string ErrorCode { get; set; }
    public string Error { get; set; }

    public TResult Data { get; set; }

    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public string Body { get; set; }
    public int DurationMs { get; set; }

    // Classification — set from HTTP status or from the Square error code. Lets callers tell an
    // ambiguous retryable outcome from a hard failure without string-matching the error text.
    public bool RateLimited { get; set; }        // 429 / RATE_LIMITED
    public bool IsTransportError { get; set; }   // no HTTP response was received (DNS/network)
    public bool ReauthorizationRequired { get; set; } // token revoked/expired
    public bool VersionConflict { get; set; }    // optimistic-concurrency conflict

    /// <summary>
    /// True when the outcome is unknown rather than a definite success or failure: a transport
    /// error (the request may have reached Square before the connection failed), a 429, or a 5xx.
    /// Callers should treat the local record as pending reconciliation, never as failed.
    /// </summary>
    public bool OutcomeUnknown => !IsSuccess && (IsTransportError || RateLimited || StatusCode >= 500);

    /// <summary>
    /// The full request/response detail for the log. Headers are never included — only the URL,
    /// the request body and the response body — and both bodies are redacted and truncated.
    /// </summary>
    public string FormatDetails()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
            sb.AppendLine(SquareHttpClient.RedactSecrets(PrettyPrint(RequestBody)));

        sb.AppendLine();
        sb.AppendLine(StatusCode > 0 ? $"HTTP {StatusCode} in {DurationMs} ms" : "no HTTP response (transport error)");

        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(SquareHttpClient.RedactSecrets(PrettyPrint(Body)));

        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"Error: {Error}");
        }

        return SquareLogService.Truncate(sb.ToString().TrimEnd(), SquarePOSSyncDefaults.MaxLoggedBodyLength);
    }

    private static string PrettyPrint(string body)
    {
        try
        {
            var token = JsonConvert.DeserializeObject<JToken>(body, SquareHttpClient.SerializerSettings);
            return token?.ToString(Formatting.Indented) ?? body;
        }
        catch
        {
            return body;
        }
    }
}
