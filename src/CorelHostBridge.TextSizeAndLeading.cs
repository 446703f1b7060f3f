/*
 * Sets font size and line spacing on a dynamic CorelDRAW text object by trying several property
 * paths in turn and stopping at the first that does not throw. Every failure is swallowed, so when
 * no path applies the text stays unchanged.
 */
namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Concrete implementation of <see cref="IHostBridge"/> for CorelDRAW.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryApplyTextSize(dynamic text, double size)
        {
            // Null text and zero or negative sizes are ignored rather than applied.
            if (text == null || size <= 0) return;
            float s = (float)size;
            try
            {
                text.Text.Story.Size = s;
                return;
            }
            catch { }
            try
            {
                text.Text.Size = s;
                return;
            }
            catch { }
            try
            {
                // The last fallback assigns the double as given instead of the float copy.
                text.Size = size;
            }
            catch { }
        }

        private static void TryApplyTextLeading(dynamic text, double leading)
        {
            if (text == null || leading <= 0) return;
            try
            {
                text.Text.Story.SetLineSpacing(1, (float)leading, 0f, 0f);
                return;
            }
            catch { }
            try
            {
                // Reached only when the SetLineSpacing call above throws.
                text.Text.Story.LineSpacing = (float)leading;
                return;
            }
            catch { }
            try
            {
                text.Text.Leading = leading;
            }
            catch { }
        }
    }
}
