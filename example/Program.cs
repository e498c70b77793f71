// The start: plays the host's part (the game, BepInEx, Steam) for Cat Cosmetics, on the stand-ins in stubs/.
// dotnet run --project example -- <steamId|-> [<assetId>[=<steamId>,<steamId>...]]...
using System;
using System.IO;
using CatCosmetics;
using Steamworks;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // the game starts with its cosmetics; Steam signs its user in
        MetaManager meta = new GameObject().AddComponent<MetaManager>();
        // Starts at 1 because args[0] is the Steam id or "-".
        for (int i = 1; i < args.Length; i++)
        {
            // Split once, so "catmod:Cat Ears=1,2" gives the asset id "catmod:Cat Ears" and the
            // gift ids "1" and "2".
            string[] parts = args[i].Split(new[] { '=' }, 2);
            GameObject prefab = new GameObject();
            prefab.AddComponent<Cosmetic>();
            if (parts.Length == 2)
                prefab.AddComponent<CosmeticGift>().steamIds = parts[1].Split(',');
            meta.cosmeticAssets.Add(new CosmeticAsset(parts[0], prefab));
        }

        // "-" leaves Steam signed out, so IsValid stays false.
        if (args[0] != "-")
        {
            SteamClient.SteamId = new SteamId { Value = ulong.Parse(args[0]) };
            SteamClient.Name = "Player";
            SteamClient.IsValid = true;
        }

        // other mods load their bundles
        string bundles = Path.Combine(AppContext.BaseDirectory, "Bundles");
        if (Directory.Exists(bundles))
        {
            foreach (string bundle in Directory.GetDirectories(bundles))
                AssetBundle.LoadFromFile(bundle);
        }

        // BepInEx loads the plugin
        new GameObject().AddComponent<CatCosmeticsPlugin>();
        // Frames of 0.1 seconds run until no coroutine is left, the save load started by
        // MetaManager's Awake among them.
        while (FrameLoop.Running)
            FrameLoop.Advance(0.1f);

        // the menu opens each cosmetic's button, and each is equipped bare
        foreach (CosmeticAsset asset in meta.cosmeticAssets)
        {
            MenuElementCosmeticButton button = new GameObject().AddComponent<MenuElementCosmeticButton>();
            button.cosmeticAsset = asset;
            button.LoadIconAsync();

            Cosmetic cosmetic = asset.prefab.Prefab.GetComponent<Cosmetic>();
            // The prefab has no mesh parents or player cosmetics set.
            cosmetic.EquipAnimation();
            cosmetic.CustomTypesLogic();
            CosmeticBlocked blocked = asset.prefab.Prefab.AddComponent<CosmeticBlocked>();
            blocked.cosmetic = cosmetic;

            Console.WriteLine(asset.assetName + ": icon " + (button.icon != null ? button.icon.name : "none")
                + ", collision checks disabled " + blocked.CollisionChecksDisabled());
        }
    }
}
