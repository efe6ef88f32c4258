/*
 * Splits text into speakable segments in two passes. The first pass breaks after '.', '!' or '?'
 * when whitespace or the end follows, and at every line break. It trims each piece and drops empty
 * ones. The second pass joins a piece with the pieces after it while it is shorter than
 * MinCharacters and the joined span still fits MaxCharacters. It then cuts any span over
 * MaxCharacters at whitespace. Each segment is built by Substring from its own offsets, so Text
 * always equals the matching slice of the input.
 */
using System.Collections.Generic;

namespace FenteNo.Audio
{
    public static class SentenceSplitter
    {
        public static IReadOnlyList<SentenceSegment> Split(string text, SentenceSplitOptions options = null)
        {
            // Null options fall back to the defaults; null, empty or whitespace-only text gives an
            // empty list.
            options = options ?? SentenceSplitOptions.Default;
            var segments = new List<SentenceSegment>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return segments;
            }

            var sentences = new List<SentenceSegment>();
            int from = 0;
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                bool endsSentence = (c == '.' || c == '!' || c == '?') &&
                                    (index + 1 == text.Length || char.IsWhiteSpace(text[index + 1]));
                // A "\r\n" pair breaks twice; the piece between the two characters is empty after
                // trimming and is dropped.
                if (endsSentence || c == '\n' || c == '\r')
                {
                    AddTrimmed(text, from, index + 1, sentences);
                    from = index + 1;
                }
            }
            AddTrimmed(text, from, text.Length, sentences);

            int next = 0;
            while (next < sentences.Count)
            {
                int start = sentences[next].Start;
                int end = start + sentences[next].Length;
                next++;
                // The joined span runs from this piece's start to the next piece's end, so the
                // text between them, such as a newline, stays inside the segment.
                while (end - start < options.MinCharacters && next < sentences.Count &&
                       sentences[next].Start + sentences[next].Length - start <= options.MaxCharacters)
                {
                    end = sentences[next].Start + sentences[next].Length;
                    next++;
                }
                Cut(text, start, end, options.MaxCharacters, segments);
            }
            return segments;
        }

        private static void Cut(string text, int start, int end, int maxCharacters, List<SentenceSegment> segments)
        {
            while (end - start > maxCharacters)
            {
                int limit = start + maxCharacters;
                int cut = limit;
                // Searches back from the limit for whitespace; if there is none, the text is cut
                // hard at exactly maxCharacters.
                for (int index = limit; index > start; index--)
                {
                    if (char.IsWhiteSpace(text[index]))
                    {
                        cut = index;
                        break;
                    }
                }
                AddTrimmed(text, start, cut, segments);
                start = cut;
                while (char.IsWhiteSpace(text[start]))
                {
                    start++;
                }
            }
            AddTrimmed(text, start, end, segments);
        }

        private static void AddTrimmed(string text, int start, int end, List<SentenceSegment> segments)
        {
            while (start < end && char.IsWhiteSpace(text[start]))
            {
                start++;
            }
            while (end > start && char.IsWhiteSpace(text[end - 1]))
            {
                end--;
            }
            if (end > start)
            {
                segments.Add(new SentenceSegment(text.Substring(start, end - start), start, end - start));
            }
        }
    }
}
