/*
 * Tests the beacons end to end on the engine stub. Each test adds minimap pins and tombstones,
 * then adds Plugin to a GameObject, whose Awake binds the config and adds Beacon, and steps
 * frames. Results are read back as beacon positions found by GameObject name, the label texts
 * drawn in the last frame, and the looted list kept in the player's custom data under LootedKey as
 * x,z entries joined by semicolons.
 */
using System.IO;
using System.Linq;
using GarsaVik.CorpseRunHelper;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// One class, so the tests run one at a time: the engine stand-in and Beacon hold static state.
public class BeaconTests
{
    private const string LootedKey = "GarsaVik.CorpseRun.Looted2";
    private readonly Player _player;
    private readonly Camera _camera;
    private readonly ZNetScene _scene;
    private readonly Minimap _minimap;

    // An empty world with the player, the camera at the origin looking along +z, the scene and
    // the minimap; the plug-in is started by each test.
    public BeaconTests()
    {
        // FindObjectsOfType returns a snapshot array, so destroying inside the loop is allowed;
        // objects already gone with a destroyed parent are skipped by Destroy's own check.
        foreach (var o in Object.FindObjectsOfType(typeof(Object))) Object.Destroy(o);
        // Removes any config file an earlier test wrote, so the settings fall back to their
        // defaults.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        // The language is held on a static instance and one test switches it to Italian, so it is
        // reset here.
        Localization.instance.m_language = "English";
        _player = new GameObject("Player").AddComponent<Player>();
        _camera = new GameObject("Camera").AddComponent<Camera>();
        _scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        _minimap = new GameObject("Minimap").AddComponent<Minimap>();
    }

    private void Pin(float z, Minimap.PinType type = Minimap.PinType.Death)
    {
        _minimap.m_pins.Add(new Minimap.PinData { m_type = type, m_pos = new Vector3(0f, 0f, z) });
    }

    private static TombStone Tomb(float x, float z, GameObject owner)
    {
        var tomb = new GameObject("TombStone").AddComponent<TombStone>();
        tomb.transform.position = new Vector3(x, 0f, z);
        tomb.m_owner = owner;
        return tomb;
    }

    private static void Start(int frames)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Frames(frames);
    }

    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Step(1f);
    }

    private static Vector3[] Beacons()
    {
        return Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>()
            .Where(g => g.name == "EVDAVIO_TombBeacon").Select(g => g.transform.position).ToArray();
    }

    private static string[] Labels() { return GUI.Labels.Select(l => l.text).Distinct().ToArray(); }

    private string Saved()
    {
        string s;
        return _player.m_customData.TryGetValue(LootedKey, out s) ? s : "";
    }

    [Theory]
    [InlineData("Enabled = false", 0, 0)]
    [InlineData("Label = false", 1, 0)]
    public void StartReadsTheConfigFile(string line, int beacons, int labels)
    {
        Directory.CreateDirectory("BepInEx/config");
        // A section header and one key = value line; the other setting keeps its default, so
        // Enabled = false gives no beacon and no label, while Label = false gives the beacon
        // without its label.
        File.WriteAllText("BepInEx/config/GarsaVik.CorpseRunHelper.cfg", "[General]\n" + line + "\n");
        Pin(50f);
        Start(1);
        Assert.Equal(beacons, Beacons().Length);
        Assert.Equal(labels, Labels().Length);
    }

    [Fact]
    public void TheThreeNearestDeathPinsGetABeaconThatStandsAtOurTomb()
    {
        Pin(5f, Minimap.PinType.Bed);
        Pin(70f);
        Pin(10f);
        Pin(30f);
        Pin(50f);
        Tomb(3f, 11f, _player.gameObject);
        Start(1);
        // The bed pin is skipped, and the death pins at 10, 30 and 50 are the three nearest to the
        // camera at the origin. The one at 10 stands at the tomb at (3, 0, 11), about 3.2 m away,
        // and the pin at 70 gets no beacon.
        Assert.Equal(new[] { new Vector3(3f, 0f, 11f), new Vector3(0f, 0f, 30f), new Vector3(0f, 0f, 50f) }, Beacons());
    }

    [Fact]
    public void ClaimedTombDestroyedNearbyIsLootedAtTheNextFrame()
    {
        Pin(20f);
        var tomb = Tomb(1f, 20f, _player.gameObject);
        Start(1);
        Object.Destroy(tomb.gameObject);
        Engine.Step(0.1f);
        Assert.Empty(Beacons());
        // The tomb was about 20 m from the camera when it went, so its pin is saved as looted in
        // the form 0,20.
        Assert.Equal("0,20", Saved());
    }

    [Fact]
    public void PinWithNoTombIsLootedAtTheEighthCheck()
    {
        Pin(20f);
        Start(7);
        Assert.Single(Beacons());
        Frames(1);
        Assert.Empty(Beacons());
        Assert.Equal("0,20", Saved());
    }

    [Fact]
    public void LootedPinsAreKeptPerCharacter()
    {
        _player.m_customData[LootedKey] = "0,20;9,9";
        Pin(20f);
        Pin(30f);
        Start(1);
        Assert.Equal(new[] { new Vector3(0f, 0f, 30f) }, Beacons());
        // The stored 9,9 matches no pin and is gone from what was saved back.
        Assert.Equal("0,20", Saved());

        Object.Destroy(_camera.gameObject);
        Frames(1);
        Assert.Empty(Beacons());

        // Another character comes in: its own list, empty, is loaded.
        new GameObject("Player 2").AddComponent<Player>();
        new GameObject("Camera").AddComponent<Camera>();
        Frames(1);
        Assert.Equal(2, Beacons().Length);
    }

    [Fact]
    public void LabelShowsTheDistanceInFrontOfTheCamera()
    {
        Pin(87.6f);
        Pin(1234f);
        Pin(-10f);
        Start(1);
        // 87.6 m rounds to 88 m and 1234 m shows as 1.2 km; the pin at -10 is behind the camera
        // and gets no label.
        Assert.Equal(new[] { "Your tomb · 88 m", "Your tomb · 1.2 km" }, Labels());

        Localization.instance.m_language = "Italian";
        _camera.transform.position = new Vector3(0f, 0f, 86f);
        Frames(1);
        // From z = 86 the far pin is 1148 m away, shown as 1.1 km.
        Assert.Equal(new[] { "La tua tomba · 1.1 km" }, Labels());
    }

    [Fact]
    public void TurningEnabledOffRemovesTheBeacons()
    {
        Pin(20f);
        Start(1);
        Assert.Single(Beacons());
        // Enabled is the config entry bound in Awake, so changing its value takes effect at the
        // next frame.
        Beacon.Enabled.Value = false;
        Frames(1);
        Assert.Empty(Beacons());
    }

    [Fact]
    public void AnotherPlayersTombIsNeverClaimed()
    {
        Pin(20f);
        Tomb(2f, 20f, new GameObject("Another player"));
        Start(1);
        Assert.Equal(new[] { new Vector3(0f, 0f, 20f) }, Beacons());
    }

    [Fact]
    public void TombUnloadedBeyondRangeIsNotLooted()
    {
        Pin(20f);
        var tomb = Tomb(1f, 20f, _player.gameObject);
        Start(1);
        _camera.transform.position = new Vector3(0f, 0f, -100f);
        Object.Destroy(tomb.gameObject);
        Engine.Step(0.5f);
        Frames(10);
        Assert.Single(Beacons());
        // The camera was moved to z = -100, about 120 m from the tomb, so the tomb's destruction
        // there isn't counted as looting.
        Assert.Equal("", Saved());
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void NothingIsLootedWhileTeleportingOrLoading(bool teleporting, bool loading)
    {
        Pin(20f);
        var tomb = Tomb(1f, 20f, _player.gameObject);
        Start(1);
        _player.m_teleporting = teleporting;
        _scene.m_loading = loading;
        Object.Destroy(tomb.gameObject);
        Frames(10);
        Assert.Single(Beacons());
        // With either flag set, the tomb destroyed 20 m away doesn't count as looted over ten
        // frames.
        Assert.Equal("", Saved());
    }
}
