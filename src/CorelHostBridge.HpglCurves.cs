namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// IHostBridge implementation through the CorelDRAW object model.
    /// </summary>
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        /// <summary>
        /// Returns null when no outline can be obtained; otherwise the result of CurveNodesToHpgl
        /// on a flattened polyline (to curveTolerance, in document units, when one is given), or
        /// on the raw curve if flattening fails.
        /// </summary>
        private static string ShapeCurveToHpgl(PageBox page, int docUnit, dynamic shape, double curveTolerance)
        {
            dynamic curve = null;
            dynamic tmp   = null;

            try { curve = shape.DisplayCurve; } catch {}

            if (curve == null)
            {
                try { curve = shape.Curve; } catch {}
            }
            if (curve == null)
            {
                // The duplicate is converted rather than the original, so the user's shape is
                // never altered; the finally block deletes it.
                try { tmp = shape.Duplicate(); tmp.ConvertToCurves(); curve = tmp.Curve; } catch { curve = null; }
            }

            try
            {
                if (curve == null) return null;

                dynamic polyline = null;
                if (curveTolerance > 0) try { polyline = curve.GetPolyline(curveTolerance); } catch {}
                if (polyline == null) try { polyline = curve.GetPolyline(128); } catch {}
                if (polyline == null) try { polyline = curve.GetPolyline(64); } catch {}
                // Falls back to the unflattened curve when every GetPolyline call fails.
                if (polyline == null) polyline = curve;

                return CurveNodesToHpgl(page, docUnit, polyline);
            }
            finally
            {
                if (tmp != null)
                {
                    try { tmp.Delete(); } catch {}
                }
            }
        }
    }
}
