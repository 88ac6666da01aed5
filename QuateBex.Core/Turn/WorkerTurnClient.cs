using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using QuateBex.Core.Abstractions;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Turn;

/// <summary>
/// Worker Turn Client: unified intent turn POSTed to /resolve-turn, plus the worker's point-keyword, screen-observation, intermediate-say,
/// visual-fallback, TTS and transcribe-token routes. Every path fails open (null).
/// </summary>
public sealed class WorkerTurnClient : ITurnClient
{
    /// <summary>Why the most recent <see cref="ResolveTurnAsync"/> produced no plan, for an honest offline line instead of the generic
    /// "Couldn't get plan intent" (which blames the model). Null when the last call succeeded (non-null plan) or ran no request.
    /// <see cref="WasCancelled"/> means no claim should be spoken at all.</summary>
    public TurnFailure? LastTurnFailure { get; private set; }

    public WorkerTurnClient(HttpClient httpClient, Uri workerBaseUri, SessionIdentity sessionIdentity, IAuthManager authManager)
    {
        _httpClient = httpClient;
        _workerBaseUri = workerBaseUri;
        _sessionIdentity = sessionIdentity;
        _authManager = authManager;
    }

    public async Task<TurnResponse?> ResolveTurnAsync(TurnRequest request, CancellationToken cancellationToken)
    {
        LastTurnFailure = null;
        try
        {
            string body = JsonSerializer.Serialize(request, QuateBexJsonContext.Default.TurnRequest);
            using HttpResponseMessage response = await PostAsync("/resolve-turn", body, request.TraceId, cancellationToken);

            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                LastTurnFailure = new TurnFailure(HttpStatusCode: (int)response.StatusCode,
                    WorkerErrorCode: ExtractWorkerErrorCode(responseBody),
                    Detail: responseBody[..Math.Min(responseBody.Length, 400)],
                    WasCancelled: false);

                return null;
            }

            return JsonSerializer.Deserialize(responseBody, QuateBexJsonContext.Default.TurnResponse);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LastTurnFailure = new TurnFailure(HttpStatusCode: null, WorkerErrorCode: null, Detail: null, WasCancelled: true);

            return null;
        }
        catch (Exception caught)
        {
            // connection refused / DNS / TLS / HTTP client timeout: the transport fault's message is kept for the offline line
            LastTurnFailure = new TurnFailure(HttpStatusCode: null, WorkerErrorCode: null, Detail: caught.Message, WasCancelled: false);

            return null;
        }
    }

    /// <summary>Why <see cref="ResolveTurnAsync"/> yielded no plan, for an honest line instead of the generic "got confused": HTTP Worker
    /// denial/budget faults carry the structured error code, a transport fault (connection refused) carries the message, and a
    /// cancelled request carries <c>WasCancelled</c>.</summary>
    public sealed record TurnFailure(
        int? HttpStatusCode,
        string? WorkerErrorCode,
        string? Detail,
        bool WasCancelled);

    public Task<PointKeywordResponse?> ResolvePointKeywordsAsync(PointKeywordRequest request, CancellationToken cancellationToken)
        => PostJsonFailOpenAsync("/resolve-point-keywords", JsonSerializer.Serialize(request, QuateBexJsonContext.Default.PointKeywordRequest), request.TraceId, QuateBexJsonContext.Default.PointKeywordResponse, cancellationToken);

    public Task<ScreenObservationResponse?> ObserveScreenAsync(ScreenObservationRequest request, CancellationToken cancellationToken)
        => PostJsonFailOpenAsync("/resolve-observe-screen", JsonSerializer.Serialize(request, QuateBexJsonContext.Default.ScreenObservationRequest), request.TraceId, QuateBexJsonContext.Default.ScreenObservationResponse, cancellationToken);

    public Task<IntermediateSayResponse?> IntermediateSayAsync(IntermediateSayRequest request, CancellationToken cancellationToken)
        => PostJsonFailOpenAsync("/resolve-intermediate-say", JsonSerializer.Serialize(request, QuateBexJsonContext.Default.IntermediateSayRequest), traceId: null, QuateBexJsonContext.Default.IntermediateSayResponse, cancellationToken);

    /// <summary>
    /// Resume a deferred visual fallback with the hi-res capture: sends the deferred request back plus the hi-res screenshot and its pixel
    /// extent, and returns the visual fallback result. Fail-open (null).
    /// </summary>
    public async Task<VisualFallbackResult?> CompleteDeferredVisualFallbackAsync(
        JsonElement deferredRequest,
        CapturedScreen hiResScreenshot,
        CancellationToken cancellationToken)
    {
        try
        {
            var wire = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(deferredRequest.GetRawText())
                ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);

            wire["screenshot"] = JsonSerializer.SerializeToElement(
                new Dictionary<string, string>
                {
                    ["base64"] = Convert.ToBase64String(hiResScreenshot.JpegBytes),
                    ["media_type"] = "image/jpeg",
                });

            wire["display"] = JsonSerializer.SerializeToElement(
                new Dictionary<string, int> { ["width"] = hiResScreenshot.PixelWidth, ["height"] = hiResScreenshot.PixelHeight });

            string body = JsonSerializer.Serialize(wire);
            using HttpResponseMessage response = await PostAsync("/resolve-visual-fallback", body, traceId: null, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            return JsonSerializer.Deserialize(responseBody, QuateBexJsonContext.Default.VisualFallbackResult);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Worker TTS proxy: returns raw audio bytes, or null on failure.</summary>
    public async Task<byte[]?> SynthesizeSpeechAsync(TtsRequest request, CancellationToken cancellationToken)
    {
        try
        {
            string body = JsonSerializer.Serialize(request, QuateBexJsonContext.Default.TtsRequest);
            using HttpRequestMessage message = await BuildRequestAsync("/tts", body, traceId: null, cancellationToken);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("audio/mpeg"));

            using HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task<string?> FetchTranscribeTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await PostAsync("/transcribe-token", "{}", traceId: null, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            return JsonSerializer.Deserialize(responseBody, QuateBexJsonContext.Default.TranscribeTokenResponse)?.Token;
        }
        catch
        {
            return null;
        }
    }

    private async Task<TResponse?> PostJsonFailOpenAsync<TResponse>(string route, string json, string? traceId, JsonTypeInfo<TResponse> typeInfo, CancellationToken cancellationToken)
        where TResponse : class
    {
        try
        {
            using HttpResponseMessage response = await PostAsync(route, json, traceId, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            return JsonSerializer.Deserialize(responseBody, typeInfo);
        }
        catch
        {
            return null;
        }
    }

    private async Task<HttpResponseMessage> PostAsync(string route, string json, string? traceId, CancellationToken cancellationToken)
    {
        using HttpRequestMessage message = await BuildRequestAsync(route, json, traceId, cancellationToken);

        return await _httpClient.SendAsync(message, cancellationToken);
    }

    private async Task<HttpRequestMessage> BuildRequestAsync(string route, string json, string? traceId, CancellationToken cancellationToken)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_workerBaseUri, route))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        string? accessToken = await _authManager.GetValidAccessTokenAsync(cancellationToken);
        if (accessToken is not null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        foreach ((string headerName, string headerValue) in _sessionIdentity.CorrelationHeaders(traceId))
        {
            message.Headers.TryAddWithoutValidation(headerName, headerValue);
        }

        return message;
    }

    /// <summary>Extracts the code the Worker denial payloads carry — the auth gate's "code" and the model/TTS routes' "error" enum
    /// (categories of a denial, no secret detail) — for the honest offline line; null on anything unparseable.</summary>
    private static string? ExtractWorkerErrorCode(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("code", out JsonElement codeElement))
            {
                return codeElement.GetString();
            }

            if (document.RootElement.TryGetProperty("error", out JsonElement errorElement))
            {
                return errorElement.GetString();
            }
        }
        catch
        {
        }

        return null;
    }

    private readonly HttpClient _httpClient;
    private readonly Uri _workerBaseUri;
    private readonly SessionIdentity _sessionIdentity;
    private readonly IAuthManager _authManager;
}
