using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a new scene of the game stand-in, which loads the plug-in as BepInEx does,
/// and drives it with the start's own commands. The stand-ins' statics are shared, so all tests
/// run one after another.
/// </summary>
public class PluginTests : System.IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own fresh directory, and
    /// Dispose removes it with everything in it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "gvm-" + System.Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The same writer gets the console output of every Start within a test, so Count and Contains
    /// see the output of all starts together.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    Game game;

    public void Dispose() { Directory.Delete(root, true); }

    string Cfg { get { return Path.Combine(root, "config", "com.you.globalvoicem.cfg"); } }

    // Starts the game; settings given as "Key = Value" replace those lines of the written file.
    void Start(params string[] settings)
    {
        // With no settings the file is left alone, so the game writes the defaults. Passing
        // settings needs a file from an earlier Start, or ReadAllText throws.
        if (settings.Length > 0)
        {
            string text = File.ReadAllText(Cfg);
            foreach (string s in settings)
                text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^" + s.Split(' ')[0] + " = .*$", s);
            File.WriteAllText(Cfg, text);
        }
        // Redirected again on every start so output from the new Game lands in the same log.
        System.Console.SetOut(log);
        game = new Game(root);
    }

    void Run(params string[] commands) { foreach (string c in commands) game.Command(c); }

    /// <summary>
    /// Splitting on the line gives one more piece than it has matches: two "Global talk START"
    /// lines give three pieces and a count of 2.
    /// </summary>
    int Count(string line) { return log.ToString().Split(line).Length - 1; }

    static List<string> Labels()
    {
        List<string> r = new List<string>();
        // Texture-only draws have null text and are left out.
        foreach (GUIDraw d in GUI.drawn) if (d.text != null) r.Add(d.text);
        return r;
    }

    // The colour of the HUD bar's fill, the last white texture drawn in the panel, at full alpha.
    static Color Bar()
    {
        Color c = default(Color);
        // The last match wins, and y above 900 keeps only draws in the bottom part of a 1080-pixel
        // screen. If nothing matches, the result stays black. Alpha is dropped so a fading bar
        // still compares by its hue.
        foreach (GUIDraw d in GUI.drawn) if (d.texture == Texture2D.whiteTexture && d.rect.y > 900f) c = d.color;
        return new Color(c.r, c.g, c.b);
    }

    static AudioSource Voice(string owner)
    {
        foreach (AudioSource a in Object.FindObjectsOfType<AudioSource>())
            if (a.transform.parent.name == owner) return a;
        return null;
    }

    static Light Flashlight(string owner)
    {
        foreach (Light l in Object.FindObjectsOfType<Light>())
            if (l.transform.parent.parent != null && l.transform.parent.parent.name == owner) return l;
        return null;
    }

    /// <summary>
    /// FindObjectsOfType lists objects in the order they were made, so this is the game's own
    /// camera, made before any camera a test adds.
    /// </summary>
    static Camera Cam { get { return Object.FindObjectsOfType<Camera>()[0]; } }

    [Fact]
    public void LoadWritesEverySettingAndUsesEditedValuesAtTheNextStart()
    {
        Start();
        // The first Start finds no file and writes every setting with its description and default.
        Assert.Contains("[Info   :GlobalVoiceM] GlobalVoiceM 1.5.0 loaded. Hold M to talk.", log.ToString());
        string cfg = File.ReadAllText(Cfg);
        Assert.Contains("[Keys]\n\n## Hold: global voice\n# Default value: M\nTalkKey = M\n", cfg);
        Assert.Contains("## Multiplies the game flashlight cone angle\n# Default value: 1.2\nAngleMultiplier = 1.2\n", cfg);
        Start("TalkKey = K", "Seconds = 2", "AccentColor = #00FF00");
        Assert.Contains("Hold K to talk.", log.ToString());
        Run("hold K", "wait 1");
        // With Seconds = 2 and one second held, 2 − 1 leaves "1.0".
        Assert.Contains("1.0", Labels());
        Assert.Equal(new Color(0f, 1f, 0f), Bar());
        Assert.Contains("TalkKey = K\n", File.ReadAllText(Cfg));
    }

    [Fact]
    public void InvalidAccentColorKeepsTheOrange()
    {
        Start();
        Start("AccentColor = nothex");
        Run("hold M", "wait 1");
        // The fallback orange is a literal (1, 0.62, 0.05), checked by exact float equality.
        Assert.Equal(new Color(1f, 0.62f, 0.05f), Bar());
    }

    [Fact]
    public void OwnBarDrainsLocksAtEmptyAndUnlocksAtOneSecond()
    {
        Start();
        Run("join", "hold M", "wait 1");
        Assert.Equal(1, Count("Global talk START"));
        Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties["GlobalVoiceM_On"]);
        // After one second of holding, "4.0" remains, so the default bar holds 5 s.
        Assert.Contains("4.0", Labels());
        // The total hold is now 5.1 s, past the 5 s bar, so talk stops and the property turns
        // false.
        Run("wait 4.1");
        Assert.Contains("RECHARGING", Labels());
        Assert.Equal(false, PhotonNetwork.LocalPlayer.CustomProperties["GlobalVoiceM_On"]);
        // Refill is 5 / 20 = 0.25 per second, so the bar is back at 1 after 4 s.
        Run("wait 3.8");
        // After 3.8 s of refill the bar is at 0.95, still under 1, so holding M does not restart
        // talk. The next 0.4 s brings it to 1.05 and talk starts again.
        Assert.Equal(1, Count("Global talk START"));
        Run("wait 0.4");
        Assert.Equal(2, Count("Global talk START"));
    }

    [Fact]
    public void GameStaminaDrainsAndUnlocksOnlyAtMinToStart()
    {
        Start();
        Run("player", "hold M", "wait 1");
        PlayerController pc = PlayerController.instance;
        Assert.Equal(38f, pc.EnergyCurrent, 1);
        Assert.Contains("STAMINA", Labels());
        // After 20.2 s of holding in all, the game's energy is used up.
        Run("wait 19.2");
        Assert.Contains("NO STAMINA", Labels());
        Run("wait 2");
        Assert.True(pc.EnergyCurrent <= 0.05f);
        // The unlock threshold sits between 0.9 and 1: 0.9 keeps talk locked, while 1 restarts it
        // because M is still held.
        pc.EnergyCurrent = 0.9f;
        Run("wait 0.1");
        Assert.Equal(1, Count("Global talk START"));
        pc.EnergyCurrent = 1f;
        Run("wait 0.1");
        Assert.Equal(2, Count("Global talk START"));
    }

    [Fact]
    public void RemoteGlobalTalkerIsHeardEverywhereAndPutBack()
    {
        Start();
        Run("player", "join", "wait 1.1");
        AudioSource remote = Voice("Player 2"), own = Voice("Local Player");
        // Without the property the remote voice stays at proximity.
        Assert.Equal(1f, remote.spatialBlend);
        // The local player talks too, yet his own voice is never made global.
        Run("remote talk on", "hold M", "wait 1.1");
        // The order is spatialBlend, minDistance, maxDistance, dopplerLevel, volume and pitch;
        // 1.18 is the pitch of the default SQUEAKY effect.
        Assert.Equal(new[] { 0f, 1000f, 100000f, 0f, 1f, 1.18f }, new[] { remote.spatialBlend, remote.minDistance, remote.maxDistance, remote.dopplerLevel, remote.volume, remote.pitch });
        Assert.False(remote.GetComponent<AudioLowPassFilter>().enabled);
        // The remote peak is 2.5 times the own voice's 0.5, while the own voice is left without a
        // VoiceBoost.
        Assert.Equal(1.25f, Game.Peak(remote), 3);
        Assert.Equal(0.5f, Game.Peak(own), 3);
        Assert.Null(own.GetComponent<GlobalVoiceM.VoiceBoost>());
        Run("remote talk off", "wait 1.1");
        // Every value goes back to what the game set for proximity, and the low-pass filter is
        // enabled again.
        Assert.Equal(new[] { 1f, 1f, 20f, 1f, 0.8f, 1f }, new[] { remote.spatialBlend, remote.minDistance, remote.maxDistance, remote.dopplerLevel, remote.volume, remote.pitch });
        Assert.True(remote.GetComponent<AudioLowPassFilter>().enabled);
        Assert.Equal(0.5f, Game.Peak(remote), 3);
    }

    [Fact]
    public void VoiceEffectCyclesIsSentAndListenersApplyIt()
    {
        Start();
        Run("join", "hold V", "release V");
        // One press of V moves the effect index from its start to 1 and publishes it.
        Assert.Equal(1, PhotonNetwork.LocalPlayer.CustomProperties["GlobalVoiceM_Fx"]);
        Assert.Contains("NORMAL", Labels());
        // The effect name shows briefly after a change and is gone 2.6 s later.
        Run("wait 2.6");
        Assert.DoesNotContain("NORMAL", Labels());
        Run("remote talk on", "remote fx 4", "wait 1.1");
        AudioEchoFilter echo = Voice("Player 2").GetComponent<AudioEchoFilter>();
        Assert.True(echo.enabled);
        Assert.Equal(new[] { 260f, 0.55f }, new[] { echo.delay, echo.decayRatio });
        Run("remote fx 2", "wait 1.1");
        // Effect 2 changes the pitch and turns off the echo that effect 4 enabled.
        Assert.Equal(1.6f, Voice("Player 2").pitch);
        Assert.False(echo.enabled);
        // An index out of range counts as SQUEAKY.
        Run("remote fx 9", "wait 1.1");
        Assert.Equal(1.18f, Voice("Player 2").pitch);
    }

    [Fact]
    public void ZoomEasesTheFovAndKeepsTheGamesOwnChange()
    {
        Start();
        Camera ortho = new GameObject("Map").AddComponent<Camera>();
        ortho.orthographic = true;
        Camera off = new GameObject("Off").AddComponent<Camera>();
        off.enabled = false;
        Run("hold M", "wait 2");
        // Holding M alone leaves the FOV at the camera's default of 60.
        Assert.Equal(60f, Cam.fieldOfView, 1);
        Run("hold Z", "wait 2");
        // Zoom eases 60 to 24 (0.4×). The orthographic camera and the disabled one stay at 60.
        Assert.Equal(24f, Cam.fieldOfView, 1);
        Assert.Equal(new[] { 60f, 60f }, new[] { ortho.fieldOfView, off.fieldOfView });
        // The game sets its own FOV meanwhile: that is the new base.
        Cam.fieldOfView = 90f;
        Run("release Z", "release M", "wait 3");
        // The 90 set during zoom becomes the base the FOV eases back to after release.
        Assert.Equal(90f, Cam.fieldOfView, 1);
    }

    [Fact]
    public void FlashlightIsBoostedOnceAndOthersAreLeftAlone()
    {
        Start();
        GameObject named = new GameObject("FlashlightMount");
        GameObject child = new GameObject("Beam");
        child.transform.parent = named.transform;
        Light wide = child.AddComponent<Light>();
        wide.type = LightType.Spot;
        wide.spotAngle = 110f;
        Run("player", "join", "wait 1");
        Light mine = Flashlight("Local Player");
        // The own flashlight goes from intensity 2 to 3.6 (1.8×). The test's wide spot light would
        // be 110 × 1.2 = 132, yet 120 is expected.
        Assert.Equal(new[] { 3.6f, 16f, 72f }, new[] { mine.intensity, mine.range, mine.spotAngle });
        Assert.Equal(120f, wide.spotAngle);
        Run("wait 3");
        // Three more seconds do not boost it again, and the other player's light keeps 2.
        Assert.Equal(3.6f, mine.intensity, 3);
        Assert.Equal(2f, Flashlight("Player 2").intensity);
        // The game changes the intensity meanwhile: it is kept and boosted from there.
        mine.intensity = 5f;
        Run("wait 0.1");
        // The game's new 5 is boosted by the same 1.8, giving 9.
        Assert.Equal(9f, mine.intensity, 3);
    }

    [Fact]
    public void RainbowCyclesTheHueAndPutsTheColourBack()
    {
        Start();
        Run("player", "hold R", "release R", "wait 0.5");
        Light l = Flashlight("Local Player");
        Color c = l.color;
        Run("wait 0.5");
        Assert.NotEqual(c, l.color);
        Assert.NotEqual(Color.white, l.color);
        Run("hold R", "release R");
        // Turning rainbow off restores the white the light had before.
        Assert.Equal(Color.white, l.color);
    }

    [Fact]
    public void NightVisionTogglesAGreenOverlayWithVignette()
    {
        Start();
        Run("hold U", "release U");
        // Tint first, then vignette; the tint covers the full 1920×1080 stub screen.
        GUIDraw tint = GUI.drawn[0], vig = GUI.drawn[1];
        Assert.Equal(new Color(0.05f, 0.5f, 0.08f, 0.18f), tint.color);
        Assert.Equal(new Rect(0f, 0f, 1920f, 1080f), tint.rect);
        Assert.Equal(128, vig.texture.width);
        Run("hold U", "release U");
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void CamcorderShowsRecAndTheTime()
    {
        Start();
        Run("hold I", "release I");
        Assert.Contains("REC", Labels());
        // The date is joined into one string because it may sit inside a longer label.
        Assert.Contains(System.DateTime.Now.ToString("MMM dd yyyy").ToUpper(), string.Join("|", Labels()));
        Assert.Equal(128, GUI.drawn[0].texture.width);
        Run("hold I", "release I");
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void HudShowsThePanelAndTalkingFaces()
    {
        Start();
        Run("join", "remote talk on", "hold M", "wait 1");
        Assert.Superset(new HashSet<string> { "VOICE", "4.0", "SQUEAKY", "Player 1", "Player 2" }, new HashSet<string>(Labels()));
        // Exact float equality: the default colour's channels are byte fractions like 158/255,
        // which do not equal the 0.62 in the invalid-colour test.
        Assert.Equal(new Color(1f, 158f / 255f, 13f / 255f), Bar());
        Run("wait 4.1");
        Assert.Equal(new Color(0.85f, 0.15f, 0.1f), Bar());
        Run("release M", "remote talk off", "wait 1");
        Assert.DoesNotContain("Player 2", Labels());
        // A fresh start with faces off still draws the panel but no face labels.
        Start("ShowFaces = false");
        Run("hold M", "wait 1");
        Assert.Contains("VOICE", Labels());
        Assert.DoesNotContain("YOU", Labels());
    }

    [Fact]
    public void HudUsesTheGameFontOrTheNamedOneRetriedEveryFiveSeconds()
    {
        Start();
        Run("hold M", "wait 0.2");
        Assert.All(GUI.drawn.FindAll(d => d.text != null), d => Assert.Equal("GameSans", d.font.name));
        Start("FontName = late");
        // The named font does not exist yet; it is made after 5 s, and the next retry within 1.1 s
        // picks it up.
        Run("wait 5");
        new Font("LateSerif");
        Run("wait 1.1");
        Assert.Contains("Using game font: LateSerif", log.ToString());
        Start("FontName = never");
        // A font made only after 58 s is not picked up during 10 more seconds.
        Run("wait 58");
        new Font("Never");
        Run("wait 10");
        Assert.DoesNotContain("Using game font: Never", log.ToString());
    }

    [Fact]
    public void DumpWritesAssetsAndTypes()
    {
        Start();
        Run("hold F10", "release F10");
        string dump = File.ReadAllText(Path.Combine(root, "GlobalVoiceM_dump.txt"));
        // Carriage returns are stripped so the expected \n line ends match on any platform.
        Assert.Contains("=== Fonts ===\nGameSans\n=== TMP font assets ===\nGameSans SDF\n=== Sprites (name | size) ===\nicon_energy | 64x64", dump.Replace("\r", ""));
        string types = File.ReadAllText(Path.Combine(root, "GlobalVoiceM_types.txt"));
        Assert.Contains("TYPE PlayerController : MonoBehaviour\n  field Single EnergyStart", types);
        Assert.Contains("ITEM Item Flashlight\n    itemName = Flashlight\n    value = 120", types);
        Assert.Contains("=== ALL TYPE NAMES ===", types);
        Assert.Contains("PlayerVoiceChat", types);
    }

    [Fact]
    public void KeysComeFromTheKeyboardElseFromImguiEvents()
    {
        Start();
        // Pressing through Keyboard.current and running one Frame starts talk without any command.
        Keyboard.current[Key.M].isPressed = true;
        game.Frame();
        Assert.Equal(1, Count("Global talk START"));
        Keyboard.current[Key.M].isPressed = false;
        // With the keyboard off, the same key reaches the plug-in through IMGUI events instead.
        Run("keyboard off", "hold M", "wait 0.1");
        Assert.Equal(2, Count("Global talk START"));
    }
}
