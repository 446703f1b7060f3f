/*
 * Colours one character of a text shape by trying three ways of reaching it in turn, stopping at
 * the first whose fill succeeds.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryApplyTextCharacterFill(dynamic text, int zeroBasedIndex, dynamic color)
        {
            // Index 0 becomes position 1 for the lookups below.
            int oneBased = zeroBasedIndex + 1;
            dynamic c = SafeDynamic(() => text.Text.Story.Characters[oneBased, 1]);
            // Returning on success keeps the fallbacks from filling the character again.
            if (TryApplyTextFragmentFill(c, color)) return;
            c = SafeDynamic(() => text.Text.Story.Range(oneBased, 1));
            if (TryApplyTextFragmentFill(c, color)) return;
            c = SafeDynamic(() => text.Text.Range(oneBased, 1));
            // This last attempt's result is ignored, so if every attempt fails the method just
            // returns.
            TryApplyTextFragmentFill(c, color);
        }
    }
}
