namespace Dravirix.H3UD
{
    /// <summary>
    /// Grenade awareness: every live grenade as a lozenge pinned to the
    /// canvas edge in its direction, flickering in the close color inside
    /// the danger range.
    /// </summary>
    // ---------- GRENADE AWARENESS ----------

    internal class GrenadePart : HudPart
    {
        public const int CanvasW = 240;
        public const int CanvasH = 160;
        private static UnityEngine.Color32 _close =
            new UnityEngine.Color32(255, 74, 64, 255);
        private static UnityEngine.Color32 _far =
            new UnityEngine.Color32(255, 255, 255, 255);
        private static int _icon = 4;
        public static void SetLook(UnityEngine.Color32 far,
            UnityEngine.Color32 close, int iconDots)
        {
            _far = far;
            _close = close;
            _icon = UnityEngine.Mathf.Clamp(iconDots, 1, 12);
        }
        private static readonly System.Collections.Generic.List<ThreatDot> _dots =
            new System.Collections.Generic.List<ThreatDot>();
        public override string Title { get { return "Grenades"; } }
        protected override bool Overlay { get { return true; } }
        public override void BuildPart()
        {
            Interval = 0.05f;
            Create(CanvasW, CanvasH);
        }

        public override bool Wanted(HudSnapshot s)
        {
            // Only while a grenade is live.
            return ThreatReader.Current.Count > 0;
        }

        protected override void Compose(HudFrame f, HudSnapshot s)
        {
        FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
        if (body == null || body.Head == null) { return; }
        _dots.Clear(); // reused list: no per-tick garbage
        var all = ThreatReader.Current;
        for (int i = 0; i < all.Count; i++)
        {
            ThreatDot d;
            d.Local = transform.InverseTransformPoint(all[i].Pos);
            d.Dist = all[i].Dist;
            _dots.Add(d);
        }
        UnityEngine.Vector3 eyeLocal = transform.InverseTransformPoint(body.Head.position);
            Draw(f, _dots, eyeLocal, f.W, f.H,
                ThreatReader.DangerMetres, _icon, _far, _close,
                HudPart.Now);
        }
        public static void Draw(HudFrame f, System.Collections.Generic.List<ThreatDot> dots,
            UnityEngine.Vector3 eyeLocal, int w, int h, float dangerMetres, int iconDots,
            UnityEngine.Color32 far, UnityEngine.Color32 close, float now)
        {
            if (f.Vanilla) return; // no dot drawing in the vanilla fallback
            for (int i = 0; i < dots.Count; i++)
            {
                bool danger = dots[i].Dist <= dangerMetres;
                if (danger && ((int)(now * 6f) & 1) == 1) continue; // close = hectic flicker
                UnityEngine.Vector2 p = ProjectToDots(dots[i].Local, eyeLocal, w, h);
                int r = UnityEngine.Mathf.Clamp(iconDots, 1, 12);
                int cx = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(p.x),
                    r, UnityEngine.Mathf.Max(r, w - 1 - r));
                int cy = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(p.y),
                    r, UnityEngine.Mathf.Max(r, h - 1 - r));
                Icon(f, cx, cy, r, danger ? close : far);
            }
        }

        public static void Icon(HudFrame f, int cx, int cy, int radius,
            UnityEngine.Color32 c)
        {
            int rr = UnityEngine.Mathf.Clamp(radius, 1, 12);
            if (rr <= 1) { f.HLine(cx, cy, 1, c); return; } // radius 1: a single dot
            for (int row = -rr; row <= rr; row++)
            {
                int half = rr - UnityEngine.Mathf.Abs(row);
                f.HLine(cx - half, cy + row, half * 2 + 1, c);
            }
        }

        /// <summary>
        /// Project a local point onto the canvas: its horizontal direction
        /// from the eye, placed on the ellipse just inside the canvas edge.
        /// </summary>
        public static UnityEngine.Vector2 ProjectToDots(UnityEngine.Vector3 target,
            UnityEngine.Vector3 eyeLocal, int w, int h)
        {
            UnityEngine.Vector3 v = target - eyeLocal;
            // Horizontal direction, mirrored on both axes.
            float hx = -v.x;
            float hz = -v.z;
            float hlen = UnityEngine.Mathf.Sqrt(hx * hx + hz * hz);
            float ux;
            float uz;
            if (hlen < 0.02f)
            {
                ux = 0f; // straight above or below: pin to the top
                uz = 1f;
            }
            else
            {
                ux = hx / hlen;
                uz = hz / hlen;
            }
            float rx = w * 0.5f - 4f;
            float ry = h * 0.5f - 4f;
            return new UnityEngine.Vector2(
                w * 0.5f + ux * rx,
                h * 0.5f - uz * ry);
        }
    }
}
