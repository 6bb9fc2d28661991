// The characters' and places' jobs played as a player would: keys and mouse held and let go in a run of the
// plug-in's own.
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class PlayCharactersTests
{
    [Fact]
    public void WitheromeosOwnVoiceIsPutOverThePlayersSoundsInHisRun()
    {
        int from = Game.Log.Length;
        ENT_Player pl = DungeonEntryTests.OwnRun("witheromeo");
        // Thirty frames give the character's own voice time to be put in place before the log is
        // read.
        Game.Run(30);
        Assert.Contains("[voice] witheromeo's own voice on (over Steve's)", Game.Log.Substring(from));
        // Exactly two clip overrides are expected on the player's clip handler once his voice is
        // on.
        Assert.Equal(2, pl.clipHandler.overrides.Count);
    }

    [Fact]
    public void UnitsBladeBitesIntoAWallAndHangsThereAfterTheButtonIsLetGo()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("unit");
        GameObject wall = ToolsTests.WallAhead();
        // The wall from WallAhead is moved half a unit further along where the camera looks,
        // before the swing.
        wall.transform.position += pl.cam.transform.forward * 0.5f;
        try
        {
            // The button is held for 60 frames and only then let go; the bite is looked for in the
            // 10 frames after the release.
            EngineHost.PressKey(KeyCode.Mouse0);
            Game.Run(60);
            EngineHost.ReleaseKey(KeyCode.Mouse0);
            Assert.Contains("[unit] the blade bit into ToolsTests_Wall", Game.Run(10));
            // While the blade is stuck, the first hand reads GrabedPoor and a UnitArmWall object
            // exists in the scene.
            Assert.Equal(ENT_Player.InteractType.GrabedPoor, pl.hands[0].interactState);
            Assert.NotNull(Object.FindObjectOfType<UnitArmWall>());
            // A new press pulls the blade out.
            EngineHost.PressKey(KeyCode.Mouse0);
            Game.Run(3);
            EngineHost.ReleaseKey(KeyCode.Mouse0);
            Game.Run(2);
            // After the second short press and its release, the first hand is back to None.
            Assert.Equal(ENT_Player.InteractType.None, pl.hands[0].interactState);
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void ABloodbugArchieKillsSendsFiveSoulsFlyingIntoHisVial()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("archie");
        // Mana starts at 10, so the five souls are expected to bring it to 15 once they have all
        // arrived.
        Game.Type("hnr-mana 10");
        Game.Type("spawnentity Denizen_Bloodbug");
        DEN_Bloodbug bug = Object.FindObjectOfType<DEN_Bloodbug>();
        // The player is given as the source entity of the killing blow.
        bug.Kill("melee", new Damageable.DamageInfo { amount = 100f, sourceEntity = pl });
        Assert.NotNull(Object.FindObjectOfType<SoulFlight>());
        // 180 frames let the flights finish; after that none is left in the scene and the mana
        // shows all five.
        Game.Run(180);
        Assert.Equal(15f, ArchieMana.Value);
        Assert.Null(Object.FindObjectOfType<SoulFlight>());
    }

    [Fact]
    public void StepsInTheKingsCourtEchoFromBehind()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-audience");
        try
        {
            // Turned away from him, so he does not see the climber yet.
            EngineHost.MoveMouse(new Vector2(Input.mousePosition.x + 1800f, Input.mousePosition.y));
            Game.Run(300);
            EngineHost.PressKey(KeyCode.W);
            AudioSource echo = null;
            // Polls one frame at a time, at most 90 frames, and stops at the first AudioSource
            // named CourtEchoStep.
            for (int i = 0; i < 90 && echo == null; i++)
            {
                Game.Run(1);
                echo = System.Array.Find(Object.FindObjectsOfType<AudioSource>(), a => a.name == "CourtEchoStep");
            }
            EngineHost.ReleaseKey(KeyCode.W);
            Assert.NotNull(echo);
            // A negative dot product with the player's forward puts the echo behind him: an echo 2
            // units straight back gives -2, one 2 units ahead gives 2.
            Assert.True(Vector3.Dot(echo.transform.position - pl.transform.position, pl.transform.forward) < 0f, "not behind");
        }
        finally { KingAudience.Reset(); }
    }

    [Fact]
    public void JohnComesOutOfTheFloorNearTheClimberOutsideTheSafeRoomAndLeavesAHole()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-john");
        try
        {
            // Turned along the way on (+x), and walked out of the safe room into the next level.
            EngineHost.MoveMouse(new Vector2(Input.mousePosition.x + 900f, Input.mousePosition.y));
            EngineHost.PressKey(KeyCode.W);
            string said = "";
            // Up to 100 batches of 10 frames are gathered into said, stopping once John's line
            // appears.
            for (int i = 0; i < 100 && !said.Contains("[john] out of a floor"); i++) said += Game.Run(10);
            EngineHost.ReleaseKey(KeyCode.W);
            Assert.Contains("[john] out of a floor", said);
            // An x beyond 25 shows the climber has really walked on along +x.
            Assert.True(pl.transform.position.x > 25f);
            Assert.NotNull(Object.FindObjectOfType<Hole>());
        }
        finally { Game.Type("hnr-john gone"); Curses.ForRun = null; Curses.Begin(); }
    }

    [Fact]
    public void APortalPlaneStepsThroughItsFramesOnlyWhileItIsInView()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // At least two frames are needed, or a step would have nothing to change to.
        Assert.True(HnrBazaar.PortalFrames.Count > 1);
        Transform cam = pl.cam.transform;
        GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        plane.AddComponent<PortalFX>();
        Material mat = plane.GetComponent<MeshRenderer>().sharedMaterial;
        try
        {
            // Three units behind the camera the plane is out of view, so after 6 frames its
            // texture must be the very same object.
            plane.transform.position = cam.position - cam.forward * 3f;
            Texture was = mat.mainTexture;
            Game.Run(6);
            Assert.Same(was, mat.mainTexture);
            // Moved three units in front, into view, the texture should change within four frames.
            plane.transform.position = cam.position + cam.forward * 3f;
            Game.Run(4);                          // one step: a frame every 0.05 s
            Assert.NotSame(was, mat.mainTexture);
        }
        finally { Object.Destroy(plane); }
    }

    [Fact]
    public void WalkingAndJumpingIntoTheRedPortalTakesTheClimberHomeThroughTheInterlude()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-farewell");
        RedPortal portal = null;
        // Waits in steps of 10 frames, at most 1000 frames, for the red portal to appear.
        for (int i = 0; i < 100 && portal == null; i++) { Game.Run(10); portal = Object.FindObjectOfType<RedPortal>(); }
        Assert.NotNull(portal);
        Vector3 to = portal.transform.position - pl.transform.position;
        // Zeroing y keeps the turn level, so the climber faces the portal without pitching up or
        // down.
        to.y = 0f;
        pl.transform.rotation = Quaternion.LookRotation(to.normalized);
        // Up to its sill, then a jump onto it, into the opening.
        EngineHost.PressKey(KeyCode.W);
        // 90 frames of walking bring him to the sill before Space is pressed.
        Game.Run(90);
        EngineHost.PressKey(KeyCode.Space);
        string said = Game.Run(30);
        EngineHost.ReleaseKey(KeyCode.Space);
        EngineHost.ReleaseKey(KeyCode.W);
        Assert.Contains("[rho] through the red portal: home", said);
        said = "";
        // Keeps gathering the log until RhoFarewell stops running, for at most 1000 frames.
        for (int i = 0; i < 100 && RhoFarewell.Running; i++) said += Game.Run(10);
        Assert.Contains("[hnr] interlude: MORE COMING SOON!!!", said);
        // The interlude ends in the Main-Menu scene.
        Assert.Equal("Main-Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
