using System.Collections.Generic;
using UnityEngine;

namespace Dravirix.H3UD
{
    /// <summary>
    /// Everything a panel paints with.
    ///
    /// In vanilla mode the text calls collect whole lines for the part's text
    /// mesh and all dot art is skipped. Otherwise everything is drawn into the
    /// canvas, shifted down by PadY.
    /// </summary>
    internal class HudFrame
    {
        public DotSurface Canvas;
        /// <summary>Whether this frame targets the mesh text lines rather than the canvas.</summary>
        public bool Vanilla;
        /// <summary>Rows by which the canvas is taller than the surface, split symmetrically.</summary>
        public int PadY;
        public int W
        {
            get { return Canvas == null ? 0 : Canvas.W; }
        }
        public int H
        {
            get { return Canvas == null ? 0 : Canvas.H; }
        }
        public readonly List<string> Lines = new List<string>();

        public void Text(int x, int y, string s, Color32 c)
        {
            if (Vanilla) { if (!string.IsNullOrEmpty(s)) { Lines.Add(s); } return; }
            Canvas.Text(x, y + PadY, s, c);
        }

        public void TextRight(int rightX, int y, string s, Color32 c)
        {
            if (Vanilla) { if (!string.IsNullOrEmpty(s)) { Lines.Add(s); } return; }
            Canvas.TextRight(rightX, y + PadY, s, c);
        }

        public void TextCenter(int cx, int y, string s, Color32 c)
        {
            if (Vanilla) { if (!string.IsNullOrEmpty(s)) { Lines.Add(s); } return; }
            Canvas.TextCenter(cx, y + PadY, s, c);
        }

        /// <summary>
        /// Plain fills and frames are dot art, so the vanilla mode omits them:
        /// its text is one line per entry and has nowhere to put a block.
        /// </summary>
        public void Fill(int x, int y, int w, int h, Color32 c)
        {
            if (!Vanilla) Canvas.Fill(x, y + PadY, w, h, c);
        }

        public void Frame(int x, int y, int w, int h, Color32 c)
        {
            if (!Vanilla) Canvas.Frame(x, y + PadY, w, h, c);
        }

        public void HLine(int x, int y, int len, Color32 c)
        {
            if (!Vanilla) Canvas.HLine(x, y + PadY, len, c);
        }

        public void VLine(int x, int y, int len, Color32 c)
        {
            if (!Vanilla) Canvas.VLine(x, y + PadY, len, c);
        }

        public void TriangleDown(int cx, int y, int size, Color32 c)
        {
            if (!Vanilla) Canvas.TriangleDown(cx, y + PadY, size, c);
        }

        /// <summary>
        /// A radius-2 diamond (rows of 1, 3, 5, 3, 1 dots) centred on x, its top
        /// row at y.
        /// </summary>
        public void Diamond(int x, int y, Color32 c)
        {
            if (Vanilla) return;
            for (int row = 0; row < 5; row++)
            {
                int half = 2 - Mathf.Abs(row - 2);
                Canvas.HLine(x - half, y + row + PadY, half * 2 + 1, c);
            }
        }

        /// <summary>Horizontal bar: a track with a filled portion.</summary>
        public void Bar(int x, int y, int w, int h, float value, float max, Color32 fg, Color32 track)
        {
            if (Vanilla) return;
            Canvas.Fill(x, y + PadY, w, h, track);
            int filled = HudMath.BarCells(value, max, w);
            if (filled > 0) Canvas.Fill(x, y + PadY, filled, h, fg);
        }
    }

    /// <summary>
    /// One panel: a quad textured from a DotCanvas (the dot-matrix modes),
    /// with a TextMesh beside it for the vanilla mode.
    ///
    /// Materials are created on first use in FacePlayer; callers build the
    /// geometry with Create.
    /// </summary>
    internal abstract class HudPart : MonoBehaviour
    {
        public PartId Id;
        public string EditLabel = "";
        public float Interval = 0.1f;
        public bool Visible = true;
        public float NextRefresh;

        private readonly HudFrame _frame = new HudFrame();
        private float _yaw = 180f;
        private float _dotSize = 0.0016f;
        private float _builtDot = -1f;
        private float _builtCurve = -1f;
        private float _vanillaSize = 0.0015f;
        private bool _onTop = true;

        protected DotCanvas Canvas;
        protected MeshRenderer MR;
        protected TextMesh Vanilla;
        private MeshFilter _filter;
        private Material _matTop;
        private Material _matDepth;
        private int _w, _h;
        private int _builtW, _builtH;
        private bool _vanillaMode;

        /// <summary>Shared time value for the current layout pass.</summary>
        public static float Now;

        public abstract string Title { get; }

        /// <summary>An overlay panel has no plate: its canvas clears to transparent.</summary>
        protected virtual bool Overlay { get { return false; } }

        public abstract void BuildPart();
        protected abstract void Compose(HudFrame f, HudSnapshot s);

        /// <summary>Yaw only; the pitch is left at zero.</summary>
        public void SetYaw(float yawDeg)
        {
            if (Mathf.Abs(_yaw - yawDeg) < 0.01f) return;
            _yaw = yawDeg;
            transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        public bool Editing;
        public int HoverAxis;
        public const int BandPx = 12;
        public const int MinW = 24;
        public const int MaxW = 480;
        public const int MinH = 8;
        public const int MaxH = 160;

        public int DotW { get { return _w; } }
        public int DotH { get { return _h; } }
        public float DotMeters { get { return _dotSize; } }
        /// <summary>Dots before any resize; the text composition is authored against this.</summary>
        public int BaseW { get; private set; }
        public int BaseH { get; private set; }
        public int WidthDots { get { return _w; } }
        public int HeightDots { get { return _h; } }
        public float WidthMetres { get { return _w * _dotSize; } }
        public float HeightMetres { get { return _h * _dotSize; } }

        /// <summary>
        /// Resize the canvas and quad in dots. The visible size is then
        /// _w*_dotSize by _h*_dotSize. The sprites keep their texel grid and
        /// are not upscaled; the composition lays out against more room.
        /// </summary>
        public void SetSize(int w, int h)
        {
            w = Mathf.Clamp(w, MinW, MaxW);
            h = Mathf.Clamp(h, MinH, MaxH);
            if (w == _w && h == _h) return;
            _w = w; _h = h;
            if (Canvas != null) Canvas.Release();
            Canvas = new DotCanvas("H3UD_" + Id, w, h);
            _frame.Canvas = Canvas.Surf;
            _frame.PadY = (h - BaseH) / 2;
            RebuildMesh();
            PlaceVanilla();
            if (_matTop != null) SetTex(_matTop, Canvas.Texture);
            if (_matDepth != null) SetTex(_matDepth, Canvas.Texture);
            NextRefresh = 0f;              // paint on the next tick
        }

        /// <summary>
        /// A dot position as a point in part-local space, on the flat plane
        /// centred on the panel; x runs opposite to the dot column.
        /// </summary>
        public Vector3 LocalFromDot(float px, float py)
        {
            return new Vector3((_w * 0.5f - px) * _dotSize,
                               (_h * 0.5f - py) * _dotSize, 0f);
        }

        public Vector2 DotFromLocal(Vector3 local)
        {
            return new Vector2(_w * 0.5f - local.x / _dotSize,
                               _h * 0.5f - local.y / _dotSize);
        }

        /// <summary>
        /// Where a ray meets the surface, in part-local space. On a curved
        /// surface the depth is refined from the curve sag at the last hit,
        /// a few times.
        /// </summary>
        public bool RayHitSurface(Vector3 originLocal, Vector3 dirLocal,
                                  out Vector3 hitLocal)
        {
            hitLocal = Vector3.zero;
            if (Mathf.Abs(dirLocal.z) < 0.02f) return false;
            float x = 0f;
            for (int i = 0; i < 3; i++)
            {
                float t = (x - originLocal.z) / dirLocal.z;
                if (t <= 0f) return false;
                hitLocal = originLocal + dirLocal * t;
                if (_curveRadius <= 0.05f) return true;
                x = HudMath.CurveSag(hitLocal.x, _curveRadius);
            }
            return true;
        }

        public int HitBand(int px, int py)
        {
            return HudChrome.HitBand(_w, _h, px, py);
        }

        protected void Create(int w, int h)
        {
            BaseW = w; BaseH = h;
            _w = w; _h = h;
            Canvas = new DotCanvas("H3UD_" + Id, w, h);

            var q = new GameObject("quad");
            q.transform.SetParent(transform, false);
            _filter = q.AddComponent<MeshFilter>();
            _filter.sharedMesh = BuildQuad();
            MR = q.AddComponent<MeshRenderer>();
            MR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            MR.receiveShadows = false;
            MR.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            MR.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            var text = new GameObject("vanilla");
            text.transform.SetParent(transform, false);
            Vanilla = text.AddComponent<TextMesh>();
            Vanilla.font = VanillaFont();
            Vanilla.fontSize = 64;
            Vanilla.anchor = TextAnchor.UpperLeft;
            Vanilla.alignment = TextAlignment.Left;
            Vanilla.color = new Color(1f, 0.78f, 0.28f);
            Vanilla.richText = false;
            Vanilla.characterSize = 0.0026f;
            Vanilla.lineSpacing = 0.9f;
            text.SetActive(true);       // its renderer is toggled in FacePlayer
            SetVanillaMaterial();

            _frame.Canvas = Canvas.Surf;
        }

        private static Font _fallback;

        public static Font VanillaFont()
        {
            if (_fallback == null)
            {
                try { _fallback = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch { }
            }
            return _fallback;
        }

        /// <summary>Render the text mesh with its font's own material.</summary>
        private void SetVanillaMaterial()
        {
            if (Vanilla == null) return;
            var font = Vanilla.font;
            if (font != null && font.material != null)
                Vanilla.GetComponent<MeshRenderer>().sharedMaterial = font.material;
        }

        /// <summary>
        /// The panel geometry. Flat, it is a single quad. Curved, it is a
        /// strip of CurveSegments chords, each column pushed back by the
        /// curve sag.
        /// </summary>
        private Mesh BuildQuad()
        {
            float halfH = _h * _dotSize * 0.5f;
            float r = _curveRadius;
            int n = r > 0.05f ? CurveSegments : 1;
            var v = new Vector3[(n + 1) * 2];
            var uv = new Vector2[(n + 1) * 2];
            var col = new Color[(n + 1) * 2];
            var tri = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                float x = (u - 0.5f) * _w * _dotSize;
                float z = HudMath.CurveSag(x, r);
                v[i * 2] = new Vector3(x, -halfH, z);
                v[i * 2 + 1] = new Vector3(x, halfH, z);
                col[i * 2] = Color.white; col[i * 2 + 1] = Color.white;
                float q = 1f - u;             // u runs opposite to x
                uv[i * 2] = new Vector2(q, 0f);
                uv[i * 2 + 1] = new Vector2(q, 1f);
            }
            for (int i = 0; i < n; i++)
            {
                int a = i * 2, b = i * 2 + 1, c = i * 2 + 2, d = i * 2 + 3;
                tri[i * 6] = a; tri[i * 6 + 1] = c; tri[i * 6 + 2] = d;
                tri[i * 6 + 3] = a; tri[i * 6 + 4] = d; tri[i * 6 + 5] = b;
            }
            var m = new Mesh();
            m.name = "H3UD_Quad";
            m.vertices = v; m.uv = uv; m.colors = col; m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        private void RebuildMesh()
        {
            if (_filter == null) return;
            var old = _filter.sharedMesh;
            _filter.sharedMesh = BuildQuad();
            if (old != null) Destroy(old);
            _builtW = _w; _builtH = _h; _builtDot = _dotSize; _builtCurve = _curveRadius;
        }

        /// <summary>Curve radius; at 0.05 or less the surface stays flat.</summary>
        public void SetCurve(float radius)
        {
            _curveRadius = radius < 0f ? 0f : radius;
            if (Mathf.Abs(_builtCurve - _curveRadius) > 0.0001f) RebuildMesh();
        }

        /// <summary>Segments along a curved strip.</summary>
        private const int CurveSegments = 16;

        private float _curveRadius;

        private static AssetBundle _bundle;
        private static bool _bundleTried;
        private static Shader _overlayShader;
        private static string LiveShaderName;

        private static Shader FindShader(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                var s = Shader.Find(names[i]);
                if (s != null) return s;
            }
            return null;
        }

        public void FacePlayer(float dotSize, bool vanillaMode, bool onTop,
                                float vanillaSize)
        {
            _dotSize = dotSize;
            _vanillaMode = vanillaMode;
            _onTop = onTop;
            transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            if (Mathf.Abs(_builtDot - dotSize) > 0.000001f)
            {
                _dotSize = dotSize;
                RebuildMesh();
            }
            // Reset on every call so no earlier scale survives on the quad.
            _filter.transform.localScale = Vector3.one;
            // The text uses the same primary colour as the dot mode; it is
            // mirrored horizontally in vanilla mode.
            if (Vanilla != null)
            {
                _vanillaSize = vanillaSize;
                Vanilla.color = HudPalette.Primary;
                Vanilla.fontSize = 64;
                Vanilla.transform.localScale = vanillaMode
                    ? new Vector3(-1f, 1f, 1f) : Vector3.one;
                PlaceVanilla();
                Vanilla.GetComponent<MeshRenderer>().enabled = vanillaMode;
            }
            EnsureMaterials();
            // Point both materials at this part's canvas.
            if (_matTop != null) SetTex(_matTop, Canvas.Texture);
            if (_matDepth != null) SetTex(_matDepth, Canvas.Texture);
            if (MR != null)
            {
                MR.sharedMaterial = EffectiveMaterial(onTop);
                MR.enabled = !vanillaMode;
            }
        }


        /// <summary>
        /// Anchors the text at the panel's upper corner, inset by 0.006 and
        /// held slightly in front of the quad.
        /// </summary>
        private void PlaceVanilla()
        {
            if (Vanilla == null) return;
            Vanilla.characterSize = _vanillaSize;
            Vanilla.transform.localPosition = new Vector3(
                _w * 0.5f * _dotSize - 0.006f, _h * 0.5f * _dotSize - 0.006f,
                -0.002f);
        }

        private static void SetTex(Material m, Texture t)
        {
            if (m == null) return;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            // Reset the tint to white.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        }

        private void EnsureMaterials()
        {
            // Both materials are kept, so switching between the modes never
            // creates a new one. They sample the same canvas texture.
            if (_matTop == null)
            {
                _matTop = CreateMaterial(true);
                if (_matTop != null) _matTop.renderQueue = 3010;
            }
            if (_matDepth == null)
            {
                _matDepth = CreateMaterial(false);
                if (_matDepth != null) _matDepth.renderQueue = 2450;
            }
        }

        /// <summary>
        /// The always-on-top overlay shader, shipped with the addon as an
        /// asset bundle in the plugin's own folder. When it is missing or will
        /// not load, the caller falls back to stock shaders.
        /// </summary>
        private static Shader OverlayShader()
        {
            if (_bundleTried) return _overlayShader;
            _bundleTried = true;
            var dir = H3udPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir)) { Warn("plugin folder unknown, using stock shaders"); return null; }
            // Accepted as a hudshader file in the plugin folder, in an assets
            // folder beneath it, or as a Dravirix.H3UD.hudshader file there.
            var candidates = new string[]
            {
                System.IO.Path.Combine(dir, "hudshader"),
                System.IO.Path.Combine(System.IO.Path.Combine(dir, "assets"),
                    "hudshader"),
                System.IO.Path.Combine(dir, "Dravirix.H3UD.hudshader"),
            };
            for (int c = 0; c < candidates.Length; c++)
            {
                if (!System.IO.File.Exists(candidates[c])) continue;
                try
                {
                    _bundle = AssetBundle.LoadFromFile(candidates[c]);
                    if (_bundle == null) continue;
                    _overlayShader = _bundle.LoadAsset<Shader>("HudOverlay");
                    if (_overlayShader != null)
                    {
                        if (H3udPlugin.Log != null)
                            H3udPlugin.Log.LogInfo("panel material: Dravirix/HudOverlay from "
                                + candidates[c] + " (always on top)");
                        return _overlayShader;
                    }
                    Warn("bundle loaded but HudOverlay shader missing: " + candidates[c]);
                }
                catch (System.Exception e)
                {
                    Warn("shader bundle failed (" + candidates[c] + "): " + e.Message);
                }
            }
            Warn("hudshader bundle not found - panes are depth tested and a raised gun will cover them");
            return null;
        }

        /// <summary>The always-on-top shader for the hit markers; null when there is none.</summary>
        public static Shader OverlayShaderForMarkers()
        {
            return OverlayShader();
        }

        private static void Warn(string message)
        {
            if (H3udPlugin.Log != null) H3udPlugin.Log.LogWarning(message);
        }

        private static Material CreateMaterial(bool onTop)
        {
            // Drawing on top needs a shader that does not test depth; the
            // panel carries its own, and the stock shaders are the fallback
            // for a missing or corrupt bundle.
            if (onTop)
            {
                var overlay = OverlayShader();
                if (overlay != null)
                {
                    var mo = new Material(overlay);
                    mo.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (mo.HasProperty("_Color")) mo.SetColor("_Color", Color.white);
                    return mo;
                }
            }
            // Stock textured transparent shaders, in order of preference.
            // One without _MainTex is destroyed and the next is tried.
            var names = new string[]
            {
                "Unlit/Transparent",
                "Sprites/Default",
                "Particles/Alpha Blended",
                "Legacy Shaders/Transparent/Diffuse",
                "Mobile/Particles/Alpha Blended",
            };
            for (int i = 0; i < names.Length; i++)
            {
                var sh = Shader.Find(names[i]);
                if (sh == null) continue;
                var m = new Material(sh);
                if (!m.HasProperty("_MainTex")) { Destroy(m); continue; }
                m.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
                if (LiveShaderName != sh.name)
                {
                    LiveShaderName = sh.name;
                    if (H3udPlugin.Log != null)
                        H3udPlugin.Log.LogInfo("panel material: " + sh.name
                            + " (texture multiplied; the HUD is depth tested, so geometry closer than it will cover it)");
                }
                return m;
            }
            if (H3udPlugin.Log != null)
                H3udPlugin.Log.LogError("panel material: no usable textured transparent shader found");
            return null;
        }

        private Material EffectiveMaterial(bool onTop)
        {
            if (onTop) return _matTop != null ? _matTop : _matDepth;
            return _matDepth != null ? _matDepth : _matTop;
        }

        /// <summary>
        /// Redraw this panel's texture, or its text lines in vanilla mode,
        /// from the given snapshot.
        /// </summary>
        public void Refresh(HudSnapshot s)
        {
            if (Canvas == null) return;
            _frame.Vanilla = _vanillaMode;
            _frame.Lines.Clear();
            Canvas.Clear(Overlay ? new Color32(0, 0, 0, 0) : PlateColor());
            Compose(_frame, s);
            if (Editing) DrawEditOverlay();
            if (_vanillaMode)
            {
                Canvas.Apply();
                if (Vanilla != null)
                    Vanilla.text = _frame.Lines.Count == 0 ? ""
                        : string.Join("\n", _frame.Lines.ToArray());
            }
            else
            {
                Canvas.Apply();
            }
            if (MR != null) MR.enabled = true;
        }

        /// <summary>
        /// Plate opacity, 0 = transparent .. 1 = solid, default 0.85.
        /// Static because every part shares the one setting.
        /// </summary>
        public static void SetPlate(float alpha, Color32 rgb)
        {
            _plateAlpha = Mathf.Clamp01(alpha);
            _plateRgb = rgb;
        }

        public static float PlateAlpha { get { return _plateAlpha; } }

        private static Color32 PlateColor()
        {
            var c = _plateRgb;
            c.a = (byte)Mathf.RoundToInt(_plateAlpha * 255f);
            return c;
        }

        private static float _plateAlpha = 0.85f;
        private static Color32 _plateRgb = new Color32(0, 0, 0, 255);

        /// <summary>
        /// An outline around the whole surface in the frame colour, at up to
        /// 220/255 scaled by the plate opacity; nothing is drawn when that
        /// comes to zero.
        /// </summary>
        public static void Plate(HudFrame f)
        {
            var c = HudPalette.Frame;
            c.a = (byte)Mathf.RoundToInt(220 * _plateAlpha);
            if (c.a > 0) { f.Frame(0, -f.PadY, f.W, f.H, c); }
        }

        private void DrawEditOverlay()
        {
            if (Canvas == null) return;
            HudChrome.EditOverlay(Canvas.Surf, _w, _h, EditLabel, HoverAxis);
        }

        /// <summary>Unless overridden the panel draws regardless.</summary>
        public virtual bool Wanted(HudSnapshot s) { return true; }

        /// <summary>
        /// Z offsets stack by part id so the panels cannot Z-fight one
        /// another.
        /// </summary>
        public void Place(Vector3 headSpaceOffset)
        {
            headSpaceOffset.z += (int)Id * 0.0006f;
            transform.localPosition = headSpaceOffset;
        }
    }

    /// <summary>
    /// The edit frame: drag handles around the surface. One implementation,
    /// so every panel shows the same affordances.
    ///
    /// Every handle sits on the outer edge, leaving the middle of the panel
    /// free.
    /// </summary>
    internal static class HudChrome
    {
        /// <summary>The green used for the border and idle handles.</summary>
        public static readonly Color32 HandleColor = new Color32(120, 236, 160, 255);

        public const int AxisNone = 0;
        public const int AxisW = 1;
        public const int AxisH = 2;
        public const int AxisMove = 3;

        /// <summary>
        /// Which handle a surface point is on, in surface dots. Points outside
        /// the handles, or more than 6 dots outside the surface, hit nothing.
        /// </summary>
        public static int HitBand(int w, int h, int px, int py)
        {
            if (px < -6 || py < -6 || px >= w + 6 || py >= h + 6) return AxisNone;
            // W wins in the shared corner, then H, then MOVE.
            if (px >= w - HudPart.BandPx && py >= h / 6 && py <= h * 5 / 6) return AxisW;
            if (py < HudPart.BandPx && px >= w / 6 && px <= w * 5 / 6) return AxisH;
            // MOVE fills its corner so the whole corner is the grab.
            if (px <= w / 3 && py >= h * 2 / 3) return AxisMove;
            return AxisNone;
        }

        public static void EditOverlay(DotSurface c, int w, int h, string label)
        { EditOverlay(c, w, h, label, AxisNone); }

        /// <summary>
        /// The edit frame: a width tab on the right edge, a height tab on the
        /// top edge, a MOVE box in the bottom-left corner, the part's name and
        /// a border. The hovered handle is highlighted.
        /// </summary>
        public static void EditOverlay(DotSurface c, int w, int h, string label, int hoverAxis)
        {
            if (c == null || w <= 0 || h <= 0) return;
            // Green for idle handles, light amber while hovered.
            var green = HandleColor;
            var gold = new Color32(255, 236, 140, 255);     // light amber while hovered
            var base_ = new Color32(0, 0, 0, 255);

            // Width tab, right edge, vertically centred.
            int t = HudPart.BandPx;
            int rx = w - t;
            bool wHot = hoverAxis == AxisW, hHot = hoverAxis == AxisH, mHot = hoverAxis == AxisMove;
            c.Fill(rx, h / 6, t, h * 2 / 3, wHot ? green : base_);
            c.VLine(rx + 6, h / 6 + 3, h * 2 / 3 - 6, wHot ? base_ : green);
            c.Text(rx + 3, h / 2 - 3, "W", wHot ? base_ : green);

            // Height tab along the top edge, over the middle two thirds of
            // the width.
            c.Fill(w / 6, 0, w * 2 / 3, t, hHot ? green : base_);
            c.HLine(w / 6 + 3, 10, w * 2 / 3 - 6, hHot ? base_ : green);
            c.Text(w / 6 + 3, 2, "H", hHot ? base_ : green);

            // MOVE: a double-framed box over the bottom-left third, labelled
            // when there is room.
            int mx = 0, my = h * 2 / 3, mw = w / 3, mh = h - h * 2 / 3;
            c.Frame(mx, my, mw, mh, mHot ? gold : green);
            c.Frame(mx + 1, my + 1, mw - 2, mh - 2, mHot ? gold : green);
            if (mw >= 28 && mh >= 9) c.TextCenter(mx + mw / 2, my + mh / 2 - 3, "MOVE", mHot ? gold : green);

            // An outline while a handle is hovered.
            if (wHot | hHot | mHot) c.Frame(0, 0, w, h, gold);

            // The part's short name, bottom right, when the panel is tall enough.
            if (!string.IsNullOrEmpty(label) && h >= 24)
            {
                int mend = w - w / 3 - 22;
                c.TextRight(w - 14, h - 9,
                    HudMath.Trim(label, UnityEngine.Mathf.Max(4, mend / DotFont.Advance)), green);
            }

            // The border itself, matching the handles, or the outline's colour while one is hovered.
            c.Frame(0, 0, w, h, (wHot | hHot | mHot) ? gold : green);
        }
    }
}
