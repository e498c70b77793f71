// Stand-in for R.E.P.O.'s own classes (Assembly-CSharp.dll): the members Cat Cosmetics uses, written from its calls.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;

    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    private bool saveReady;
    private List<int> cosmeticUnlocks = new List<int>();

    private void Awake()
    {
        instance = this;
        StartCoroutine(LoadSave());
    }

    // the save is read over a frame
    private IEnumerator LoadSave()
    {
        yield return null;
        saveReady = true;
    }

    public bool CosmeticUnlock(CosmeticAsset asset)
    {
        int index = cosmeticAssets.IndexOf(asset);
        if (cosmeticUnlocks.Contains(index))
            return false;
        cosmeticUnlocks.Add(index);
        return true;
    }
}

public class PrefabRef
{
    public GameObject Prefab;

    public bool IsValid()
    {
        return Prefab != null;
    }
}

public class CosmeticAsset : ScriptableObject
{
    private string assetId;
    public string assetName;
    public Sprite icon;
    public PrefabRef prefab;

    // named as the game names them: "catmod:Cat Ears" is "Cosmetic - Cat Ears"
    public CosmeticAsset(string assetId, GameObject prefab)
    {
        this.assetId = assetId;
        assetName = assetId.Substring(assetId.IndexOf(':') + 1);
        name = "Cosmetic - " + assetName;
        this.prefab = new PrefabRef { Prefab = prefab };
    }
}

public class MenuElementCosmeticButton : MonoBehaviour
{
    public CosmeticAsset cosmeticAsset;
    public Sprite icon;

    public void LoadIconAsync()
    {
        icon = cosmeticAsset.icon;
    }
}

public class PlayerCosmetics : MonoBehaviour
{
    public bool collisionChecksDisabled;
    public List<Cosmetic> customTypes = new List<Cosmetic>();
}

public class Cosmetic : MonoBehaviour
{
    public List<Transform> meshParents;
    public List<Vector3> meshParentsScale;
    public PlayerCosmetics playerCosmetics;

    public void EquipAnimation()
    {
        for (int i = 0; i < meshParents.Count; i++)
            meshParents[i].localScale = meshParentsScale[i];
    }

    public void CustomTypesLogic()
    {
        playerCosmetics.customTypes.Add(this);
    }
}

public class CosmeticBlocked : MonoBehaviour
{
    public Cosmetic cosmetic;

    public bool CollisionChecksDisabled()
    {
        return cosmetic.playerCosmetics.collisionChecksDisabled;
    }
}

public static class SemiFunc
{
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    public static Sprite LoadSpriteFromFile(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        if (!PngSignature.SequenceEqual(data.Take(PngSignature.Length)))
            throw new InvalidDataException("not a PNG image: " + path);
        return new Sprite { name = Path.GetFileNameWithoutExtension(path) };
    }
}
