/*
 * These tests drive CatCosmeticsPlugin through the stubs. Each test gets a new MetaManager, a
 * signed-in Steam user, console output captured in a StringWriter, and an empty Icons folder
 * beside the plugin's assembly. It then registers cosmetics, loads the plugin by running frames
 * until no coroutine is left, and checks unlocks, captured log text, menu icons and the game
 * methods on cosmetics that lack parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CatCosmetics;
using Steamworks;
using UnityEngine;
using Xunit;

// The plugin is loaded as BepInEx loads it and driven through the engine stand-in's frames.
// The tests share the static state of the plugin, Harmony, Steam and the game, so they stay in one class and run one after another.
public class PluginTests : IDisposable
{
    private const ulong Me = 76561198000000001;
    /// <summary>
    /// These are the eight bytes that the stub SemiFunc.LoadSpriteFromFile compares, so a file
    /// holding only them loads as a sprite.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    /// <summary>
    /// Dispose deletes this folder with all its contents, so each test starts with no icon files.
    /// </summary>
    private readonly string _icons = Path.Combine(Path.GetDirectoryName(typeof(CatCosmeticsPlugin).Assembly.Location), "Icons");
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// AddComponent runs Awake, which makes this object MetaManager.instance and starts the save
    /// coroutine that LoadPlugin's frames finish.
    /// </summary>
    private readonly MetaManager _meta = new GameObject().AddComponent<MetaManager>();

    public PluginTests()
    {
        // The stub ManualLogSource writes to Console, so every plugin log line lands in _log.
        Console.SetOut(_log);
        SteamClient.SteamId = new SteamId { Value = Me };
        SteamClient.Name = "Tester";
        SteamClient.IsValid = true;
        Directory.CreateDirectory(_icons);
    }

    public void Dispose()
    {
        // AutoFlush makes later console writes appear without an explicit Flush.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Directory.Delete(_icons, true);
    }

    /// <summary>
    /// A CosmeticGift is added only when IDs are given, so Cosmetic("catmod:Paws") yields a prefab
    /// without one.
    /// </summary>
    private CosmeticAsset Cosmetic(string assetId, params string[] steamIds)
    {
        GameObject prefab = new GameObject();
        prefab.AddComponent<Cosmetic>();
        if (steamIds.Length > 0)
            prefab.AddComponent<CosmeticGift>().steamIds = steamIds;
        CosmeticAsset asset = new CosmeticAsset(assetId, prefab);
        _meta.cosmeticAssets.Add(asset);
        return asset;
    }

    /// <summary>
    /// Frames advance 1 second each until every coroutine has ended, so a coroutine that never ends
    /// keeps this loop from returning.
    /// </summary>
    private static void LoadPlugin()
    {
        new GameObject().AddComponent<CatCosmeticsPlugin>();
        while (FrameLoop.Running)
            FrameLoop.Advance(1f);
    }

    /// <summary>
    /// The stub LoadIconAsync only copies asset.icon, so this returns whatever icon the plugin left
    /// on the asset.
    /// </summary>
    private static Sprite MenuIcon(CosmeticAsset asset)
    {
        MenuElementCosmeticButton button = new GameObject().AddComponent<MenuElementCosmeticButton>();
        button.cosmeticAsset = asset;
        button.LoadIconAsync();
        return button.icon;
    }

    [Fact]
    public void GiftsModdedCosmeticToListedUser()
    {
        // The signed-in ID comes second, so a match past the first entry must still count.
        CosmeticAsset ears = Cosmetic("catmod:Cat Ears", "1", Me.ToString());
        LoadPlugin();

        Assert.False(_meta.CosmeticUnlock(ears)); // already unlocked
        Assert.Contains("gifted 'Cat Ears' to Tester", _log.ToString());
    }

    [Fact]
    public void GiftsOnlyTrimmedIdOfSignedInUserOnModdedCosmetics()
    {
        CosmeticAsset vanilla = Cosmetic("vanilla:Bow", Me.ToString());
        CosmeticAsset others = Cosmetic("catmod:Collar", "1", "2");
        CosmeticAsset spaced = Cosmetic("catmod:Tail", "1", "  " + Me + " ");
        LoadPlugin();

        Assert.True(_meta.CosmeticUnlock(vanilla));
        Assert.True(_meta.CosmeticUnlock(others));
        // False here means the padded ID matched after trimming and the plugin unlocked the Tail.
        Assert.False(_meta.CosmeticUnlock(spaced));
    }

    [Fact]
    public void GiftsNothingWithoutSteamOrWhenAlreadyUnlocked()
    {
        CosmeticAsset hat = Cosmetic("catmod:Hat", Me.ToString());
        // Unlocking beforehand means the plugin finds nothing to gift and logs no "gifted" line.
        _meta.CosmeticUnlock(hat);
        LoadPlugin();
        Assert.DoesNotContain("gifted", _log.ToString());

        // The second load adds another plugin object while Steam reports no user, so the Cape must
        // stay locked.
        SteamClient.IsValid = false;
        CosmeticAsset cape = Cosmetic("catmod:Cape", Me.ToString());
        LoadPlugin();
        Assert.True(_meta.CosmeticUnlock(cape));
    }

    [Fact]
    public void MetaSaveNeverReadyEndsWithWarningAfter30Seconds()
    {
        // Creating the object with new skips Awake, so its save coroutine never starts and
        // saveReady stays false.
        MetaManager.instance = new MetaManager();
        LoadPlugin();

        // With LoadPlugin's 1-second frames, the expected warning reports 31s.
        Assert.Contains("[Warning:Cat Cosmetics] [CatCosmetics] meta save not ready after 31s, skipping gifts", _log.ToString());
    }

    [Fact]
    public void MenuButtonShowsPngFromIconsFolder()
    {
        File.WriteAllBytes(Path.Combine(_icons, "Whiskers.png"), Png);
        LoadPlugin();

        Assert.Equal("Whiskers", MenuIcon(Cosmetic("catmod:Whiskers")).name);
    }

    [Fact]
    public void IconFileIsFoundInAnyCaseAndWithoutCosmeticPrefix()
    {
        File.WriteAllBytes(Path.Combine(_icons, "PAWS.png"), Png);
        File.WriteAllBytes(Path.Combine(_icons, "Bell.png"), Png);
        CosmeticAsset bell = Cosmetic("catmod:Bell");
        // The object name was fixed at construction as "Cosmetic - Bell", so finding Bell.png
        // after this rename expects a lookup by that name with the prefix removed.
        bell.assetName = "bell_v2";
        LoadPlugin();

        Assert.Equal("PAWS", MenuIcon(Cosmetic("catmod:Paws")).name);
        Assert.Equal("Bell", MenuIcon(bell).name);
    }

    [Fact]
    public void IconFallsBackToBundleWhenPngFailsAndStaysWhenNoneFound()
    {
        string bundleDir = Path.Combine(_icons, "bundle");
        Directory.CreateDirectory(bundleDir);
        // This text fails the stub's signature check and throws InvalidDataException, which the
        // test expects to be logged as an error before the bundle's Scarf sprite is used.
        File.WriteAllText(Path.Combine(_icons, "Scarf.png"), "not a png");
        File.WriteAllBytes(Path.Combine(bundleDir, "Scarf.png"), Png);
        AssetBundle bundle = AssetBundle.LoadFromFile(bundleDir);
        CosmeticAsset plain = Cosmetic("catmod:Plain");
        // Plain has neither a PNG nor a bundle sprite, so its existing icon must stay the same
        // object.
        Sprite original = plain.icon = new Sprite();
        LoadPlugin();

        Assert.Same(bundle.LoadAsset<Sprite>("Scarf"), MenuIcon(Cosmetic("catmod:Scarf")));
        Assert.Contains("[Error:Cat Cosmetics] [CatCosmetics] Failed to load icon from " + Path.Combine(_icons, "Scarf.png"), _log.ToString());
        Assert.Same(original, MenuIcon(plain));
    }

    [Fact]
    public void BareCosmeticEquipsAndReportsCollisionChecksDisabled()
    {
        LoadPlugin();
        // meshParents and playerCosmetics stay null, so the stub methods would throw; the test
        // expects the loaded plugin to let both calls finish.
        Cosmetic cosmetic = new GameObject().AddComponent<Cosmetic>();
        cosmetic.meshParentsScale = new List<Vector3>(); // scales, but no mesh parents
        CosmeticBlocked blocked = new GameObject().AddComponent<CosmeticBlocked>();
        blocked.cosmetic = cosmetic;

        cosmetic.EquipAnimation();
        cosmetic.CustomTypesLogic();
        Assert.True(blocked.CollisionChecksDisabled());
        // A CosmeticBlocked with no cosmetic at all is also expected to report true.
        Assert.True(new GameObject().AddComponent<CosmeticBlocked>().CollisionChecksDisabled());
    }

    [Fact]
    public void CompleteCosmeticRunsGameMethodsAndTooFewScalesSkipAnimation()
    {
        LoadPlugin();
        Vector3 big = new Vector3(2f, 2f, 2f);
        Cosmetic cosmetic = new GameObject().AddComponent<Cosmetic>();
        cosmetic.meshParents = new List<Transform> { new Transform(), new Transform() };
        // Two parents but one scale: the stub loop would read meshParentsScale[1] out of range, so
        // the test expects the animation to be skipped.
        cosmetic.meshParentsScale = new List<Vector3> { big };
        cosmetic.playerCosmetics = new GameObject().AddComponent<PlayerCosmetics>();
        CosmeticBlocked blocked = new GameObject().AddComponent<CosmeticBlocked>();
        blocked.cosmetic = cosmetic;

        cosmetic.EquipAnimation();
        Assert.Equal(default(Vector3), cosmetic.meshParents[0].localScale);

        // With two scales for two parents, the game's own loop runs and sets both.
        cosmetic.meshParentsScale.Add(big);
        cosmetic.EquipAnimation();
        cosmetic.CustomTypesLogic();
        Assert.Equal(big, cosmetic.meshParents[1].localScale);
        Assert.Contains(cosmetic, cosmetic.playerCosmetics.customTypes);
        // A complete cosmetic passes the game's own false flag through unchanged.
        Assert.False(blocked.CollisionChecksDisabled());
    }
}
