using System.IO.Compression;
using KoinGames.Game.Battle.Systems;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Cards;
using KoinGames.Maple.UserData;
using OriginsDeckTracker.Core.Output;
using Xunit;
using static OriginsDeckTracker.Tests.Plugin.PluginHost;

namespace OriginsDeckTracker.Tests.Plugin;

/// <summary>The plug-in's card art job, through a match and its render ticks, against bundles of the stand-in engine.</summary>
[Collection("Plugin")]
public sealed class CardArtTests
{
    private static readonly byte[] Red = [255, 0, 0, 255], HalfWhite = [255, 255, 255, 128], Clear = [0, 0, 0, 0];

    [Fact]
    public void RenderTicksExportQueuedKeysFromLoadedBundlesAndIndexedPacksWithBaseArtCopiedForVariants()
    {
        using var host = new PluginHost();
        var root = Path.GetDirectoryName(host.Sessions)!;
        var art = Path.Combine(root, CardArtFolder.FolderName);
        var packs = Path.Combine(root, "game", "OriginsTCG_Data", "StreamingAssets", "Addressables", "StandaloneWindows64");
        Directory.CreateDirectory(packs);
        Directory.CreateDirectory(art);
        // The game's loaded bundle: a two-layer art (red, and half-alpha white over the top half only) and a base
        // art; a pack on disk that index.txt names holds a third key's art.
        var loaded = Path.Combine(packs, "cardskinparts_pack0.bundle");
        WriteBundle(loaded, ("C101_Fox", 64, 32, [_ => Red, y => y < 16 ? HalfWhite : Clear]),
            ("C103_Elk_V00000", 16, 16, [_ => [0, 255, 0, 255]]));
        WriteBundle(Path.Combine(packs, "cardskinparts_pack1.bundle"), ("C102_Owl", 32, 40, [_ => [0, 0, 255, 255]]));
        File.WriteAllText(Path.Combine(art, "index.txt"), "C102_Owl\tcardskinparts_pack1.bundle\n");
        var gameRoot = BepInEx.Paths.GameRootPath;
        BepInEx.Paths.GameRootPath = Path.Combine(root, "game");
        var bundle = UnityEngine.AssetBundle.LoadFromFile(loaded)!;
        try
        {
            host.Load();
            // C001_MC_Ember, the commander queued first, has no art anywhere; the variant comes from a created card.
            var parameters = new BattleParameters { MatchType = KoinGames.Game.Battle.Systems.MatchType.Ranked, LocalPlayerIndex = 0 };
            parameters.Users.Add(Profile("Ada", "Embers", "C001_MC_Ember", "C101_Fox", "C102_Owl"));
            parameters.Users.Add(Profile("Bo", "Tides", "C001_MC_Ember", "C101_Fox", "C102_Owl"));
            var rules = Begin(parameters, "m-art");
            rules.AddGameEvent(new CreateCardEvent(1) { Card = new UserCardData(new CardData("C103_Elk_V00003", "Elk")), CreatedCardId = 300 });

            var variant = CardArtFolder.PathFor(art, "C103_Elk_V00003");
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !File.Exists(variant) && DateTime.UtcNow < deadline; Thread.Sleep(50))
                rules.OnRenderState(rules.State);

            var layered = Decode(art, "C101_Fox", out var width, out var height);
            Assert.Equal((8, 4), (width, height));
            Assert.Equal(new byte[] { 255, 128, 128, 255 }, layered[..4]);
            Assert.Equal(Red, layered[^4..]);
            Decode(art, "C102_Owl", out width, out height);
            Assert.Equal((4, 5), (width, height));
            Assert.Equal(File.ReadAllBytes(CardArtFolder.PathFor(art, "C103_Elk_V00000")), File.ReadAllBytes(variant));
            Assert.False(File.Exists(CardArtFolder.PathFor(art, "C001_MC_Ember")));
            var index = File.ReadAllLines(Path.Combine(art, "index.txt"));
            Assert.Contains(index, line => line.StartsWith("C101_Fox\tcardskinparts_pack0.bundle\t", StringComparison.Ordinal));
            Assert.Contains("C102_Owl\tcardskinparts_pack1.bundle\t", index);
        }
        finally
        {
            bundle.Unload(true);
            BepInEx.Paths.GameRootPath = gameRoot;
        }
    }

    private static byte[] Decode(string art, string key, out int width, out int height)
        => PngImage.Decode(File.ReadAllBytes(CardArtFolder.PathFor(art, key)), out width, out height);

    /// <summary>
    /// A bundle of the stand-in engine: per key a skin part prefab whose one material holds the key's texture array,
    /// its layers painted row by row (y from the top).
    /// </summary>
    private static void WriteBundle(string path, params (string Key, int Width, int Height, Func<int, byte[]>[] Layers)[] arts)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (key, width, height, layers) in arts)
        {
            var prefab = $"Packages/com.koingames.bl-cloudassets/KoinGames/Media/CardSkinParts/{key}_SkinParts/{key}/{key}_SkinPart.prefab";
            Write(zip, prefab, System.Text.Encoding.UTF8.GetBytes($"{key}_Mat\t_DiffuseArray\t{key}_Art\n"));
            for (var layer = 0; layer < layers.Length; layer++)
            {
                var rgba = new byte[width * height * 4];
                for (var i = 0; i < width * height; i++) layers[layer](i / width).CopyTo(rgba, i * 4);
                Write(zip, $"{key}_Art/{layer}.png", PngImage.EncodeRgba(width, height, rgba));
            }
        }
    }

    private static void Write(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name).Open();
        stream.Write(bytes);
    }
}
