/*
 * Draws pixel graphics into a CPU-side Color32 buffer and pushes it to a Unity texture. DotSurface
 * clips every primitive through Plot or Fill and sets Dirty on each write. DotCanvas pairs a
 * surface with a point-filtered RGBA32 texture. Callers draw first, then call Apply, which uploads
 * only when Dirty is set and then clears the flag. Release destroys the texture when the canvas is
 * no longer needed.
 */
using UnityEngine;

namespace Dravirix.H3UD
{
    // ---------------- shared dot surface: raw Color32 px + packed glyph font ----------------
    internal class DotSurface
    {
        public readonly int W, H;
        public readonly Color32[] Px;
        public bool Dirty;

        public DotSurface(int w, int h)
        {
            // Both sizes are clamped to at least 1, so the buffer is never empty.
            W = Mathf.Max(1, w); H = Mathf.Max(1, h);
            Px = new Color32[W * H];
            Clear(new Color32(0, 0, 0, 0));
        }
        /// <summary>
        /// Flips y so that y=0 is the top row, because Texture2D pixel arrays start at the bottom
        /// row; with H=10, y=0 maps to offset 9*W. There is no bounds check here, so callers must
        /// clip first.
        /// </summary>
        public int Index(int x, int y) { return (H - 1 - y) * W + x; }
        public void Clear(Color32 c) { var px = Px; for (int i = 0; i < px.Length; i++) px[i] = c; Dirty = true; }
        public void Plot(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            Px[Index(x, y)] = c; Dirty = true;
        }
        public void Fill(int x, int y, int w, int h, Color32 c)
        {
            // Clips the rectangle to the surface; a zero or negative w or h draws nothing but
            // still marks the surface dirty.
            int x0 = Mathf.Max(0, x), y0 = Mathf.Max(0, y), x1 = Mathf.Min(W, x + w), y1 = Mathf.Min(H, y + h);
            for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++) Px[Index(xx, yy)] = c;
            Dirty = true;
        }
        public void Frame(int x, int y, int w, int h, Color32 c)
        {
            HLine(x, y, w, c); HLine(x, y + h - 1, w, c); VLine(x, y, h, c); VLine(x + w - 1, y, h, c);
        }
        public void HLine(int x, int y, int len, Color32 c) { for (int i = 0; i < len; i++) Plot(x + i, y, c); }
        public void VLine(int x, int y, int len, Color32 c) { for (int i = 0; i < len; i++) Plot(x, y + i, c); }
        /// <summary>
        /// Draws a 5x7 glyph in which bit 0x10 of each row is the leftmost column. It returns an
        /// advance of 6, which is five pixels plus a one-pixel gap.
        /// </summary>
        public int Glyph(int x, int y, char ch, Color32 c)
        {
            int gi = DotFont.IndexOf(ch);
            for (int row = 0; row < 7; row++)
            {
                int bits = DotFont.Row(gi, row);
                for (int col = 0; col < 5; col++)
                    if ((bits & (0x10 >> col)) != 0) Plot(x + col, y + row, c);
            }
            return 6;
        }
        public int Text(int x, int y, string s, Color32 c)
        {
            if (string.IsNullOrEmpty(s)) return x;
            int cx = x;
            // A space only advances the pen by the glyph width, without drawing.
            for (int i = 0; i < s.Length; i++) { if (s[i] == ' ') cx += 6; else cx += Glyph(cx, y, s[i], c); }
            return cx;
        }
        public int TextWidth(string s) { return DotFont.Measure(s); }
        public void TextRight(int rightX, int y, string s, Color32 c) { Text(rightX - TextWidth(s), y, s, c); }
        /// <summary>
        /// Integer division rounds the half-width down, so odd widths sit one pixel left of true
        /// center.
        /// </summary>
        public void TextCenter(int centerX, int y, string s, Color32 c) { Text(centerX - TextWidth(s) / 2, y, s, c); }
        public void TriangleDown(int cx, int y, int size, Color32 c)
        {
            // pixel triangle pointing down, one row per step of size
            for (int r = 0; r < size; r++)
            {
                // Each row narrows by integer halving; with size 5 the row widths are 5, 5, 3, 3,
                // 1, all centered on cx.
                int half = (size - r) / 2;
                HLine(cx - half, y + r, half * 2 + 1, c);
            }
        }
    }

    // dot canvas: texture + surface.
    internal class DotCanvas
    {
        public readonly DotSurface Surf;
        private Texture2D _tex;

        public int W { get { return Surf.W; } }
        public int H { get { return Surf.H; } }
        public Texture2D Texture { get { return _tex; } }

        public DotCanvas(string name, int w, int h)
        {
            Surf = new DotSurface(w, h);
            _tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            _tex.name = name;
            _tex.filterMode = FilterMode.Point;
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.hideFlags = HideFlags.HideAndDontSave;
        }
        public void Clear(Color32 c) { Surf.Clear(c); }
        public void Apply()
        {
            // Skips the costly upload when nothing changed or after Release.
            if (!Surf.Dirty || _tex == null) return;
            _tex.SetPixels32(Surf.Px);
            _tex.Apply(false);
            Surf.Dirty = false;
        }
        /// <summary>
        /// Nulling the field makes later Apply calls do nothing.
        /// </summary>
        public void Release() { if (_tex != null) { UnityEngine.Object.Destroy(_tex); _tex = null; } }
    }
}
