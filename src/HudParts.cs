using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// A horizontal heading tape: ticks every 5 degrees, a number every 15, a
    /// cardinal every 90, with optional markers. The vanilla mode writes the
    /// heading and one line per marker instead.
    /// </summary>
    internal class CompassPart : HudPart
    {
        public const int CanvasW = 240;
        public const int CanvasH = 40;
        // Authored around CanvasW/2: the composition stays centred.

        public override string Title { get { return "Compass"; } }

        public override void BuildPart()
        {
            Interval = 0.05f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
            Draw(f, s, H3udPlugin.S.CompassFov, H3udPlugin.S.CompassMarkers);
        }

        /// <summary>
        /// The tape and its markers painted into any frame, using the
        /// configured marker band.
        /// </summary>
        public static void Draw(HudFrame f, HudSnapshot s, float fov, bool showMarkers)
        {
            Draw(f, s, fov, showMarkers, H3udPlugin.S.MarkerBand);
        }

        public static void Draw(HudFrame f, HudSnapshot s, float fov, bool showMarkers, float band)
        {
            if (f.Vanilla) { DrawVanilla(f, s, showMarkers, band); return; }
            int w = f.W;
            int cx = w / 2;
            if (fov < 20f) fov = 20f;
            float dotsPerDeg = w / fov;

            Plate(f);
            for (int deg = 0; deg < 360; deg += 5)
            {
                float rel = HudMath.ShortestDelta(s.Heading, deg);
                if (Mathf.Abs(rel) > fov * 0.5f) continue;
                int x = cx + Mathf.RoundToInt(rel * dotsPerDeg);
                bool major = deg % 15 == 0;
                int th = major ? 10 : 4;
                f.VLine(x, 25 - th, th, major ? HudPalette.White : HudPalette.Dark);
                if (!major) continue;
                string label;
                Color32 labelC;
                if (deg % 90 == 0) { label = HudMath.Cardinal(deg); labelC = HudPalette.Amber; }
                else { label = deg.ToString("000"); labelC = HudPalette.Dim; }
                f.TextCenter(x, 27, label, labelC);
            }

            // Center reference: a small amber triangle between tape and labels.
            f.TriangleDown(cx, 12, 6, HudPalette.Amber);

            if (showMarkers) DrawMarkers(f, s, cx, dotsPerDeg, fov, band);
        }

        /// <summary>
        /// " UP" or " DOWN" when a marker lies above or below the given band,
        /// otherwise nothing.
        /// </summary>
        private static string HeightSuffix(float height, float band)
        {
            int ah = HudMath.LevelArrow(height, band);
            return ah > 0 ? " UP" : (ah < 0 ? " DOWN" : "");
        }

        private static void DrawVanilla(HudFrame f, HudSnapshot s, bool showMarkers, float band)
        {
            f.Text(0, 0, "HDG " + Mathf.RoundToInt(s.Heading).ToString("000")
                + " " + HudMath.Cardinal(s.Heading), HudPalette.White);
            if (!showMarkers || !s.TnhOk || s.Markers == null) return;
            // Every marker, hold and supply alike, one line each.
            for (int i = 0; i < s.MarkerCount; i++)
            {
                var m = s.Markers[i];
                f.Text(0, 0, (m.IsHold ? "HOLD " : "SUPP ")
                    + HudMath.FormatDistance(m.Distance) + " "
                    + HudMath.Cardinal(m.Bearing) + HeightSuffix(m.Height, band),
                    m.IsHold ? HudPalette.Amber : HudPalette.Green);
            }
        }

        private static void DrawMarkers(HudFrame f, HudSnapshot s, int cx,
                                       float dotsPerDeg, float fov, float band)
        {
            if (!s.TnhOk || s.Markers == null) return;
            for (int i = 0; i < s.MarkerCount; i++)
            {
                var m = s.Markers[i];
                float rel = HudMath.ShortestDelta(s.Heading, m.Bearing);
                if (Mathf.Abs(rel) > fov * 0.5f - 4f) continue;
                int x = cx + Mathf.RoundToInt(rel * dotsPerDeg);
                Color32 col = m.IsHold ? HudPalette.Amber : HudPalette.Green;
                f.TextCenter(x, 2, m.IsHold ? "H" : "S", col);
                // Below the letter: a short stem when the marker is level,
                // otherwise a small up or down arrow.
                int ah = HudMath.LevelArrow(m.Height, band);
                if (ah == 0) { f.VLine(x, 9, 3, col); continue; }
                f.HLine(ah > 0 ? x : x - 2, 9, ah > 0 ? 1 : 5, col);
                f.HLine(x - 1, 10, 3, col);
                f.HLine(ah > 0 ? x - 2 : x, 11, ah > 0 ? 5 : 1, col);
            }
        }
    }

    /// <summary>
    /// The status line: the phase and level, or the hold and its state when
    /// there is one; the heading outside Take and Hold.
    /// </summary>
    internal class StatusPart : HudPart
    {
        public const int CanvasW = 210;
        public const int CanvasH = 14;
        public override string Title { get { return "Status"; } }

        public override void BuildPart()
        {
            Interval = 0.1f;
            Create(CanvasW, CanvasH);
        }

        protected override void Compose(HudFrame f, HudSnapshot s) { Draw(f, s); }

        public static void Draw(HudFrame f, HudSnapshot s)
        {
            Plate(f);
            string left;
            Color32 lc = HudPalette.White;
            if (s.TnhOk)
            {
                if (s.HoldOk)
                {
                    string t = s.HoldTimer > 0.5f ? " " + HudMath.FormatClock(s.HoldTimer) : "";
                    left = s.PhaseName + " " + s.HoldNumber + "/" + s.HoldTotal + "  "
                        + s.HoldStateName + t;
                }
                else
                {
                    left = s.PhaseName + " " + Mathf.Max(1, s.Level) + "/"
                        + Mathf.Max(1, s.MaxLevels);
                }
                lc = s.HoldOk ? HudPalette.White : HudPalette.Amber;
            }
            else
            {
                left = "HDG " + Mathf.RoundToInt(s.Heading).ToString("000");
            }
            f.Text(4, 3, left, lc);
            if (s.TnhOk && s.HoldOk)
            {
                string right = HudMath.FormatDistance(s.HoldDistance) + " "
                    + HudMath.Cardinal(s.HoldBearing);
                f.TextRight(f.W - 5, 3, right, HudPalette.Dim);
            }
        }
    }

    /// <summary>
    /// Score, multiplier, level and tokens. Wanted only in Take and Hold.
    /// </summary>
    internal class ScorePart : HudPart
    {
        public const int CanvasW = 132;
        public const int CanvasH = 24;
        public override string Title { get { return "Score"; } }

        public override void BuildPart()
        {
            Interval = 0.2f;
            Create(CanvasW, CanvasH);
        }

        public override bool Wanted(HudSnapshot s) { return s.TnhOk; }

        protected override void Compose(HudFrame f, HudSnapshot s) { Draw(f, s); }

        public static void Draw(HudFrame f, HudSnapshot s)
        {
            Plate(f);
            if (!s.TnhOk)
            {
                // Outside Take and Hold a direct draw shows a dimmed placeholder.
                f.Text(4, 3, "SCORE", HudPalette.Dim);
                f.TextRight(f.W - 5, 3, "--", HudPalette.Dim);
                return;
            }
            f.Text(4, 3, "SCORE", HudPalette.Amber);
            f.TextRight(f.W - 5, 3, HudMath.FormatScore(s.Score), HudPalette.White);
            string info = "×" + s.Mult + "  LV "
                + Mathf.Max(1, s.Level) + "/" + Mathf.Max(1, s.MaxLevels)
                + "  T" + s.Tokens;
            f.Text(4, 14, info, HudPalette.Dim);
        }
    }
}
