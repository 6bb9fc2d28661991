// Stand-in for the host game's cosmetics: Cosmetic_HandItem (a set of hand sprites swapped in over a held item's
// own, and put back), Cosmetic_Voice, and CL_CosmeticManager (the known cosmetics by id, built from folders of
// settings and pictures, and which one each hand wears). Plain: pictures are read with the engine's image loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A hand skin: sprites, by name, that take the place of a hand's own.</summary>
public class Cosmetic_HandItem : ScriptableObject
{
    [Serializable]
    public class CosmeticInfo
    {
        public string id = "";
        public string title = "";
    }

    [Serializable]
    public class SwapSprite
    {
        public string spriteName = "";
        public List<Sprite> replacementSprites = new List<Sprite>();
    }

    [Serializable]
    public class CosmeticData
    {
        public List<SwapSprite> swapSprites = new List<SwapSprite>();
    }

    /// <summary>What a swap changed on one renderer, to put it back.</summary>
    class ReturnSprite
    {
        public SpriteRenderer spriteRenderer;
        public Sprite returnSprite;
        public Vector3 localposition;
        public Material material;
        public Color color;

        public void Return()
        {
            if (spriteRenderer == null) return;
            spriteRenderer.sprite = returnSprite;
            spriteRenderer.transform.localPosition = localposition;
            if (material != null) spriteRenderer.sharedMaterial = material;
            spriteRenderer.color = color;
        }
    }

    public CosmeticInfo cosmeticInfo = new CosmeticInfo();
    public CosmeticData cosmeticData = new CosmeticData();
    public bool showInCosmeticsWindow = true;

    Dictionary<Sprite, string> spriteNames = new Dictionary<Sprite, string>();
    readonly List<ReturnSprite> returns = new List<ReturnSprite>();

    /// <summary>Swaps the sprites under root whose names this skin has a picture for, each drawn with a copy of its
    /// material.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SpriteSwap(GameObject root, ENT_Player.Hand hand)
    {
        if (root == null) return;
        foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || sr.sprite == null) continue;
            if (!spriteNames.TryGetValue(sr.sprite, out string n)) n = sr.sprite.name;
            SwapSprite swap = cosmeticData.swapSprites.Find(s => s != null && s.spriteName == n);
            if (swap == null || swap.replacementSprites.Count == 0 || swap.replacementSprites[0] == null) continue;
            returns.Add(new ReturnSprite
            {
                spriteRenderer = sr,
                returnSprite = sr.sprite,
                localposition = sr.transform.localPosition,
                material = sr.sharedMaterial,
                color = sr.color
            });
            Sprite now = swap.replacementSprites[0];
            spriteNames[now] = n;
            sr.sprite = now;
            // the hand draws the skin's picture with its own copy of the material
            Material skin = sr.sharedMaterial != null ? new Material(sr.sharedMaterial) : new Material(Shader.Find("Sprites/Default"));
            skin.mainTexture = now.texture;
            sr.sharedMaterial = skin;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReturnSprites()
    {
        foreach (ReturnSprite r in returns) r.Return();
        returns.Clear();
    }
}

/// <summary>A voice the player can wear.</summary>
public class Cosmetic_Voice : ScriptableObject
{
    public string id = "";
    public AudioClipHandlerOverride voiceOverride;
}

/// <summary>The known cosmetics, and what each hand wears.</summary>
public class CL_CosmeticManager : MonoBehaviour
{
    [Serializable]
    class HandSettings
    {
        public string id;
        public string title;
    }

    static Dictionary<string, Cosmetic_HandItem> cosmeticHandDict = new Dictionary<string, Cosmetic_HandItem>();
    static Dictionary<string, Cosmetic_Voice> cosmeticVoiceDict = new Dictionary<string, Cosmetic_Voice>();
    /// <summary>The hand cosmetic chosen for each hand (0 left, 1 right).</summary>
    static readonly Dictionary<int, string> chosen = new Dictionary<int, string>();

    /// <summary>The game's own hand cosmetic (its palm over the held tools' palm), worn on both hands until another
    /// is chosen.</summary>
    public const string DefaultHands = "hands_default";

    /// <summary>Makes the lists of known cosmetics ready; the game's own are added here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ScanForCosmetics()
    {
        if (cosmeticHandDict == null) cosmeticHandDict = new Dictionary<string, Cosmetic_HandItem>();
        if (cosmeticVoiceDict == null) cosmeticVoiceDict = new Dictionary<string, Cosmetic_Voice>();
        if (!cosmeticHandDict.ContainsKey(DefaultHands))
        {
            Cosmetic_HandItem c = ScriptableObject.CreateInstance<Cosmetic_HandItem>();
            c.name = DefaultHands;
            c.cosmeticInfo.id = DefaultHands;
            c.cosmeticInfo.title = "Default";
            c.cosmeticData.swapSprites.Add(new Cosmetic_HandItem.SwapSprite { spriteName = "Hand", replacementSprites = new List<Sprite> { GameAssets.PlainSprite("Hand") } });
            cosmeticHandDict[DefaultHands] = c;
        }
        for (int hand = 0; hand < 2; hand++)
            if (!chosen.ContainsKey(hand)) chosen[hand] = DefaultHands;
    }

    /// <summary>Builds hand cosmetics from a folder: the settings give the id, each picture a sprite of that name.</summary>
    public static void CreateHandCosmetics(string folder, List<string> settingsFiles)
    {
        foreach (string file in settingsFiles)
        {
            HandSettings s = JsonUtility.FromJson<HandSettings>(File.ReadAllText(file));
            if (s == null || string.IsNullOrEmpty(s.id)) continue;
            Cosmetic_HandItem c = ScriptableObject.CreateInstance<Cosmetic_HandItem>();
            c.name = s.id;
            c.cosmeticInfo.id = s.id;
            c.cosmeticInfo.title = s.title ?? s.id;
            foreach (string png in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories))
            {
                Texture2D tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(png))) continue;
                Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                sp.name = Path.GetFileNameWithoutExtension(png);
                c.cosmeticData.swapSprites.Add(new Cosmetic_HandItem.SwapSprite { spriteName = sp.name, replacementSprites = new List<Sprite> { sp } });
            }
            cosmeticHandDict[s.id] = c;
        }
    }

    public static void CreateVoiceCosmetics(string folder, List<string> settingsFiles)
    {
        foreach (string file in settingsFiles)
        {
            HandSettings s = JsonUtility.FromJson<HandSettings>(File.ReadAllText(file));
            if (s == null || string.IsNullOrEmpty(s.id)) continue;
            Cosmetic_Voice v = ScriptableObject.CreateInstance<Cosmetic_Voice>();
            v.name = s.id;
            v.id = s.id;
            cosmeticVoiceDict[s.id] = v;
        }
    }

    public static Cosmetic_HandItem GetHandCosmetic(string id)
    {
        return id != null && cosmeticHandDict != null && cosmeticHandDict.TryGetValue(id, out Cosmetic_HandItem c) ? c : null;
    }

    public static void SetCosmeticInHand(int hand, string id)
    {
        chosen[hand] = id;
    }

    /// <summary>The cosmetic chosen for a hand, if it is known.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Cosmetic_HandItem GetCosmeticInHand(int hand)
    {
        return chosen.TryGetValue(hand, out string id) ? GetHandCosmetic(id) : null;
    }

    /// <summary>The console's way to wear a hand cosmetic: args are the id and "left" or "right".</summary>
    static void LoadHandCosmetic(string[] args)
    {
        if (args == null || args.Length == 0) return;
        Cosmetic_HandItem c = GetHandCosmetic(args[0]);
        int hand = args.Length > 1 && args[1] == "left" ? 0 : 1;
        chosen[hand] = args[0];
        ENT_Player p = ENT_Player.playerObject;
        if (c == null || p == null || p.hands == null || hand >= p.hands.Length) return;
        if (!p.hands[hand].currentCosmetics.Contains(c)) p.hands[hand].currentCosmetics.Add(c);
    }
}
