/*
 * Cuts trimmed reply text into one, two or three chunks, each an unchanged prefix of what remains.
 * Split tries a first cut inside characters 30–70 and, only when more than 130 characters follow,
 * a second cut inside 60–110. TakeChunk scans a window for the latest usable boundary, and a null
 * from it keeps the text uncut.
 */
using System.Text.RegularExpressions;

namespace QuateBex.Core.Tts;

/// <summary>
/// Splits reply text into up to three playback chunks. The first chunk stays short for fast first audio; chunks break on a sentence
/// boundary, else on a clause boundary, and never inside an open speech tag.
/// </summary>
public static class TtsChunkSplitter
{
    private const int SingleChunkMaxLength = 60;
    private const int FirstChunkWindowStart = 30;
    private const int FirstChunkWindowEnd = 70;
    private const int SecondChunkMaxLength = 110;
    private const int ThirdChunkMinRemainder = 130;

    /// <summary>
    /// Matches when a prefix ends in an unclosed bracket or angle tag such as "[soft" or "&lt;/em",
    /// so no cut lands inside it.
    /// </summary>
    private static readonly Regex s_openSpeechTagAtEnd = new(@"\[[a-z-]*$|<[a-z/-]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IReadOnlyList<string> Split(string text)
    {
        string trimmedText = text.Trim();
        if (trimmedText.Length == 0)
        {
            return Array.Empty<string>();
        }

        if (trimmedText.Length <= SingleChunkMaxLength)
        {
            return new[] { trimmedText };
        }

        string? firstChunk = TakeChunk(trimmedText, FirstChunkWindowStart, FirstChunkWindowEnd);
        if (firstChunk is null)
        {
            return new[] { trimmedText };
        }

        // TakeChunk returns a prefix of its input, with only trailing spaces trimmed, so slicing
        // by its length yields exactly the rest.
        string remainder = trimmedText[firstChunk.Length..].TrimStart();
        if (remainder.Length == 0)
        {
            return new[] { firstChunk };
        }

        if (remainder.Length <= ThirdChunkMinRemainder)
        {
            return new[] { firstChunk, remainder };
        }

        // The remainder here exceeds 130 characters, so the window is always 60–110; a null result
        // keeps the whole remainder as the second chunk.
        string secondChunk = TakeChunk(remainder, Math.Min(SingleChunkMaxLength, remainder.Length - 1), SecondChunkMaxLength) ?? remainder;
        string thirdChunk = remainder[secondChunk.Length..].TrimStart();
        return thirdChunk.Length == 0
            ? new[] { firstChunk, secondChunk }
            : new[] { firstChunk, secondChunk, thirdChunk };
    }

    private static string? TakeChunk(string text, int windowStart, int windowEnd)
    {
        // Texts of 61–70 characters come back whole here, so Split returns them as a single chunk.
        if (text.Length <= windowEnd)
        {
            return text;
        }

        int bestSentenceBoundary = -1;
        int bestClauseBoundary = -1;
        // The bound stops at Length - 2 so that text[characterIndex + 1] always exists.
        for (int characterIndex = windowStart; characterIndex <= Math.Min(windowEnd, text.Length - 2); characterIndex++)
        {
            char character = text[characterIndex];
            string prefix = text[..(characterIndex + 1)];

            if (s_openSpeechTagAtEnd.IsMatch(prefix))
            {
                continue;
            }

            // Later matches overwrite earlier ones, so the last boundary wins. With a period at 45
            // and a comma at 55, the sentence boundary at 45 gives a 46-character chunk.
            bool isSentenceBoundary = character is '.' or '?' or '!' && text[characterIndex + 1] == ' ';
            if (isSentenceBoundary)
            {
                bestSentenceBoundary = characterIndex;
                continue;
            }

            bool isClauseBoundary = character is ',' or ';' or ':' or '—' && text[characterIndex + 1] == ' ';
            if (isClauseBoundary)
            {
                bestClauseBoundary = characterIndex;
            }
        }

        int boundary = bestSentenceBoundary >= 0 ? bestSentenceBoundary : bestClauseBoundary;
        if (boundary < 0)
        {
            return null;
        }

        return text[..(boundary + 1)].TrimEnd();
    }
}
