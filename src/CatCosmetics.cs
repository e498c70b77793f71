/*
 * Unlocks modded cosmetics for the local player and supplies custom icons for cosmetics, running
 * as a BepInEx plugin with Harmony patches. After the game's meta save is ready, a coroutine scans
 * the registered cosmetic assets for prefabs that carry a CosmeticGift listing the player's Steam
 * ID, and unlocks each match. Icons are taken from PNG files in an Icons folder beside the plugin
 * DLL, or else from loaded asset bundles. A case-insensitive cache stores each icon the menu
 * button prefix finds. The remaining prefixes skip several Cosmetic methods, or force a result,
 * when fields they depend on are null or too short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace CatCosmetics
{
    /// <summary>
    /// Component placed on a cosmetic prefab; GiftCosmeticRoutine unlocks that cosmetic when any
    /// entry matches the local Steam ID written as a decimal string.
    /// </summary>
    public class CosmeticGift : MonoBehaviour
    {
        /// <summary>
        /// Entries are trimmed before comparison and null entries are ignored.
        /// </summary>
        public string[] steamIds;
    }

    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class CatCosmeticsPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "modauthor.catcosmetics";
        public const string PLUGIN_NAME = "Cat Cosmetics";
        public const string PLUGIN_VERSION = "1.2.0";

        internal static ManualLogSource Log;

        /// <summary>
        /// Handles to non-public fields, resolved once; GetField yields null when a field with that
        /// name and binding does not exist.
        /// </summary>
        private static readonly FieldInfo _saveReady = typeof(MetaManager).GetField("saveReady", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _cosmeticUnlocks = typeof(MetaManager).GetField("cosmeticUnlocks", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _assetId = typeof(CosmeticAsset).GetField("assetId", BindingFlags.NonPublic | BindingFlags.Instance);

        // custom cosmetic icons: loaded from PNGs beside the plugin or from loaded asset bundles
        internal static readonly FieldInfo _iconField =
            typeof(CosmeticAsset).GetField("icon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Both stay null when the AssetBundle type or a single-string LoadAsset&lt;T&gt; overload
        /// cannot be found, and bundle lookup is then disabled.
        /// </summary>
        private static readonly MethodInfo _getAllLoadedBundlesMethod;
        private static readonly MethodInfo _loadAssetMethod;
        /// <summary>
        /// Keyed by assetName, falling back to name. Only successful loads are stored, so an asset
        /// without an icon is searched again on every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _loadedIconCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        static CatCosmeticsPlugin()
        {
            // AssetBundle is found by assembly-qualified name, first in the split module assembly
            // and then in the single UnityEngine assembly.
            var bundleType = Type.GetType("UnityEngine.AssetBundle, UnityEngine.AssetBundleModule")
                             ?? Type.GetType("UnityEngine.AssetBundle, UnityEngine");

            if (bundleType != null)
            {
                _getAllLoadedBundlesMethod = bundleType.GetMethod("GetAllLoadedAssetBundles", BindingFlags.Public | BindingFlags.Static);

                foreach (MethodInfo m in bundleType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Keeps only the generic LoadAsset<T>(string) overload and skips the forms
                    // that take a Type or extra arguments.
                    if (m.Name != "LoadAsset" || !m.IsGenericMethodDefinition)
                        continue;

                    ParameterInfo[] parms = m.GetParameters();
                    if (parms.Length != 1 || parms[0].ParameterType != typeof(string))
                        continue;

                    // Closing the method over Sprite makes each Invoke return a Sprite or null.
                    _loadAssetMethod = m.MakeGenericMethod(typeof(Sprite));
                    break;
                }
            }
        }

        void Awake()
        {
            // Log is set before the patches are applied and the coroutine starts, so both can log
            // from their first call.
            Log = Logger;

            var harmony = new Harmony(PLUGIN_GUID);
            harmony.PatchAll();

            StartCoroutine(GiftCosmeticRoutine());
        }

        /// <summary>
        /// Tries every candidate name against each loaded bundle, with bundles in the outer loop,
        /// and returns the first non-null sprite. Any exception during the search ends it with
        /// null.
        /// </summary>
        private static Sprite TryLoadFromBundles(string[] searchNames)
        {
            if (_getAllLoadedBundlesMethod == null || _loadAssetMethod == null)
                return null;

            try
            {
                // The target is null because GetAllLoadedAssetBundles is static.
                var bundles = _getAllLoadedBundlesMethod.Invoke(null, null) as IEnumerable;
                if (bundles == null)
                    return null;

                foreach (object bundle in bundles)
                {
                    if (bundle == null)
                        continue;

                    foreach (string name in searchNames)
                    {
                        if (string.IsNullOrEmpty(name))
                            continue;

                        var sprite = (Sprite)_loadAssetMethod.Invoke(bundle, new object[] { name });
                        if (sprite != null)
                            return sprite;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Lookup order is the cache, then an exact-name PNG, then a case-insensitive scan of the
        /// PNGs, then the bundles. Example: with assetName null and name "Cosmetic - Top Hat", the
        /// key is "Cosmetic - Top Hat" and the candidates are null, "Cosmetic - Top Hat" and "Top
        /// Hat", so Icons/Top Hat.png matches the third.
        /// </summary>
        public static Sprite TryGetOrLoadCustomIcon(CosmeticAsset asset)
        {
            if (asset == null)
                return null;

            string cacheKey = !string.IsNullOrEmpty(asset.assetName) ? asset.assetName : asset.name;
            if (string.IsNullOrEmpty(cacheKey))
                return null;

            Sprite cached;
            if (_loadedIconCache.TryGetValue(cacheKey, out cached))
                return cached;

            string[] names = new[]
            {
                asset.assetName,
                asset.name,
                asset.name.Replace("Cosmetic - ", "").Trim()
            };

            // The Icons folder is resolved from the plugin assembly's own location, not the game
            // directory.
            string dllDir = Path.GetDirectoryName(typeof(CatCosmeticsPlugin).Assembly.Location);
            string iconsDir = Path.Combine(dllDir, "Icons");
            string found = null;

            if (Directory.Exists(iconsDir))
            {
                foreach (string name in names)
                {
                    if (string.IsNullOrEmpty(name))
                        continue;

                    // This pass relies on the file system's own name matching. The scan below
                    // compares names case-insensitively, which covers file systems that are
                    // case-sensitive.
                    string path = Path.Combine(iconsDir, name + ".png");
                    if (File.Exists(path))
                    {
                        found = path;
                        break;
                    }
                }

                if (found == null)
                {
                    // Files are visited in GetFiles order, and the first file whose stem equals
                    // any candidate wins.
                    foreach (string file in Directory.GetFiles(iconsDir, "*.png"))
                    {
                        string stem = Path.GetFileNameWithoutExtension(file);
                        foreach (string name in names)
                        {
                            if (!string.IsNullOrEmpty(name) && string.Equals(stem, name, StringComparison.OrdinalIgnoreCase))
                            {
                                found = file;
                                break;
                            }
                        }

                        if (found != null)
                            break;
                    }
                }
            }

            if (found != null)
            {
                try
                {
                    // When the file fails to load or yields null, the method falls through to the
                    // bundle search.
                    Sprite sprite = SemiFunc.LoadSpriteFromFile(found);
                    if (sprite != null)
                    {
                        _loadedIconCache[cacheKey] = sprite;
                        return sprite;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("[CatCosmetics] Failed to load icon from " + found + ": " + e.Message);
                }
            }

            // Bundles are consulted when no PNG exists or the PNG did not load.
            Sprite bundleSprite = TryLoadFromBundles(names);
            if (bundleSprite != null)
            {
                _loadedIconCache[cacheKey] = bundleSprite;
                return bundleSprite;
            }

            return null;
        }

        /// <summary>
        /// Waits up to about 30 seconds of frame time for the meta save, needs a valid Steam
        /// client, and then scans the cosmetics once a second for 60 passes.
        /// </summary>
        private IEnumerator GiftCosmeticRoutine()
        {
            // wait for the meta save to finish loading
            float waited = 0f;
            // Polled once per frame, and the elapsed time is summed from Time.deltaTime.
            while (MetaManager.instance == null || !(bool)_saveReady.GetValue(MetaManager.instance))
            {
                yield return null;
                waited += Time.deltaTime;
                if (waited > 30f)
                {
                    Log.LogWarning("[CatCosmetics] meta save not ready after " + waited.ToString("F0") + "s, skipping gifts");
                    yield break;
                }
            }

            // Without a valid Steam client there is no ID to compare, so nothing is gifted.
            if (!SteamClient.IsValid)
                yield break;

            string me = SteamClient.SteamId.Value.ToString();

            // Keeps each asset from being checked twice across passes. Assets whose prefab is not
            // yet usable are left out of the set so a later pass can retry them.
            HashSet<CosmeticAsset> seen = new HashSet<CosmeticAsset>();

            // loop for a while longer: cosmetics registered by other plugins can appear after us
            for (int pass = 0; pass < 60; pass++)
            {
                // Read again on each pass so that cosmetics added between passes are picked up.
                MetaManager meta = MetaManager.instance;
                foreach (CosmeticAsset asset in meta.cosmeticAssets)
                {
                    if (asset == null || seen.Contains(asset))
                        continue;

                    string id = (string)_assetId.GetValue(asset);
                    // Assets whose id starts with "vanilla:" are marked seen and never considered
                    // for gifting.
                    if (id != null && id.StartsWith("vanilla:"))
                    {
                        seen.Add(asset);
                        continue;
                    }

                    // An unset or invalid prefab reference is skipped without marking the asset
                    // seen.
                    GameObject prefab = asset.prefab != null && asset.prefab.IsValid() ? asset.prefab.Prefab : null;
                    if (prefab == null)
                        continue;

                    seen.Add(asset);

                    CosmeticGift gift = prefab.GetComponent<CosmeticGift>();
                    if (gift == null || gift.steamIds == null)
                        continue;

                    if (Array.Exists(gift.steamIds, s => s != null && s.Trim() == me))
                    {
                        // The unlock list holds indices into cosmeticAssets, so the asset's index
                        // is checked to avoid unlocking it again. The success log depends on
                        // CosmeticUnlock returning true.
                        List<int> unlocks = (List<int>)_cosmeticUnlocks.GetValue(meta);
                        if (!unlocks.Contains(meta.cosmeticAssets.IndexOf(asset)))
                        {
                            if (meta.CosmeticUnlock(asset))
                                Log.LogInfo("[CatCosmetics] gifted '" + asset.assetName + "' to " + SteamClient.Name + " (" + me + ")");
                        }
                    }
                }

                // Sixty passes at one-second intervals give roughly a minute of scanning after the
                // save is ready.
                yield return new WaitForSeconds(1f);
            }
        }
    }

    // load our custom icon and assign it to the asset before the menu button loads its icon
    [HarmonyPatch(typeof(MenuElementCosmeticButton), "LoadIconAsync")]
    public static class MenuElementCosmeticButtonLoadIconPatch
    {
        /// <summary>
        /// Resolved once; the prefix does nothing when the field is missing.
        /// </summary>
        private static readonly FieldInfo _cosmeticAssetField =
            typeof(MenuElementCosmeticButton).GetField("cosmeticAsset", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Runs before LoadIconAsync and writes the sprite into the asset's icon field, so the
        /// original method reads the custom icon. The sprite stays on the shared asset for later
        /// buttons too.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(MenuElementCosmeticButton __instance)
        {
            if (_cosmeticAssetField == null)
                return;

            CosmeticAsset asset = (CosmeticAsset)_cosmeticAssetField.GetValue(__instance);
            if (asset == null)
                return;

            Sprite sprite = CatCosmeticsPlugin.TryGetOrLoadCustomIcon(asset);
            if (sprite != null && CatCosmeticsPlugin._iconField != null)
            {
                CatCosmeticsPlugin._iconField.SetValue(asset, sprite);
            }
        }
    }

    // skip the equip animation when the mesh parents or their scales are missing
    [HarmonyPatch(typeof(Cosmetic), "EquipAnimation")]
    public static class CosmeticEquipAnimationPatch
    {
        /// <summary>
        /// When this field is missing, only the meshParents check below applies.
        /// </summary>
        private static readonly FieldInfo _meshParentsScaleField =
            typeof(Cosmetic).GetField("meshParentsScale", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Returning false skips EquipAnimation. This happens when meshParents is null or empty, or
        /// when the scale list is null or shorter than meshParents.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Cosmetic __instance)
        {
            if (__instance.meshParents == null || __instance.meshParents.Count == 0)
                return false;

            if (_meshParentsScaleField != null)
            {
                var scales = (List<Vector3>)_meshParentsScaleField.GetValue(__instance);
                if (scales == null || scales.Count < __instance.meshParents.Count)
                    return false;
            }

            return true;
        }
    }

    // skip the custom type logic when playerCosmetics is null
    [HarmonyPatch(typeof(Cosmetic), "CustomTypesLogic")]
    public static class CosmeticCustomTypesPatch
    {
        /// <summary>
        /// Resolved once; if it is missing, CustomTypesLogic always runs.
        /// </summary>
        private static readonly FieldInfo _playerCosmeticsField =
            typeof(Cosmetic).GetField("playerCosmetics", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// The original runs only when playerCosmetics is set on the instance.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Cosmetic __instance)
        {
            if (_playerCosmeticsField == null)
                return true;

            return _playerCosmeticsField.GetValue(__instance) != null;
        }
    }

    // report collision checks as disabled when the cosmetic or its playerCosmetics is missing
    [HarmonyPatch(typeof(CosmeticBlocked), "CollisionChecksDisabled")]
    public static class CosmeticBlockedPatch
    {
        private static readonly FieldInfo _cosmeticField =
            typeof(CosmeticBlocked).GetField("cosmetic", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo _playerCosmeticsField =
            typeof(Cosmetic).GetField("playerCosmetics", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Setting __result to true and returning false makes CollisionChecksDisabled report true
        /// without running. A failed field lookup reads as null here, so it gives the same result.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(CosmeticBlocked __instance, ref bool __result)
        {
            Cosmetic cosmetic = _cosmeticField != null ? (Cosmetic)_cosmeticField.GetValue(__instance) : null;
            if (cosmetic == null)
            {
                __result = true;
                return false;
            }

            if ((_playerCosmeticsField != null ? _playerCosmeticsField.GetValue(cosmetic) : null) == null)
            {
                __result = true;
                return false;
            }

            return true;
        }
    }
}
