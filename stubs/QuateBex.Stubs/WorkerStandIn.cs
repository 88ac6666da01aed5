// Stand-in for the QuateBex worker (an AI model server, not rebuilt): every route the client calls,
// each answer worked out from the request by plain string rules where the real worker asks a model.
// Every route wants a bearer token the auth stand-in issued, else 401 with {"code": ...}.
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using QuateBex.Core.Protocol;

namespace QuateBex.Stubs;

internal static class WorkerStandIn
{
    // One silent MPEG-1 Layer III frame: 128 kbit/s, 44.1 kHz, mono, 417 bytes, all side info zero.
    private const int SilentFrameLength = 417;
    private static readonly byte[] SilentFrameHeader = [0xFF, 0xFB, 0x90, 0xC0];

    public static void Map(WebApplication app, StandInState state)
    {
        QuateBexJsonContext json = QuateBexJsonContext.Default;
        MapWorkerRoute(app, state, "/resolve-point-keywords", json.PointKeywordRequest, request => Results.Json(
            new PointKeywordResponse
            {
                Keywords = request.CandidateLabels.Where(label => Names(request.UserMessage, label)).ToArray(),
            },
            json.PointKeywordResponse));
        MapWorkerRoute(app, state, "/resolve-observe-screen", json.ScreenObservationRequest, request => Results.Json(
            new ScreenObservationResponse
            {
                Observation = $"A {Convert.FromBase64String(request.ScreenshotBase64).Length}-byte {request.MediaType} screenshot; " +
                              $"the user asks: \"{request.UserMessage}\"",
            },
            json.ScreenObservationResponse));
        MapWorkerRoute(app, state, "/resolve-turn", json.TurnRequest, request => Results.Json(ResolveTurn(request), json.TurnResponse));
        MapWorkerRoute(app, state, "/resolve-visual-fallback", json.JsonElement, ResolveVisualFallback);
        MapWorkerRoute(app, state, "/resolve-intermediate-say", json.IntermediateSayRequest, request => Results.Json(
            new IntermediateSayResponse
            {
                Say = string.IsNullOrWhiteSpace(request.Goal)
                    ? $"Working on \"{request.UserMessage}\"."
                    : $"Still on {request.Goal}: \"{request.UserMessage}\".",
            },
            json.IntermediateSayResponse));
        MapWorkerRoute(app, state, "/tts", json.TtsRequest, request =>
        {
            // Speech runs about 15 characters a second and a frame lasts 26 ms: some 2.6 frames a character.
            int frameCount = Math.Max(1, request.Text.Length * 26 / 10);
            var audio = new byte[frameCount * SilentFrameLength];
            for (int frame = 0; frame < frameCount; frame++)
            {
                SilentFrameHeader.CopyTo(audio, frame * SilentFrameLength);
            }

            return Results.Bytes(audio, "audio/mpeg");
        });
        MapWorkerRoute(app, state, "/transcribe-token", json.JsonElement, _ =>
        {
            string token = StandInState.NewToken();
            // The client reuses a token for up to seven minutes; it lasts ten.
            state.TranscribeTokenExpiries[token] = DateTimeOffset.UtcNow.AddMinutes(10);
            return Results.Json(new TranscribeTokenResponse { Token = token }, json.TranscribeTokenResponse);
        });
    }

    private static void MapWorkerRoute<TRequest>(
        WebApplication app, StandInState state, string route, JsonTypeInfo<TRequest> requestType, Func<TRequest, IResult> answer)
    {
        app.MapPost(route, async (HttpRequest request) =>
        {
            string? authorization = request.Headers.Authorization;
            string? bearerToken = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..] : null;
            if (!state.IsValidAccessToken(bearerToken))
            {
                return Results.Json(new { code = "unauthorized" }, statusCode: 401);
            }

            TRequest? body = await JsonSerializer.DeserializeAsync(request.Body, requestType);
            return body is null ? Results.Json(new { error = "bad_request" }, statusCode: 400) : answer(body);
        });
    }

    private static TurnResponse ResolveTurn(TurnRequest request)
    {
        string message = request.UserMessage;
        bool asksToSearch = message.Contains("search", StringComparison.OrdinalIgnoreCase) ||
                            message.Contains("look up", StringComparison.OrdinalIgnoreCase);
        if (asksToSearch && request.ForceWebGrounding != true)
        {
            return new TurnResponse
            {
                ResolveTurnTraceId = request.TraceId,
                ResearchHandoff = new ResearchHandoff
                {
                    Say = "Let me look that up on the web.",
                    Mode = "web",
                    Reason = $"\"{message}\" asks for a search",
                },
            };
        }

        PointCandidate? namedCandidate = request.PointCandidates?.FirstOrDefault(candidate => Names(message, candidate.Label));
        string say = namedCandidate is not null ? $"Click {namedCandidate.Label}." : $"Let me find where \"{message}\" is on your screen.";
        if (request.ForceWebGrounding == true)
        {
            say = $"The web has an answer for \"{message}\". {say}";
        }

        bool hasGoal = request.MemoryHypothesis?.ContainsKey("goal") == true;
        return new TurnResponse
        {
            ResolveTurnTraceId = request.TraceId,
            Say = say,
            Observe = $"A {request.DisplayWidthInPixels}x{request.DisplayHeightInPixels} screen with " +
                      $"{request.PointCandidates?.Count ?? 0} candidates after {request.RecentContext?.Count ?? 0} earlier lines.",
            Memory = hasGoal ? new MemoryOp { Op = "update", Done = [message] } : new MemoryOp { Op = "set", Goal = message },
            Cue = namedCandidate is not null
                ? new RenderCue { Kind = "point", CandidateId = namedCandidate.Id, Label = namedCandidate.Label }
                : new RenderCue { Kind = "location", Target = message },
            ResolvedCue = namedCandidate is not null
                ? new ResolvedCue { Kind = "point", Status = "resolved", RequestedCandidateId = namedCandidate.Id, CandidateFound = true }
                : new ResolvedCue
                {
                    Kind = "fallback_visual",
                    Status = "deferred",
                    VisualFallback = new VisualFallbackResult
                    {
                        Found = false,
                        Deferred = true,
                        TargetKind = "region",
                        Request = JsonSerializer.SerializeToElement(new Dictionary<string, string>
                        {
                            ["trace_id"] = request.TraceId,
                            ["target"] = message,
                        }),
                    },
                },
        };
    }

    // The deferred request comes back with the high-resolution screenshot and its display size; the target is
    // "found" as a box of 240 by 80 pixels (or the whole display where it is smaller) centred in that display.
    private static IResult ResolveVisualFallback(JsonElement request)
    {
        if (!request.TryGetProperty("screenshot", out _) ||
            !request.TryGetProperty("display", out JsonElement display) ||
            !display.TryGetProperty("width", out JsonElement widthElement) ||
            !display.TryGetProperty("height", out JsonElement heightElement))
        {
            return Results.Json(new { error = "bad_request" }, statusCode: 400);
        }

        double width = widthElement.GetInt32();
        double height = heightElement.GetInt32();
        double boxWidth = Math.Min(240, width) / width;
        double boxHeight = Math.Min(80, height) / height;
        return Results.Json(
            new VisualFallbackResult
            {
                Found = true,
                TargetKind = "region",
                Label = request.TryGetProperty("target", out JsonElement target) ? target.GetString() : null,
                BoundingBox = new NormalizedBox
                {
                    NormalizedX = (1 - boxWidth) / 2,
                    NormalizedY = (1 - boxHeight) / 2,
                    NormalizedWidth = boxWidth,
                    NormalizedHeight = boxHeight,
                },
                Point = new NormalizedPoint { NormalizedX = 0.5, NormalizedY = 0.5 },
                Confidence = 0.5,
            },
            QuateBexJsonContext.Default.VisualFallbackResult);
    }

    private static bool Names(string message, string label) =>
        !string.IsNullOrWhiteSpace(label) && message.Contains(label, StringComparison.OrdinalIgnoreCase);
}
