/*
 * Draws a heading tape whose visible span is the configured field of view, so each degree maps to
 * width/fov dots around the centre pointer. Ticks and marker bearings are placed the same way: by
 * their signed degree offset from the heading, culled when outside half the field. A vanilla frame
 * instead gets plain text lines. Markers come from the snapshot's TNH data and carry a height cue,
 * which HudMath.LevelArrow derives from each marker's height against the marker band.
 */
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Top strip: a compass tape with the heading, and the hold and supply
    /// marks sitting on the tape at their bearing.
    /// </summary>

    // ---------- COMPASS ----------

    internal class CompassPart : HudPart
    {
        public const int CanvasW = 240;
        public const int CanvasH = 40;
        public override string Title { get { return "Compass"; } }
        public override void BuildPart()
        {
            Interval = 0.05f; // heading follows fast turns
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.CompassFov, H3udPlugin.S.CompassMarkers);
        }

        /// <summary>
        /// This overload reads the marker band from settings. The other overload takes the band
        /// explicitly.
        /// </summary>
        public static void Draw(HudFrame f, HudSnapshot s, float fov, bool showMarkers)
        {
        // Uses the configured marker band.
        Draw(f, s, fov, showMarkers, H3udPlugin.S.MarkerBand);
        }
        public static void Draw(HudFrame f, HudSnapshot s, float fov, bool showMarkers,
        float band)
        {
            if (f.Vanilla)
            {
                DrawVanilla(f, s, showMarkers, band); // fallback: plain text lines
                return;
            }
            int cx = f.W / 2;
            // The floor of 20 degrees caps the scale at 12 dots per degree on the 240-dot canvas.
            if (fov < 20f)
            {
                fov = 20f;
            }
            // For example, a fov of 90 on 240 dots gives about 2.67 dots per degree.
            float scale = f.W / fov; // tape spans fov degrees left-right
            Plate(f);

            // Heading tape: a tick every 5 degrees, bold every 15 with its number.
            for (int deg = 0; deg < 360; deg += 5)
            {
                // rel acts as a signed degree offset: its size culls ticks beyond half the field,
                // and its sign places the tick left or right of centre.
                float rel = HudMath.ShortestDelta(s.Heading, deg);
                if (UnityEngine.Mathf.Abs(rel) > fov * 0.5f) continue;
                int x = cx + UnityEngine.Mathf.RoundToInt(rel * scale);
                // Every third tick is major. Multiples of 90 get a cardinal label in amber; others
                // get a zero-padded three-digit number, such as "045".
                bool major = deg % 15 == 0;
                // Ticks grow upward from y 25: a major tick covers y 15–24, a minor one y 21–24.
                int h = major ? 10 : 4;
                f.VLine(x, 25 - h, h,
                    major ? HudPalette.White : HudPalette.Dark);
                if (major)
                {
                    string lab;
                    Color32 labCol;
                    if (deg % 90 == 0)
                    {
                        lab = HudMath.Cardinal(deg);
                        labCol = HudPalette.Amber;
                    }
                    else
                    {
                        lab = deg.ToString("000");
                        labCol = HudPalette.Dim;
                    }
                    f.TextCenter(x, 27, lab, labCol);
                }
            }

            // ▼ pointer at the exact heading.
            f.TriangleDown(cx, 12, 6, HudPalette.Amber);

            // Route marks on the same tape.
            if (showMarkers)
            {
                DrawMarkers(f, s, cx, scale, fov, band);
            }
        }

        private static string HeightSuffix(float height, float band)
        {
            int arrow = HudMath.LevelArrow(height, band);
            return arrow > 0 ? " UP" : (arrow < 0 ? " DOWN" : "");
        }

        private static void DrawVanilla(HudFrame f, HudSnapshot s, bool showMarkers, float band)
        {
            f.Text(0, 0, "HDG " + UnityEngine.Mathf.RoundToInt(s.Heading).ToString("000")
                + " " + HudMath.Cardinal(s.Heading), HudPalette.White);
            // Marker lines need TNH data and a marker array. Only the first MarkerCount entries
            // are read.
            if (!showMarkers || !s.TnhOk || s.Markers == null) return;
            for (int i = 0; i < s.MarkerCount; i++)
            {
                HudMarker m = s.Markers[i];
                string word = "HOLD ";
                Color32 col = HudPalette.Amber;
                if (m.Kind == HudMarkerKind.Brief)
                {
                    word = "ENC ";
                    col = HudPalette.Red;
                }
                else if (m.Kind == HudMarkerKind.Supply)
                {
                    word = "SUPP ";
                    col = HudPalette.Green;
                }
                f.Text(0, 0, word + HudMath.FormatDistance(m.Distance)
                    + " " + HudMath.Cardinal(m.Bearing) + HeightSuffix(m.Height, band), col);
            }
        }

        private static void DrawMarkers(HudFrame f, HudSnapshot s, int cx, float dotsPerDeg,
            float fov, float band)
        {
            if (!s.TnhOk || s.Markers == null) return;
            for (int i = 0; i < s.MarkerCount; i++)
            {
                HudMarker m = s.Markers[i];
                float rel = HudMath.ShortestDelta(s.Heading, m.Bearing);
                // The 4-degree margin keeps marks clear of the tape ends. With fov 90, marks are
                // drawn only within ±41 degrees.
                if (UnityEngine.Mathf.Abs(rel) > fov * 0.5f - 4f) continue; // off the tape: not drawn
                int x = cx + UnityEngine.Mathf.RoundToInt(rel * dotsPerDeg);
                Color32 col;
                // The height cue sits 3 rows under the glyph, starting one row higher under the
                // diamond.
                int levelY = 9;
                if (m.Kind == HudMarkerKind.Brief)
                {
                    col = HudPalette.Red;
                    f.Diamond(x, 2, col);
                    levelY = 8;
                }
                else if (m.Kind == HudMarkerKind.Supply)
                {
                    col = HudPalette.Green;
                    f.TextCenter(x, 2, "S", col);
                }
                else
                {
                    col = HudPalette.Amber;
                    f.TextCenter(x, 2, "H", col);
                }
                // Altitude cue under the mark: a short stroke when level,
                // a small arrow pointing up or down otherwise.
                int level = HudMath.LevelArrow(m.Height, band);
                if (level == 0)
                {
                    f.VLine(x, levelY, 3, col);
                }
                else
                {
                    // The three rows form an arrow. Up is 1, 3, then 5 dots wide, with the point
                    // on top; down is 5, 3, then 1, with the point at the bottom.
                    f.HLine(level > 0 ? x : x - 2, levelY, level > 0 ? 1 : 5, col);
                    f.HLine(x - 1, levelY + 1, 3, col);
                    f.HLine(level > 0 ? x - 2 : x, levelY + 2, level > 0 ? 5 : 1, col);
                }
            }
        }
    }
}
