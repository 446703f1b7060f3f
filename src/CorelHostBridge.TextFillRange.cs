/*
 * Colors a span of characters in a host text object by trying three range lookups in turn, then
 * coloring each character on its own if none of them takes the fill.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryApplyTextFillRange(dynamic text, int zeroBasedStart, int zeroBasedEnd, dynamic color)
        {
            // The end index is exclusive, so null inputs, a negative start or an empty or reversed
            // span change nothing.
            if (text == null || color == null || zeroBasedStart < 0 || zeroBasedEnd <= zeroBasedStart)
            {
                return;
            }

            // The range lookups take a one-based start and a length, so start 2 and end 5 become
            // start 3 and length 3.
            int oneBasedStart = zeroBasedStart + 1;
            int length = zeroBasedEnd - zeroBasedStart;

            dynamic characters = SafeDynamic(() => text.Text.Story.Characters[oneBasedStart, length]);
            if (TryApplyTextFragmentFill(characters, color))
            {
                return;
            }

            dynamic storyRange = SafeDynamic(() => text.Text.Story.Range(oneBasedStart, length));
            if (TryApplyTextFragmentFill(storyRange, color))
            {
                return;
            }

            dynamic textRange = SafeDynamic(() => text.Text.Range(oneBasedStart, length));
            if (TryApplyTextFragmentFill(textRange, color))
            {
                return;
            }

            // As a last resort, this walks the original zero-based indices and makes one fill call
            // per character.
            for (int i = zeroBasedStart; i < zeroBasedEnd; i++)
            {
                TryApplyTextCharacterFill(text, i, color);
            }
        }
    }
}
