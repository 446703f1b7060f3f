using System;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Bridges the panel's abstract HostApp to CorelDRAW via late binding on
    /// an already-bound COM object. Holding the object as 'dynamic' (and
    /// invoking through IDispatch at first call) avoids any compile-time
    /// dependency on CorelDRAW's type library.
    /// 
    /// Host information read here:
    ///   - read Application.Name/Version (proves the bridge is wired)
    ///   - read ActiveDocument.Name + Units (UI display)
    ///   - read Selection.Shapes.Count  (UI display)
    /// All bridge calls are defensive -- if anything fails the panel still
    /// runs and shows placeholders.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private const double HpglUnitsPerInch = 1016d;
        private const double ExtraInsetMm = 5d;
        private const double PitchMultiplier = 4d;
        private const int MaxId = 1048573;
        private const string DefaultDtPath = "c:\\MimakiTools\\CuttingLink\\CuttingLink\\DT";

        private readonly dynamic _app;

        public CorelHostBridge(object corelApp)
        {
            // Null is rejected here, so every later member access on the host object can assume a
            // bound instance.
            _app = corelApp ?? throw new ArgumentNullException(nameof(corelApp));
        }

        public HostInfo GetHostInfo()
        {
            var info = new HostInfo();
            info.AppName = SafeString(() => (string)_app.Name, "CorelDRAW");
            // Each version part has its own fallback, so a host missing VersionBuild yields
            // "maj.min" rather than failing; e.g. 24, 0 and no build give "24.0".
            info.Version = SafeString(() =>
            {
                string maj = SafeString(() => _app.VersionMajor.ToString(), "?");
                string min = SafeString(() => _app.VersionMinor.ToString(), "?");
                string bld = SafeString(() => _app.VersionBuild.ToString(), null);
                return bld == null ? maj + "." + min : maj + "." + min + "." + bld;
            }, "?");

            // Everything below touches the active document; a throw anywhere falls to the catch,
            // which fills placeholders so the panel keeps running.
            try
            {
                var doc = _app.ActiveDocument;
                if (doc == null)
                {
                    info.DocumentName = "<no active document>";
                    info.Units        = "-";
                    // -1 marks "no count available", kept apart from a real selection of zero
                    // shapes.
                    info.SelectionCount = -1;
                    return info;
                }
                info.DocumentName = SafeString(() => (string)doc.Name, "<unknown document>");
                // The unit is read as an int and formatted, so Units shows "-" if either step
                // throws.
                info.Units        = SafeString(() => FormatUnit((int)doc.Unit), "-");

                // A selection failure is reported in BridgeError but leaves the document name and
                // units already read.
                string selErr = null;
                info.SelectionCount = TryGetSelectionCount(doc, out selErr);
                if (!string.IsNullOrEmpty(selErr))
                {
                    info.BridgeError = "selection: " + selErr;
                }
            }
            catch (Exception ex)
            {
                info.DocumentName   = "<error>";
                info.Units          = "-";
                info.SelectionCount = -1;
                info.BridgeError    = "document: " + ex.Message;
            }
            return info;
        }
    }
}
