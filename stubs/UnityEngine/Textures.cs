// Stand-in for UnityEngine's textures and text: Texture, Texture2D (its texels in memory), Font, TextMesh.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    // A readable texture: width x height texels, stored row by row in its format's bytes.
    public sealed class Texture2D : Texture
    {
        private byte[] _data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // The mipChain and linear arguments are ignored in this stub, so the buffer holds only
            // the top level, whereas Unity's raw data also holds every mipmap level when mipChain
            // is true.
            _data = new byte[width * height * BytesPerTexel(textureFormat)];
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        private static int BytesPerTexel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.RGB24:
                    return 3;
                default:
                    return 4;
            }
        }

        public byte[] GetRawTextureData()
        {
            Readable();
            return (byte[])_data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            // This stub throws for any length other than its buffer's length. Unity throws only
            // when too little data is given and accepts a longer array.
            if (data.Length != _data.Length)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            _data = (byte[])data.Clone();
        }

        public Color32[] GetPixels32()
        {
            Readable();
            var px = new Color32[width * height];
            int n = BytesPerTexel(format);
            for (int i = 0; i < px.Length; i++)
            {
                int o = i * n;
                switch (format)
                {
                    case TextureFormat.Alpha8:
                        px[i] = new Color32(255, 255, 255, _data[o]);
                        break;
                    case TextureFormat.R8:
                        px[i] = new Color32(_data[o], 0, 0, 255);
                        break;
                    case TextureFormat.RGB24:
                        px[i] = new Color32(_data[o], _data[o + 1], _data[o + 2], 255);
                        break;
                    case TextureFormat.ARGB32:
                        px[i] = new Color32(_data[o + 1], _data[o + 2], _data[o + 3], _data[o]);
                        break;
                    default:
                        px[i] = new Color32(_data[o], _data[o + 1], _data[o + 2], _data[o + 3]);
                        break;
                }
            }
            return px;
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != width * height)
            {
                throw new ArgumentException("SetPixels32: the array is not width x height long.");
            }
            int n = BytesPerTexel(format);
            for (int i = 0; i < colors.Length; i++)
            {
                int o = i * n;
                Color32 c = colors[i];
                switch (format)
                {
                    case TextureFormat.Alpha8:
                        _data[o] = c.a;
                        break;
                    case TextureFormat.R8:
                        _data[o] = c.r;
                        break;
                    case TextureFormat.RGB24:
                        _data[o] = c.r;
                        _data[o + 1] = c.g;
                        _data[o + 2] = c.b;
                        break;
                    case TextureFormat.ARGB32:
                        _data[o] = c.a;
                        _data[o + 1] = c.r;
                        _data[o + 2] = c.g;
                        _data[o + 3] = c.b;
                        break;
                    default:
                        _data[o] = c.r;
                        _data[o + 1] = c.g;
                        _data[o + 2] = c.b;
                        _data[o + 3] = c.a;
                        break;
                }
            }
        }

        // Hands the texels to the graphics card; makeNoLongerReadable drops the copy in memory.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // This stub uploads nothing and builds no mipmaps, unlike Unity. The texels also stay
            // in memory, and only the later reads and writes through GetRawTextureData,
            // GetPixels32 and SetPixels32 throw once the texture is made unreadable.
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void Readable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }
    }

    // A font: its name and its glyph material.
    public sealed class Font : Object
    {
        private static Font _arial;

        public Font()
        {
            material = new Material(Shader.Find("UI/Default")) { name = "Font Material" };
            material.mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
        }

        public Font(string name) : this()
        {
            this.name = name;
        }

        // The engine's built-in Arial.
        internal static Font Arial => _arial != null ? _arial : (_arial = new Font("Arial"));

        public Material material { get; set; }

        // Raised when a font's glyph texture is built anew.
        public static event Action<Font> textureRebuilt;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
    }
}
