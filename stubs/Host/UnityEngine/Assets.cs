// Stands in for the UnityEngine asset and texture types the card-art exporter names: GameObject, Renderer,
// Material, Texture, Texture2DArray, Texture2D, RenderTexture, Graphics, AssetBundle, Rect, Color32 and the
// format enums. Pixels are Color32 rows bottom-up, as the engine keeps them.
// A bundle file here is a zip archive. Its assets are its prefab entries (`<path>.prefab`, listed lowercased as
// the engine lists asset names); a prefab is UTF-8 text, one line per renderer holding one material:
// `<material name>\t<texture property>\t<texture array name>`. A texture array's layers are the PNG entries
// `<texture array name>/0.png`, `1.png`, ... of one size (decoded with ImageSharp, format RGBA32). A bundle's name
// is its file name. Graphics.Blit draws an array layer into a render texture scaled to it: each target pixel is the
// mean of the source pixels it covers, what the box-filtered mip level of that size holds.
using System.IO.Compression;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        public GameObject(IntPtr pointer) : base(pointer) { }

        internal GameObject(string name, Component[] components)
        {
            this.name = name;
            Components = components;
        }

        /// <summary>The components of the object and its children; a prefab here has no inactive ones.</summary>
        private Component[] Components { get => Get<Component[]>(); set => Set(value); }

        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
            => new(Components.Where(type.Managed.IsInstanceOfType).ToArray());
    }

    public class Renderer : Component
    {
        public Renderer(IntPtr pointer) : base(pointer) { }

        internal Renderer(params Material[] materials) => sharedMaterials = new(materials);

        public Il2CppReferenceArray<Material> sharedMaterials { get => Get<Il2CppReferenceArray<Material>>(); private set => Set(value); }
    }

    public sealed class Material : Object
    {
        public Material(IntPtr pointer) : base(pointer) { }

        internal Material(string name, Dictionary<string, Texture> textures)
        {
            this.name = name;
            Textures = textures;
        }

        private Dictionary<string, Texture> Textures { get => Get<Dictionary<string, Texture>>(); set => Set(value); }

        /// <summary>The texture of the property <paramref name="name"/>; null when the material has none.</summary>
        public Texture? GetTexture(string name) => Textures.GetValueOrDefault(name);
    }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public int width { get => Get<int>(); protected set => Set(value); }
        public int height { get => Get<int>(); protected set => Set(value); }

        /// <summary>The pixels of a two-dimensional texture, rows bottom-up.</summary>
        internal Color32[] Pixels { get => Get<Color32[]>(); set => Set(value); }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(IntPtr pointer) : base(pointer) { }

        internal Texture2DArray(string name, int width, int height, Color32[][] layers)
        {
            (this.name, this.width, this.height, depth, format, Layers) = (name, width, height, layers.Length, TextureFormat.RGBA32, layers);
        }

        public int depth { get => Get<int>(); private set => Set(value); }
        public TextureFormat format { get => Get<TextureFormat>(); private set => Set(value); }

        /// <summary>The layers' pixels, rows bottom-up.</summary>
        internal Color32[][] Layers { get => Get<Color32[][]>(); private set => Set(value); }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(IntPtr pointer) : base(pointer) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>Copies the rectangle (from the bottom left) of the active render target to the texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var target = RenderTexture.active!;
            for (var y = 0; y < (int)source.height; y++)
            {
                Array.Copy(target.Pixels, ((int)source.y + y) * target.width + (int)source.x,
                    Pixels, (destY + y) * width + destX, (int)source.width);
            }
        }

        /// <summary>Uploads the pixels to the GPU; the stand-in has no GPU copy, so the pixels stay as they are.</summary>
        public void Apply(bool updateMipmaps) { }

        public Il2CppStructArray<Color32> GetPixels32() => new((Color32[])Pixels.Clone());
    }

    public sealed class RenderTexture : Texture
    {
        // Temporary render textures given back, for GetTemporary to hand out again.
        private static readonly List<RenderTexture> Pool = [];

        public RenderTexture(IntPtr pointer) : base(pointer) { }

        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>The render target that reads and draws go to.</summary>
        public static RenderTexture? active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite)
        {
            var pooled = Pool.Find(texture => texture.width == width && texture.height == height);
            if (pooled is null) return new RenderTexture(width, height);
            Pool.Remove(pooled);
            return pooled;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Pool.Add(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws layer <paramref name="sourceDepthSlice"/> of a texture array over all of <paramref name="dest"/>.</summary>
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice)
        {
            var array = source.TryCast<Texture2DArray>()!;
            var layer = array.Layers[sourceDepthSlice];
            var pixels = dest.Pixels;
            for (var y = 0; y < dest.height; y++)
            {
                int y0 = y * array.height / dest.height, y1 = Math.Max(y0 + 1, (y + 1) * array.height / dest.height);
                for (var x = 0; x < dest.width; x++)
                {
                    int x0 = x * array.width / dest.width, x1 = Math.Max(x0 + 1, (x + 1) * array.width / dest.width);
                    int r = 0, g = 0, b = 0, a = 0, n = (x1 - x0) * (y1 - y0);
                    for (var sy = y0; sy < y1; sy++)
                    {
                        for (var sx = x0; sx < x1; sx++)
                        {
                            var c = layer[sy * array.width + sx];
                            (r, g, b, a) = (r + c.r, g + c.g, b + c.b, a + c.a);
                        }
                    }

                    pixels[y * dest.width + x] = new Color32((byte)((r + n / 2) / n), (byte)((g + n / 2) / n),
                        (byte)((b + n / 2) / n), (byte)((a + n / 2) / n));
                }
            }
        }
    }

    public sealed class AssetBundle : Object
    {
        private static readonly Il2CppSystem.Collections.Generic.List<AssetBundle> Loaded = new();

        public AssetBundle(IntPtr pointer) : base(pointer) { }

        private AssetBundle() { }

        /// <summary>The archive's entries by name.</summary>
        private Dictionary<string, byte[]> Entries { get => Get<Dictionary<string, byte[]>>(); set => Set(value); }

        /// <summary>Every object loaded from the bundle, for Unload to destroy.</summary>
        private List<Object> Objects { get => Get<List<Object>>(); set => Set(value); }

        /// <summary>The bundles the engine has loaded.</summary>
        public static Il2CppSystem.Collections.Generic.IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded;

        /// <summary>Loads the bundle file at <paramref name="path"/>; null when there is no such file.</summary>
        public static AssetBundle? LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    using var stream = entry.Open();
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    entries[entry.FullName] = bytes.ToArray();
                }
            }

            var bundle = new AssetBundle { name = Path.GetFileName(path), Entries = entries, Objects = [] };
            Loaded.Add(bundle);
            return bundle;
        }

        public Il2CppStringArray GetAllAssetNames()
            => new(Entries.Keys.Where(IsPrefab).Select(name => name.ToLowerInvariant()).ToArray());

        /// <summary>The prefab named <paramref name="name"/> (in any case) as a new object; null when there is none.</summary>
        public Object? LoadAsset(string name, Il2CppSystem.Type type)
        {
            var entry = Entries.Keys.FirstOrDefault(key => IsPrefab(key) && key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry is null || !type.Managed.IsAssignableFrom(typeof(GameObject))) return null;
            var renderers = new List<Component>();
            foreach (var line in Encoding.UTF8.GetString(Entries[entry]).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = line.Split('\t');
                var material = Keep(new Material(parts[0], new Dictionary<string, Texture> { [parts[1]] = Keep(ReadArray(parts[2])) }));
                renderers.Add(Keep(new Renderer(material)));
            }

            return Keep(new GameObject(Path.GetFileNameWithoutExtension(entry), renderers.ToArray()));
        }

        /// <summary>Takes the bundle off the loaded ones; with <paramref name="unloadAllLoadedObjects"/> its objects are destroyed.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            if (unloadAllLoadedObjects) Objects.ForEach(Destroy);
        }

        private static bool IsPrefab(string entry) => entry.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase);

        private T Keep<T>(T loaded) where T : Object
        {
            Objects.Add(loaded);
            return loaded;
        }

        private Texture2DArray ReadArray(string name)
        {
            var layers = new List<Color32[]>();
            int width = 0, height = 0;
            while (Entries.TryGetValue($"{name}/{layers.Count}.png", out var png))
            {
                using var image = Image.Load<Rgba32>(png);
                (width, height) = (image.Width, image.Height);
                var pixels = new Color32[width * height];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var p = image[x, height - 1 - y];
                        pixels[y * width + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                }

                layers.Add(pixels);
            }

            return new Texture2DArray(name, width, height, layers.ToArray());
        }
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Color32(byte r, byte g, byte b, byte a)
    {
        public byte r = r, g = g, b = b, a = a;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }
}
