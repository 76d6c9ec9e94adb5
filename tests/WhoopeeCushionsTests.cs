// What the plug-in does, each run through WhoopeePlugin as the example's host loads it, on the
// example's level and the stand-ins' frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChaosMod;
using Clapper;
using Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using WhoopeeCushions;
using Xunit;

// The plug-in's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts with the console captured, the recorded investigations, sends and lures
/// cleared, and the player at the origin. Each test ends by undoing the host, chaos, manager and
/// player changes and running six seconds.
/// </summary>
public class WhoopeeCushionsTests : IDisposable
{
    /// <summary>
    /// This is the same path that the stub's BaseUnityPlugin gives to ConfigFile, so the load test
    /// can delete and edit the very file the plug-in reads.
    /// </summary>
    private static readonly string ConfigPath =
        Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", WhoopeePlugin.Guid + ".cfg");
    /// <summary>
    /// These are set once in the static constructor: tests move this transform, and Dispose puts
    /// back this manager after a test sets AudioManager.instance to null.
    /// </summary>
    private static readonly Transform Player;
    private static readonly AudioManager Manager;
    /// <summary>
    /// This gathers everything written to the console during one test, including plug-in logs and
    /// the stub AudioSource's play lines, which is what Lines searches.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();

    static WhoopeeCushionsTests()
    {
        // The plug-in looks for the Clapper once per process: its assembly is loaded before any alert.
        _ = typeof(ClapperMonster);
        _ = typeof(ChaosPlugin);
        // Level.Start runs once for the whole class, and the transform it returns is the player
        // that every test moves.
        Player = Level.Start();
        Manager = AudioManager.instance;
    }

    public WhoopeeCushionsTests()
    {
        // The writer is swapped in per test, so each test's _log holds only its own output.
        Console.SetOut(_log);
        SemiFunc.Investigations.Clear();
        PhotonNetwork.Sent.Clear();
        ClapperMonster.Lures.Clear();
        // The origin is by the truck, and the placement test shows that every cushion lies beyond
        // x 12, so the player starts on no cushion.
        Player.position = new Vector3(0f, 0f, 0f);
    }

    public void Dispose()
    {
        // These reset what single tests switch on: chaos, being in a room, the master client, a
        // null manager, and a dead or disabled player.
        ChaosPlugin.Active = false;
        PhotonNetwork.InRoom = false;
        PhotonNetwork.MasterClient = null;
        AudioManager.instance = Manager;
        PlayerAvatar.instance.isDisabled = false;
        PlayerAvatar.instance.playerHealth.health = 100;
        if (GameDirector.instance.currentState == GameDirector.gameState.Main) Level.Leave();
        // Lets queued alerts, pops and sounds run out before the next test.
        Level.Run(6f);
    }

    private static List<GameObject> Place(int count)
    {
        // If a level is running, it is left first, so that Enter then places anew with the count
        // set just before it.
        if (GameDirector.instance.currentState == GameDirector.gameState.Main) Level.Leave();
        Level.Run(0.1f);
        WhoopeePlugin.CushionCount.Value = count;
        Level.Enter();
        Level.Run(0.1f);
        return Level.Cushions();
    }

    // One frame with the local player standing on the cushion; returns the time of that frame.
    private static float StepOn(GameObject cushion)
    {
        Player.position = cushion.transform.position;
        Level.Run(Level.Frame);
        return Time.time;
    }

    private static Vector3 Pos(GameObject cushion) => cushion.transform.position;
    /// <summary>
    /// Two points are near when they are within 0.1 m of each other, meaning their squared distance
    /// is below 0.01.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 0.01f;
    /// <summary>
    /// Every pair is taken once (b after a), and the smallest squared distance gets a single root;
    /// e.g. (0,0,0), (3,0,0), (0,4,0) give 9, 16 and 25, so the result is 3. With fewer than two
    /// points, Min throws.
    /// </summary>
    private static double MinGap(List<Vector3> ps) =>
        Math.Sqrt(ps.SelectMany((a, i) => ps.Skip(i + 1).Select(b => (a - b).sqrMagnitude)).Min());
    /// <summary>
    /// The split is on '\n' only, so a line may keep a trailing '\r', which doesn't change
    /// Contains.
    /// </summary>
    private string[] Lines(string part) => _log.ToString().Split('\n').Where(l => l.Contains(part)).ToArray();

    [Fact]
    public void Load_BindsTheSixEntriesAndUsesAnEditedValue()
    {
        // The file is deleted first so that Bind writes it fresh with defaults, and the next read
        // sees only that.
        File.Delete(ConfigPath);
        GameObject loader = new GameObject("Loader");
        // new T inside the stub's AddComponent runs BaseUnityPlugin's constructor, which reads the
        // file, before Awake is called.
        loader.AddComponent<WhoopeePlugin>();
        string cfg = File.ReadAllText(ConfigPath);
        foreach (string entry in new[] { "[Cushions]", "Count = 100", "TriggerRadius = 0.55", "Size = 0.9",
                     "[Alert]", "Range = 10000", "ClapperLureSeconds = 60", "[Sound]", "Volume = 1" })
            Assert.Contains(entry, cfg);
        Assert.Single(Lines("Whoopee Cushions loaded."));

        // The second plug-in is made after this edit, so its ConfigFile reads Count = 7, and that
        // value wins over the default in Bind.
        File.WriteAllText(ConfigPath, cfg.Replace("Count = 100", "Count = 7"));
        loader.AddComponent<WhoopeePlugin>();
        // The loader leaves the scene at the end of the next frame, so neither plug-in on it gets
        // Update after that.
        UnityEngine.Object.Destroy(loader);
        Level.Enter();
        Level.Run(0.1f);
        Assert.Equal(7, Level.Cushions().Count);
    }

    [Fact]
    public void Placement_LaysFlatTexturedQuadsAndLogsHowMany()
    {
        List<GameObject> cushions = Place(100);
        Assert.NotEmpty(cushions);
        Assert.Single(Lines("Placed " + cushions.Count + " whoopee cushions."));
        foreach (GameObject cushion in cushions)
        {
            Vector3[] quad = cushion.GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Equal(4, quad.Length);
            Assert.All(quad, v => Assert.Equal(0f, v.y));
            // 1 m wide and as deep as the 64 x 72 picture on it.
            Assert.Equal(1.125f, quad[1].z - quad[0].z, 3);
            Assert.Equal(72, cushion.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.height);
        }
    }

    [Fact]
    public void Placement_KeepsClearOfTheTruckTheGapAndEachOther_AtMostCount()
    {
        List<Vector3> placed = Place(100).Select(Pos).ToList();
        // The truck stands at x 0; the floor ends at x 40 and starts again at x 50.
        Assert.All(placed, p => Assert.True(p.x > 12f && (p.x <= 40f || p.x >= 50f), p.ToString()));
        Assert.True(MinGap(placed) >= 3.0);
        // With a small count exactly that many cushions are placed, and with zero none are.
        Assert.Equal(3, Place(3).Count);
        Assert.Empty(Place(0));
    }

    [Fact]
    public void Step_SqueaksPopsAndAlertsEnemiesAt0_2And5Seconds()
    {
        // This is set before placing; each investigation below must carry this range.
        WhoopeePlugin.AlertRange.Value = 500f;
        GameObject cushion = Place(100)[0];
        float stepped = StepOn(cushion);
        Assert.Contains("group SFX", Assert.Single(Lines("[Audio] Sound Default plays whoopee")));
        // The bound is 0.9 × 1.15 = 1.035, taken against the default Size of 0.9, one frame after
        // the step.
        Assert.True(cushion.transform.localScale.x < 0.9f * 1.15f);
        Level.Run(0.5f);
        Assert.DoesNotContain(cushion, GameObject.Scene);
        Level.Run(5f);
        Assert.Equal(3, SemiFunc.Investigations.Count);
        // Alerts are due 0, 2 and 5 s after the step, and each may be up to 2.5 frames late: the
        // second, for instance, must fall between stepped + 2 and stepped + 2 + 2.5 × Level.Frame.
        float[] due = { 0f, 2f, 5f };
        for (int i = 0; i < 3; i++)
        {
            var (position, range, time) = SemiFunc.Investigations[i];
            Assert.True(Near(Pos(cushion), position));
            Assert.Equal(500f, range);
            Assert.InRange(time - stepped - due[i], 0f, 2.5f * Level.Frame);
        }
    }

    [Fact]
    public void Step_GoesOffOnce_FallsBackWithoutAManager_NotForADeadOrDisabledPlayer()
    {
        List<GameObject> cushions = Place(100);
        StepOn(cushions[0]);
        // The second step on the same cushion adds no sound, so only one play line appears.
        StepOn(cushions[0]);
        Assert.Single(Lines("[Audio]"));

        // With no manager, the play comes from an object named ModSound_whoopee that has no mixer
        // group.
        AudioManager.instance = null;
        StepOn(cushions[1]);
        Assert.Contains("group none", Assert.Single(Lines("[Audio] ModSound_whoopee")));

        // A dead player (health 0) and then a disabled one set off nothing, so the counts stay at
        // the two plays from cushions 0 and 1.
        PlayerAvatar.instance.playerHealth.health = 0;
        StepOn(cushions[2]);
        PlayerAvatar.instance.playerHealth.health = 100;
        PlayerAvatar.instance.isDisabled = true;
        StepOn(cushions[2]);
        Assert.Equal(2, Lines("[Audio]").Length);
        Assert.Equal(2, Lines("Whoopee! Alerting").Length);
    }

    [Fact]
    public void Multiplayer_HostSendsTheLayoutToOthers_AndAStepToAll()
    {
        PhotonNetwork.InRoom = true;
        // Making the local player the master client turns this process into the host.
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        List<GameObject> cushions = Place(100);
        var (layout, toLayout) = Assert.Single(PhotonNetwork.Sent);
        // Placing sends one event, code 177, to the others. Its payload is a token and a flat
        // array of three floats per cushion, so cushion 1 sits at indices 3 to 5.
        Assert.Equal((177, ReceiverGroup.Others), (layout.Code, toLayout));
        object[] payload = (object[])layout.CustomData;
        float[] coords = (float[])payload[1];
        Assert.Equal(cushions.Count * 3, coords.Length);
        Assert.True(Near(Pos(cushions[1]), new Vector3(coords[3], coords[4], coords[5])));

        StepOn(cushions[1]);
        var (step, toStep) = PhotonNetwork.Sent[1];
        Assert.Equal((178, ReceiverGroup.All), (step.Code, toStep));
        // The step goes out as code 178 to all, carrying the layout's token and the index of the
        // cushion stepped on.
        Assert.Equal(new object[] { payload[0], 1 }, (object[])step.CustomData);
        Assert.Single(Lines("[Audio]"));
        Level.Run(0.1f);
        Assert.Single(SemiFunc.Investigations);
    }

    [Fact]
    public void Multiplayer_ClientTakesOnlyTheMastersLayout_DropsOldTokens_AlertsNoEnemies()
    {
        PhotonNetwork.InRoom = true;
        // Player 2 is the master, so this process is a client and places nothing of its own.
        PhotonNetwork.MasterClient = new Player(2);
        Assert.Empty(Place(100));
        object[] layout = { 42, new[] { 30f, 0f, 5f, 60f, 0f, 10f } };
        // A layout from player 3, who is not the master, is ignored; the same layout from player 2
        // then gives two cushions.
        PhotonNetwork.Receive(177, layout, 3);
        Level.Run(Level.Frame);
        Assert.Empty(Level.Cushions());
        PhotonNetwork.Receive(177, layout, 2);
        Level.Run(Level.Frame);
        List<GameObject> cushions = Level.Cushions();
        Assert.Equal(2, cushions.Count);

        // Token 41 is not the current layout's 42, so this step plays nothing.
        PhotonNetwork.Receive(178, new object[] { 41, 0 }, 2);
        Assert.Empty(Lines("[Audio]"));
        StepOn(cushions[0]);
        // The client's own step only sends code 178; the single play line comes when the master's
        // event with token 42 arrives.
        Assert.Equal(new object[] { 42, 0 }, (object[])Assert.Single(PhotonNetwork.Sent).data.CustomData);
        PhotonNetwork.Receive(178, new object[] { 42, 0 }, 2);
        Assert.Single(Lines("[Audio]"));
        Level.Run(6f);
        // Even after six seconds, no investigation has been raised on the client.
        Assert.Empty(SemiFunc.Investigations);
    }

    [Fact]
    public void Chaos_RaisesTheCountAndDensity_AndTheHostPlacesAgainWhenItTurnsOn()
    {
        Assert.Equal(4, Place(4).Count);
        ChaosPlugin.Multiplier = 2.5f;
        ChaosPlugin.Active = true;
        Level.Run(Level.Frame);
        // Turning chaos on at 2.5 makes the host place again within one frame: 4 × 2.5 = 10
        // cushions, and a second "Placed" line.
        Assert.Equal(10, Level.Cushions().Count);
        Assert.Equal(2, Lines("Placed").Length);

        // One pass can't place more than the 45 usable points; the extra passes space them at 1.5 m.
        List<Vector3> dense = Place(100).Select(Pos).ToList();
        Assert.True(dense.Count > 45);
        // The extra passes bring spacing below the 3 m of a plain layout but never under 1.5 m.
        Assert.InRange(MinGap(dense), 1.5, 3.0);
    }

    [Fact]
    public void Clapper_IsLuredToTheStepForClapperLureSeconds()
    {
        // The lure time asserted below comes from this config value.
        WhoopeePlugin.ClapperLureSeconds.Value = 25f;
        GameObject cushion = Place(100)[0];
        StepOn(cushion);
        var (position, seconds) = Assert.Single(ClapperMonster.Lures);
        Assert.True(Near(Pos(cushion), position));
        Assert.Equal(25f, seconds);
    }

    [Fact]
    public void Leaving_RemovesTheCushions_AndTheNextLevelGetsANewLayout()
    {
        List<Vector3> first = Place(100).Select(Pos).ToList();
        Level.Leave();
        Level.Run(0.1f);
        Assert.Empty(Level.Cushions());
        List<Vector3> second = Place(100).Select(Pos).ToList();
        Assert.NotEmpty(second);
        // The lists are compared element by element, and Vector3 compares by value, so any moved
        // cushion makes them differ.
        Assert.NotEqual(first, second);
    }
}
