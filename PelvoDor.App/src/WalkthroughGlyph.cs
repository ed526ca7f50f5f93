/*
 * Private-use code point strings for walkthrough symbols. Completed duplicates Glyph.Verified's
 * value, but neither class refers to the other.
 */
namespace PelvoDor.App
{
    /// <summary>Capability symbols used by the walkthrough.</summary>
    public static class WalkthroughGlyph
    {
        public const string Code = "\uE943";
        public const string MicrophoneOff = "\uEC54";
        public const string Forward = "\uE72A";
        public const string Network = "\uE701";
        public const string Completed = "\uE930";
    }
}
