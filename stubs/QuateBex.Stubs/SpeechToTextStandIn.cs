// Stand-in for the realtime speech-to-text server (not rebuilt): the websocket takes a transcribe token
// the worker stand-in issued, while it lasts, and PCM16 mono frames. It can't recognise speech, so each transcript
// describes the audio it received: a partial Turn every second of audio, and on Terminate a final
// Turn (end_of_turn) followed by Termination before it closes.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuateBex.Stubs;

internal static class SpeechToTextStandIn
{
    public static void Map(WebApplication app, StandInState state)
    {
        app.Map("/v3/ws", async context =>
        {
            string? token = context.Request.Query["token"];
            if (!context.WebSockets.IsWebSocketRequest || token is null ||
                !state.TranscribeTokenExpiries.TryGetValue(token, out DateTimeOffset expiresAt) || DateTimeOffset.UtcNow >= expiresAt)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            int sampleRate = int.TryParse(context.Request.Query["sample_rate"], out int rate) && rate > 0 ? rate : 16000;
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[16_384];
            long sampleCount = 0;
            int peakLevel = 0;
            long nextPartialAt = sampleRate;
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                if (received.MessageType == WebSocketMessageType.Binary)
                {
                    for (int offset = 0; offset + 1 < received.Count; offset += 2)
                    {
                        peakLevel = Math.Max(peakLevel, Math.Abs((int)BitConverter.ToInt16(buffer, offset)));
                        sampleCount++;
                    }

                    if (sampleCount >= nextPartialAt)
                    {
                        nextPartialAt += sampleRate;
                        await SendAsync(socket, new { type = "Turn", transcript = Describe(sampleCount, sampleRate, peakLevel), end_of_turn = false });
                    }
                }
                else if (Encoding.UTF8.GetString(buffer, 0, received.Count).Contains("\"Terminate\"", StringComparison.Ordinal))
                {
                    if (sampleCount > 0)
                    {
                        await SendAsync(socket, new { type = "Turn", transcript = Describe(sampleCount, sampleRate, peakLevel), end_of_turn = true });
                    }

                    await SendAsync(socket, new { type = "Termination" });
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "terminated", CancellationToken.None);
                }
            }
        });
    }

    private static string Describe(long sampleCount, int sampleRate, int peakLevel) =>
        $"{(double)sampleCount / sampleRate:0.0} seconds of audio at peak level {peakLevel * 100 / 32768} percent";

    private static Task SendAsync(WebSocket socket, object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
}
