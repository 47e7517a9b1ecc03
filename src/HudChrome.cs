using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Edit-mode chrome for a HUD part: which resize/move handle a point
    /// hits, and the overlay that draws those handles.
    /// </summary>
    internal static class HudChrome
    {
        public static readonly Color32 HandleColor =
            new Color32(120, 236, 160, 255); // Tarkov green: HUD-editor chrome.
        public const int AxisNone = 0;
        public const int AxisW = 1;
        public const int AxisH = 2;
        public const int AxisMove = 3;
        private const int AxisPad = 6;
        private const int AxisBand = 12;

        /// <summary>
        /// Which edit affordance the point (px,py) grabbed on a (w x h)-dot
        /// HUD; outside all three means no hit.
        /// </summary>
        public static int HitBand(int w, int h, int px, int py)
        {
            if (px < -(AxisPad) || py < -(AxisPad) ||
                px >= w + AxisPad || py >= h + AxisPad)
            {
                return AxisNone;
            }
            if (px >= w - AxisBand && py >= h / 6 && py <= h * 5 / 6)
            {
                return AxisW; // W: right band
            }
            if (py < AxisBand && px >= w / 6 && px <= w * 5 / 6)
            {
                return AxisH; // H: top band
            }
            if (px <= w / 3 && py >= h * 2 / 3)
            {
                return AxisMove; // whole bottom-left corner block = move
            }
            return AxisNone;
        }

        /// <summary>
        /// Mark a HUD for edit: the draggable-axis affordances plus a one-line
        /// label, all drawn inside the HUD's own rectangle.
        /// </summary>
        public static void EditOverlay(DotSurface c, int w, int h, string label)
        {
            EditOverlay(c, w, h, label, AxisNone);
        }

        /// <summary>
        /// Same editing tabs, but INVERTED on the hovered or grabbed axis:
        /// full green fill with dark grip bar and glyph, so it is clear
        /// which edge is held.
        /// </summary>
        public static void EditOverlay(DotSurface c, int w, int h, string label, int hoverAxis)
        {
        if (c == null || w <= 0 || h <= 0)
        {
            return;
        }

        Color32 hd = HandleColor;
        Color32 gold = new Color32(255, 236, 140, 255); // frame: "editing this one" gold
        Color32 ink = new Color32(0, 0, 0, 255); // backing chip behind the tab text

            // Side tab: the right edge drags the width.
            int wx = w - AxisBand;
            bool wHot = hoverAxis == AxisW;
            bool hHot = hoverAxis == AxisH;
            bool mHot = hoverAxis == AxisMove;
            c.Fill(wx, h / 6, AxisBand, h * 2 / 3, wHot ? hd : ink);
            c.VLine(wx + AxisBand / 2, h / 6 + 3,
                h * 2 / 3 - 6, wHot ? ink : hd); // grip bar
            c.Text(wx + 3, h / 2 - 3, "W", wHot ? ink : hd); // vertical glyph
            // Top tab: the mirrored H drag -- top-edge height resize.
            int hy = w / 6;
            int tw = w * 2 / 3;
            c.Fill(hy, 0, tw, AxisBand, hHot ? hd : ink);
            c.HLine(hy + 3, 10, tw - 6, hHot ? ink : hd);
            c.Text(hy + 3, 2, "H", hHot ? ink : hd);
            // Bottom-left corner block: the WHOLE HUD is grabbable to move.
            int margin = 0;
            int by = h * 2 / 3;
            int movew = w / 3;
            int moveh = h - (h * 2 / 3);
            c.Frame(margin, by, movew, moveh, mHot ? gold : hd);
            c.Frame(margin + 1, by + 1, movew - 2, moveh - 2, mHot ? gold : hd);
            if (movew >= 28 && moveh >= 9)
            {
                c.TextCenter(margin + movew / 2, by + moveh / 2 - 3, "MOVE", mHot ? gold : hd);
            }
            // Frame the whole edited HUD gold while an axis is hot.
            if (wHot || hHot || mHot)
            {
                c.Frame(0, 0, w, h, gold);
            }

            // Label, trimmed to the room right of the move block.
            if (!string.IsNullOrEmpty(label) && h >= 24)
            {
                int maxChars = Mathf.Max(4, (w - movew - 22) / 6);
                c.TextRight(w - 14, h - 9,
                    HudMath.Trim(label, maxChars), hd);
            }

            c.Frame(0, 0, w, h, (wHot || hHot || mHot) ? gold : hd);
        }
    }
}
