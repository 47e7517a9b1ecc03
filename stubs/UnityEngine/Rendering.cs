// Stand-in for the Unity engine (UnityEngine): meshes, renderers, text meshes, materials, shaders,
// textures, fonts, built-in resources, asset bundles and cameras. Not the engine; nothing is drawn,
// the data is only kept for the host to read back.
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextAnchor { UpperLeft = 0 }
    public enum TextAlignment { Left = 0 }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public Color[] colors;
        public int[] triangles;

        // Nothing is drawn, so there are no bounds to keep.
        public void RecalculateBounds()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material m_material;
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        // The engine copies the material on a read of `material`; here both share one field.
        public Material sharedMaterial
        {
            get { return m_material; }
            set { m_material = value; }
        }

        public Material material
        {
            get { return m_material; }
            set { m_material = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = { Vector3.zero, Vector3.forward };
        public bool useWorldSpace = true;
        public float startWidth = 1f;
        public float endWidth = 1f;

        // Resizing keeps the existing points.
        public int positionCount
        {
            get { return m_positions.Length; }
            set
            {
                Vector3[] p = new Vector3[value < 0 ? 0 : value];
                for (int i = 0; i < p.Length && i < m_positions.Length; i++) p[i] = m_positions[i];
                m_positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                System.Console.Error.WriteLine("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return index >= 0 && index < m_positions.Length ? m_positions[index] : Vector3.zero;
        }
    }

    // The engine adds a MeshRenderer along with it (see GameObject.AddComponent).
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
        public bool richText = true;
        public float characterSize = 1f;
        public float lineSpacing = 1f;
    }

    public sealed class Font : Object
    {
        public Material material;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        internal readonly string[] m_properties;
        internal readonly int m_renderQueue;

        internal Shader(string name, int renderQueue, params string[] properties)
        {
            this.name = name;
            m_renderQueue = renderQueue;
            m_properties = properties;
        }

        // The stock shaders the stand-in knows; one object per name while it lives.
        public static Shader Find(string name)
        {
            Shader s;
            if (s_found.TryGetValue(name, out s) && s != null) return s;
            // Only these six names are found. Unity finds any shader in the build, so another
            // valid name gives null here.
            switch (name)
            {
                case "Unlit/Transparent": s = new Shader(name, 3000, "_MainTex"); break;
                case "Sprites/Default": s = new Shader(name, 3000, "_MainTex", "_Color"); break;
                case "Particles/Alpha Blended": s = new Shader(name, 3000, "_MainTex", "_TintColor"); break;
                case "Legacy Shaders/Transparent/Diffuse": s = new Shader(name, 3000, "_MainTex", "_Color"); break;
                case "Mobile/Particles/Alpha Blended": s = new Shader(name, 3000, "_MainTex"); break;
                case "Unlit/Color": s = new Shader(name, 2000, "_Color"); break;
                default: return null;
            }
            s_found[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Shader m_shader;
        private int m_renderQueue = -1;
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Shader shader
        {
            get { return m_shader; }
        }

        // The shader's queue until set (2000 without a shader).
        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.m_renderQueue : 2000); }
            set { m_renderQueue = value; }
        }

        public bool HasProperty(string propertyName)
        {
            return m_shader != null && System.Array.IndexOf(m_shader.m_properties, propertyName) >= 0;
        }

        public void SetTexture(string propertyName, Texture value) { m_textures[propertyName] = value; }
        public void SetColor(string propertyName, Color value) { m_colors[propertyName] = value; }

        public Texture GetTexture(string propertyName)
        {
            Texture t;
            return m_textures.TryGetValue(propertyName, out t) ? t : null;
        }

        public Color GetColor(string propertyName)
        {
            Color c;
            return m_colors.TryGetValue(propertyName, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] m_pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored: the pixels are always kept as Color32,
        /// and no mipmap levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }

        // 4x4 opaque white, made again after a Reset.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    s_white.name = "UnityWhite";
                    for (int i = 0; i < s_white.m_pixels.Length; i++) s_white.m_pixels[i] = new Color32(255, 255, 255, 255);
                }
                return s_white;
            }
        }

        // Row 0 is the bottom row. The pixels are copied in and out, as the engine does.
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < m_width * m_height)
                throw new System.ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            System.Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_pixels.Clone();
        }

        // Uploads to the GPU in the engine; the stand-in has none, so the pixels are already final.
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Font> s_fonts = new Dictionary<string, Font>();

        // Fonts only: one per path, with a text material; anything else is not built in here.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            Font f;
            if (!s_fonts.TryGetValue(path, out f) || f == null)
            {
                f = new Font();
                f.name = System.IO.Path.GetFileNameWithoutExtension(path);
                f.material = new Material(new Shader("GUI/Text Shader", 3000, "_MainTex", "_Color"));
                f.material.name = "Font Material";
                s_fonts[path] = f;
            }
            return (T)(Object)f;
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Shader> m_shaders = new Dictionary<string, Shader>();

        // Null for a missing file; any file counts as a bundle of shaders.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle b = new AssetBundle();
            b.name = Path.GetFileName(path);
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(Shader)) return null;
            Shader s;
            // Any name gives a shader, made on first request with queue 2000 and the _MainTex and
            // _Color properties. Unity returns null for a name the bundle does not hold.
            if (!m_shaders.TryGetValue(name, out s) || s == null)
            {
                s = new Shader(name, 2000, "_MainTex", "_Color");
                m_shaders[name] = s;
            }
            return (T)(Object)s;
        }
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // No tag is checked. Unity returns only an enabled camera tagged MainCamera, while
                // here any enabled camera on an active object qualifies, and the first one created
                // wins.
                List<Object> live = Object.s_live;
                for (int i = 0; i < live.Count; i++)
                {
                    Camera c = live[i] as Camera;
                    if (c != null && !c.m_destroyed && c.enabled && c.gameObject.activeInHierarchy) return c;
                }
                return null;
            }
        }
    }
}
