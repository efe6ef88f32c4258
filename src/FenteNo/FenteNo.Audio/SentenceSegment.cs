/*
 * A piece of text together with where it sits in its source: Start and Length index into the
 * original string.
 */
namespace FenteNo.Audio
{
    public readonly struct SentenceSegment
    {
        public SentenceSegment(string text, int start, int length)
        {
            Text = text;
            Start = start;
            Length = length;
        }

        public string Text { get; }

        public int Start { get; }

        public int Length { get; }
    }
}
