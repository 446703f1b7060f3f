namespace Mirevik.Corel.PanelLauncher.Bridge
{
    // Neutral snapshot taken on the C# side at send time.
    internal sealed class PanelContextSnapshot
    {
        /// <summary>
        /// Plain string values with no validation, captured on the C# side at send time; any of
        /// them may be null.
        /// </summary>
        public string Mode { get; set; }
        public string Caption { get; set; }
        public string Accent { get; set; }
    }
}
