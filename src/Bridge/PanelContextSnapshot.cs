using System;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    // Snapshot neutral vivido lato C# al momento dell'invio.
    internal sealed class PanelContextSnapshot
    {
        /// <summary>
        /// Plain string values with no validation, captured on the C# side at send time; any of
        /// them may be null.
        /// </summary>
        public String Mode { get; set; }
        public String Caption { get; set; }
        public String Accent { get; set; }
    }
}
