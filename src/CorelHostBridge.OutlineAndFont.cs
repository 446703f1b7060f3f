/*
 * Applies best-effort styling to host shapes through late-bound dynamic calls. It removes an
 * outline or sets a text font by trying several member paths in turn and ignoring each failure.
 */
namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private static void TryRemoveOutline(dynamic shape)
        {
            dynamic outline = SafeDynamic(delegate
            {
                return shape.Outline;
            });
            if (outline == null)
            {
                return;
            }

            try
            {
                // Returns once SetNoOutline succeeds, so the fallbacks below run only if it threw.
                outline.SetNoOutline();
                return;
            }
            catch
            {
            }

            // Each fallback runs on its own, so one that throws still lets the next one run.
            try
            {
                outline.Width = 0;
            }
            catch
            {
            }

            try
            {
                outline.Type = 0;
            }
            catch
            {
            }

            try
            {
                outline.SetProperties(0);
            }
            catch
            {
            }
        }

        private static void TryApplyTextFont(dynamic text, string fontName)
        {
            // A null text object or an empty font name leaves the shape untouched.
            if (text == null || string.IsNullOrEmpty(fontName))
            {
                return;
            }

            // Tries the story font, then the Text object, then the shape itself, and stops at the
            // first assignment that does not throw. If all three fail, the font is left unchanged.
            try
            {
                text.Text.Story.Font = fontName;
                return;
            }
            catch
            {
            }

            try
            {
                text.Text.Font = fontName;
                return;
            }
            catch
            {
            }

            try
            {
                text.Font = fontName;
                return;
            }
            catch
            {
            }
        }
    }
}
