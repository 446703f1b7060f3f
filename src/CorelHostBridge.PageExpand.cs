/*
 * Enlarges the active page by a margin on every side through dynamic property access, so each read
 * or write that fails is skipped.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge
    {
        private void TryExpandActivePage(dynamic doc, double addDoc)
        {
            if (addDoc <= 0) return;
            try {
                dynamic page = doc.ActivePage;
                if (page == null) return;
                double px = 0, py = 0, sw = 0, sh = 0;
                try { px = (double)page.PositionX; } catch { }
                try { py = (double)page.PositionY; } catch { }
                try { sw = (double)page.SizeWidth; } catch { }
                try { sh = (double)page.SizeHeight; } catch { }
                // Sizes that cannot be read stay zero, so the page is left unchanged.
                if (sw <= 0 || sh <= 0) return;
                try { page.PositionX = px - addDoc; } catch { }
                try { page.PositionY = py - addDoc; } catch { }
                // For example, width 100 with margin 5 becomes 110 once X has shifted left by 5.
                try { page.SizeWidth = sw + addDoc * 2; page.SizeHeight = sh + addDoc * 2; return; } catch { }
                // This runs only when setting the width or height above threw.
                try { page.SetSize(sw + addDoc * 2, sh + addDoc * 2); } catch { }
            } catch (Exception ex) {
                PanelLauncherLog.Warn("TryExpandActivePage: " + ex.Message);
            }
        }
    }
}
