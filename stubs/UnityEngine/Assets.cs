// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// assets: textures, sprites, materials, text and audio clips, and Resources.Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // XmlSerializer-compatible (saved chapter options hold one): a public parameterless ctor.
    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    // Keeps its size and pixels; an image from bytes takes its size from the PNG or JPEG header,
    // its pixels are not decoded.
    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mipmap arguments are ignored in this stub, and no pixel array exists
        /// until a pixel is written, unlike Unity, whose texture keeps its format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            m_Width = width;
            m_Height = height;
        }

        public Color GetPixel(int x, int y) => m_Pixels == null ? Color.clear : m_Pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = color;

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Width * m_Height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Color[] pixels = Pixels();
            for (int i = 0; i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        // Nothing is uploaded anywhere.
        public void Apply()
        {
        }

        // As the engine, an image it cannot read becomes an 8x8 placeholder.
        public bool LoadImage(byte[] data)
        {
            m_Pixels = null;
            bool known = ImageSize(data, out m_Width, out m_Height);
            if (!known)
            {
                m_Width = m_Height = 8;
            }
            return known;
        }

        private Color[] Pixels() => m_Pixels ?? (m_Pixels = new Color[m_Width * m_Height]);

        // Clamped to the edges, as the engine's default wrap mode.
        private int Index(int x, int y) => Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1);

        private static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            // PNG: signature, then the IHDR chunk with big-endian width and height.
            if (d != null && d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G'
                && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            // JPEG: walk the segments to a start-of-frame (SOF0..SOF15 but DHT, JPG, DAC).
            if (d != null && d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 3 < d.Length)
                {
                    if (d[i] != 0xFF)
                    {
                        return false;
                    }
                    int marker = d[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD9))
                    {
                        i += 2;
                        continue;
                    }
                    int length = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        if (i + 8 >= d.Length)
                        {
                            return false;
                        }
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are dropped in this stub, so the sprite holds only its texture,
        /// unlike Unity, whose sprite keeps them as its rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => m_Floats[name] = value;
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        internal TextAsset(string name, byte[] bytes)
        {
            this.name = name;
            m_Bytes = bytes;
        }

        public string text => new UTF8Encoding(false).GetString(m_Bytes).TrimStart('\uFEFF');
    }

    // A clip from WAV bytes (PCM) knows its format and samples; any other format loads with its
    // length unknown (0). A clip of a streamed download is ready once the download is done.
    public sealed class AudioClip : Object
    {
        private WWW m_Source;
        private bool m_Loaded;
        private int m_Frequency;
        private int m_Channels;
        private int m_Samples;
        // Interleaved samples, -1..1; null when the format is not known.
        private float[] m_Data;

        internal AudioClip(string name, byte[] bytes)
        {
            this.name = name;
            Load(bytes);
        }

        internal AudioClip(string name, WWW source)
        {
            this.name = name;
            m_Source = source;
        }

        public bool isReadyToPlay => Loaded();
        public int frequency => Loaded() ? m_Frequency : 0;
        public int channels => Loaded() ? m_Channels : 0;
        // Samples per channel.
        public int samples => Loaded() ? m_Samples : 0;
        // Seconds; 0 when unknown.
        public float length => Loaded() && m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        internal float[] data => Loaded() ? m_Data : null;

        private bool Loaded()
        {
            if (!m_Loaded && m_Source != null && m_Source.isDone && m_Source.error == null)
            {
                Load(m_Source.bytes);
            }
            return m_Loaded;
        }

        private void Load(byte[] bytes)
        {
            m_Loaded = true;
            m_Source = null;
            if (bytes == null || bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            {
                return;
            }
            int bits = 0;
            int format = 0;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && body + 16 <= bytes.Length)
                {
                    format = BitConverter.ToInt16(bytes, body);
                    m_Channels = BitConverter.ToInt16(bytes, body + 2);
                    m_Frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToInt16(bytes, body + 14);
                }
                else if (id == "data" && (format == 1 || format == -2) && (bits == 8 || bits == 16) && m_Channels > 0)
                {
                    int count = Math.Min(size, bytes.Length - body) / (bits / 8);
                    m_Data = new float[count - count % m_Channels];
                    for (int i = 0; i < m_Data.Length; i++)
                    {
                        m_Data[i] = bits == 8
                            ? (bytes[body + i] - 128) / 128f
                            : BitConverter.ToInt16(bytes, body + 2 * i) / 32768f;
                    }
                    m_Samples = m_Data.Length / m_Channels;
                    return;
                }
                pos = body + size + (size & 1);
            }
            // Not PCM: the length stays unknown.
            m_Frequency = m_Channels = 0;
        }
    }

    // Loads from UNITY_RESOURCES_PATH, else the Resources folder beside the program.
    public static class Resources
    {
        private static readonly Dictionary<Type, string[]> s_Extensions = new Dictionary<Type, string[]>
        {
            { typeof(TextAsset), new[] { ".xml", ".txt", ".json", ".bytes" } },
            { typeof(Texture2D), new[] { ".png", ".jpg", ".jpeg" } },
            { typeof(AudioClip), new[] { ".wav" } }
        };

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            string root = Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
            string file = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources") : root, path);
            string name = Path.GetFileName(path);
            // In this stub, only text, PNG or JPEG, and WAV files are found, each by trying its
            // extensions in the listed order. Any other asset, such as a prefab, a material or a
            // compressed audio clip, gives null, unlike Unity, which loads any asset type from a
            // Resources folder.
            foreach (var kind in s_Extensions.Where(k => systemTypeInstance.IsAssignableFrom(k.Key)))
            {
                string found = kind.Value.Select(ext => file + ext).FirstOrDefault(File.Exists);
                if (found == null)
                {
                    continue;
                }
                byte[] bytes = File.ReadAllBytes(found);
                if (kind.Key == typeof(Texture2D))
                {
                    var texture = new Texture2D(2, 2) { name = name };
                    texture.LoadImage(bytes);
                    return texture;
                }
                return kind.Key == typeof(TextAsset) ? new TextAsset(name, bytes) : (Object)new AudioClip(name, bytes);
            }
            return null;
        }

        // Loaded assets hold no engine memory here: nothing to release.
        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }
}
