/*
 * Holds character-count limits for sentence splitting; Default returns a new instance on each
 * access.
 */
namespace FenteNo.Audio
{
    public sealed class SentenceSplitOptions
    {
        public static SentenceSplitOptions Default => new SentenceSplitOptions();

        public int MaxCharacters { get; set; } = 1200;

        public int MinCharacters { get; set; } = 40;
    }
}
