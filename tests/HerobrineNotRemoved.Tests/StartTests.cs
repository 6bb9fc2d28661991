using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeFindsItsAssetsMakesItsHelpersAndPatchesCleanly()
    {
        Game.Boot();
        string assets = Path.Combine(Game.Root, "BepInEx", "plugins", "HerobrineNotRemoved", "assets");
        Assert.Contains("assets: " + assets, Game.Log);
        Assert.Contains("loaded.", Game.Log);
        GameObject root = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Single(g => g.name == "HerobrineNotRemoved");
        Assert.Equal(9, root.GetComponents<MonoBehaviour>().Length);
        Assert.DoesNotContain("PATCH FALHOU", Game.Log);
    }
}
