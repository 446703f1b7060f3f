namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// CorelDRAW-specific bridge implementation.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Best effort: host errors are swallowed, so a failure silently leaves the text unchanged.
        /// </summary>
        private static void TryApplyTextFill(dynamic text, dynamic color)
        {
            if (text == null || color == null)
                return;

            // 1. The shape's own fill
            try
            {
                // The story fill runs only if this throws.
                text.Fill.ApplyUniformFill(color);
            }
            catch
            {
                // 2. The fill of the text story
                try { text.Text.Story.Fill.ApplyUniformFill(color); } catch { }
            }
        }
    }
}
