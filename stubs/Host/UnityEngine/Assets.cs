// Stands in for the UnityEngine asset and texture types the card-art exporter names: GameObject, Renderer,
// Material, Texture, Texture2DArray, Texture2D, RenderTexture, Graphics, AssetBundle, Rect, Color32 and the
// format enums. No bundle is loaded yet (AssetBundle.GetAllLoadedAssetBundles is empty), so the exporter finds
// no art; loading bundles and the pixel work (Blit, ReadPixels) come with the card-art issue and throw until then.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        public GameObject(IntPtr pointer) : base(pointer) { }

        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
            => throw Assets.CardArtIssue();
    }

    public class Renderer : Component
    {
        public Renderer(IntPtr pointer) : base(pointer) { }

        public Il2CppReferenceArray<Material> sharedMaterials => throw Assets.CardArtIssue();
    }

    public sealed class Material : Object
    {
        public Material(IntPtr pointer) : base(pointer) { }

        public Texture GetTexture(string name) => throw Assets.CardArtIssue();
    }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public int width { get => Get<int>(); protected set => Set(value); }
        public int height { get => Get<int>(); protected set => Set(value); }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(IntPtr pointer) : base(pointer) { }

        public int depth { get => Get<int>(); private set => Set(value); }
        public TextureFormat format { get => Get<TextureFormat>(); private set => Set(value); }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(IntPtr pointer) : base(pointer) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void ReadPixels(Rect source, int destX, int destY) => throw Assets.CardArtIssue();
        public void Apply(bool updateMipmaps) => throw Assets.CardArtIssue();
        public Il2CppStructArray<Color32> GetPixels32() => throw Assets.CardArtIssue();
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(IntPtr pointer) : base(pointer) { }

        /// <summary>The render target that reads and draws go to.</summary>
        public static RenderTexture? active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => throw Assets.CardArtIssue();

        public static void ReleaseTemporary(RenderTexture temp) => throw Assets.CardArtIssue();
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice)
            => throw Assets.CardArtIssue();
    }

    public sealed class AssetBundle : Object
    {
        private static readonly Il2CppSystem.Collections.Generic.List<AssetBundle> Loaded = new();

        public AssetBundle(IntPtr pointer) : base(pointer) { }

        /// <summary>The bundles the engine has loaded.</summary>
        public static Il2CppSystem.Collections.Generic.IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded;

        public static AssetBundle LoadFromFile(string path) => throw Assets.CardArtIssue();
        public Il2CppStringArray GetAllAssetNames() => throw Assets.CardArtIssue();
        public Object LoadAsset(string name, Il2CppSystem.Type type) => throw Assets.CardArtIssue();
        public void Unload(bool unloadAllLoadedObjects) => throw Assets.CardArtIssue();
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

    internal static class Assets
    {
        internal static NotSupportedException CardArtIssue()
            => new("no asset bundles or pixel work in this stand-in engine yet; they come with the card-art stand-in");
    }
}
