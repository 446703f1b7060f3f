namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Bridge éh-specifikus implementáció CorelDRAW számára.
    /// </summary>
    sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Best effort: host errors are swallowed, so a failure silently leaves the text unchanged.
        /// </summary>
        private static void TryApplyTextFill(dynamic text, dynamic color)
        {
            if (text == null || color == null)
                return;

            // 1. Az alakzat saját kitöltése
            try
            {
                // The story fill runs only if this throws.
                text.Fill.ApplyUniformFill(color);
            }
            catch
            {
                // 2. A szöveg story kitöltése
                try { text.Text.Story.Fill.ApplyUniformFill(color); } catch { }
            }
        }
    }
}
