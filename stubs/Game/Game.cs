// Stand-in of the game that GlobalVoiceM runs in, with BepInEx's loader and Unity's frame loop: a
// small scene, the loader that adds the plug-in to a GameObject, 60 frames a second, and commands
// from standard input that press keys, let time pass, spawn players, join a room and print what
// the plug-in has changed. It renders nothing and plays no sound.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class Game
{
    public const float Dt = 1f / 60f;
    const string Usage = "commands: hold KEY | release KEY | keyboard off | wait SECONDS | player | join | remote talk on|off | remote fx N | show";
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    readonly Queue<Event> events = new Queue<Event>();
    Player remote;

    /// <summary>
    /// A new scene, with the BepInEx folder at root: a main camera, a TMP font asset with its
    /// font, a sprite and an item; then the loader adds each BepInPlugin class of the plug-in's
    /// assembly to a GameObject.
    /// </summary>
    public Game(string root)
    {
        Object.ForgetAll();
        PhotonNetwork.Reset();
        PlayerController.instance = null;
        Keyboard.current = new Keyboard();
        Time.unscaledTime = 0f;
        Paths.BepInExRootPath = root;
        new GameObject("Main Camera").AddComponent<Camera>().fieldOfView = 70f;
        new TMP_FontAsset { name = "GameSans SDF", sourceFontFile = new Font("GameSans") };
        new Sprite { name = "icon_energy", rect = new Rect(0f, 0f, 64f, 64f) };
        new Item { name = "Item Flashlight", itemName = "Flashlight", value = 120 };
        GameObject manager = new GameObject("BepInEx_Manager");
        foreach (System.Type t in Assembly.Load("GlobalVoiceM").GetTypes())
            if (t.IsDefined(typeof(BepInPlugin), false)) manager.AddComponent(t);
    }

    static void Main()
    {
        Game g = new Game(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "BepInEx"));
        System.Console.WriteLine(Usage);
        string l;
        while ((l = System.Console.ReadLine()) != null) g.Command(l);
    }

    /// <summary>
    /// One frame: time moves on, Update then LateUpdate on every enabled script, then OnGUI once
    /// for each queued key event and once for Repaint, whose draws stay in GUI.drawn.
    /// </summary>
    public void Frame()
    {
        Time.deltaTime = Dt;
        Time.unscaledTime += Dt;
        MonoBehaviour[] scripts = Object.FindObjectsOfType<MonoBehaviour>();
        Call(scripts, "Update");
        Call(scripts, "LateUpdate");
        while (events.Count > 0) { Event.current = events.Dequeue(); Call(scripts, "OnGUI"); }
        GUI.drawn.Clear();
        Event.current = new Event { type = EventType.Repaint };
        Call(scripts, "OnGUI");
    }

    // As in Unity, a script's exception is logged and the frame goes on.
    static void Call(MonoBehaviour[] scripts, string name, params object[] args)
    {
        foreach (MonoBehaviour s in scripts)
        {
            MethodInfo m = s.GetType().GetMethod(name, Any);
            try { if (s.enabled && m != null) m.Invoke(s, args); }
            catch (TargetInvocationException e) { System.Console.WriteLine(e.InnerException); }
        }
    }

    /// <summary>
    /// Runs one command line; a line that is no command is answered with the usage line.
    /// </summary>
    public void Command(string line)
    {
        string[] w = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        string cmd = string.Join(" ", w), arg = w.Length > 1 ? w[w.Length - 1] : "";
        KeyCode k;
        float secs;
        int n;
        if (w.Length == 2 && (w[0] == "hold" || w[0] == "release") && System.Enum.TryParse(arg, true, out k)) Press(k, w[0] == "hold");
        else if (cmd == "keyboard off") Keyboard.current = null;
        else if (w.Length == 2 && w[0] == "wait" && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out secs))
            for (int i = 0; i < (int)System.Math.Round(secs / Dt); i++) Frame();
        else if (cmd == "player") Avatar(PhotonNetwork.LocalPlayer).AddComponent<PlayerController>();
        else if (cmd == "join" && remote == null) Join();
        else if (remote != null && (cmd == "remote talk on" || cmd == "remote talk off"))
            remote.SetCustomProperties(new Hashtable { { "GlobalVoiceM_On", arg == "on" } });
        else if (remote != null && w.Length == 3 && cmd.StartsWith("remote fx ") && int.TryParse(arg, out n))
            remote.SetCustomProperties(new Hashtable { { "GlobalVoiceM_Fx", n } });
        else if (cmd == "show") Show();
        else System.Console.WriteLine(Usage + (remote == null ? " (remote needs join first)" : ""));
    }

    // Unity delivers a key both to the Input System keyboard and as an IMGUI event; a frame runs.
    void Press(KeyCode k, bool down)
    {
        Key ik;
        if (Keyboard.current != null && System.Enum.TryParse(k.ToString(), out ik)) Keyboard.current[ik].isPressed = down;
        events.Enqueue(new Event { type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = k });
        Frame();
    }

    /// <summary>
    /// A player's avatar: his PhotonView, his voice (PlayerVoiceChat with an AudioSource) and his
    /// flashlight (FlashlightController with a white spot light: intensity 2, range 10, angle 60).
    /// </summary>
    static GameObject Avatar(Player owner)
    {
        GameObject p = new GameObject(owner.IsLocal ? "Local Player" : "Player " + owner.ActorNumber);
        p.AddComponent<PhotonView>().Owner = owner;
        GameObject voice = Child(p, "Voice");
        voice.AddComponent<PlayerVoiceChat>();
        voice.AddComponent<AudioSource>();
        GameObject flash = Child(p, "Flashlight");
        flash.AddComponent<FlashlightController>();
        Light l = Child(flash, "Spot Light").AddComponent<Light>();
        l.type = LightType.Spot;
        l.intensity = 2f;
        l.range = 10f;
        l.spotAngle = 60f;
        return p;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject c = new GameObject(name);
        c.transform.parent = parent.transform;
        return c;
    }

    // Player 1 (local) joins a room with Player 2, whose avatar spawns with a muffled 3D voice.
    void Join()
    {
        PhotonNetwork.LocalPlayer.NickName = "Player 1";
        remote = new Player { NickName = "Player 2" };
        PhotonNetwork.JoinRoom(remote);
        AudioSource a = Avatar(remote).transform.GetComponentsInChildren<AudioSource>(true)[0];
        a.spatialBlend = 1f;
        a.minDistance = 1f;
        a.maxDistance = 20f;
        a.volume = 0.8f;
        a.gameObject.AddComponent<AudioLowPassFilter>();
        System.Console.WriteLine("Joined a room as Player 1, with Player 2");
    }

    static string Owner(Component c)
    {
        Transform t = c.transform;
        while (t.parent != null) t = t.parent;
        return t.name;
    }

    /// <summary>
    /// The peak of a block of samples at 0.5 after the filter scripts on the source's object
    /// have run on it, as Unity's audio hands them each block.
    /// </summary>
    public static float Peak(AudioSource a)
    {
        float[] block = new float[512];
        for (int i = 0; i < block.Length; i++) block[i] = 0.5f;
        Call(a.gameObject.GetComponents<MonoBehaviour>(), "OnAudioFilterRead", block, 2);
        float peak = 0f;
        foreach (float s in block) peak = Mathf.Max(peak, Mathf.Abs(s));
        return peak;
    }

    void Show()
    {
        System.Console.WriteLine("in room: " + PhotonNetwork.InRoom);
        foreach (Player p in PhotonNetwork.PlayerList)
        {
            List<string> props = new List<string>();
            foreach (KeyValuePair<object, object> kv in p.CustomProperties) props.Add(kv.Key + "=" + kv.Value);
            System.Console.WriteLine("player " + p.ActorNumber + " " + p.NickName + (p.IsLocal ? " (local): " : ": ") + string.Join(", ", props));
        }
        foreach (PlayerController pc in Object.FindObjectsOfType<PlayerController>())
            System.Console.WriteLine("stamina: EnergyCurrent " + pc.EnergyCurrent.ToString("0.00") + " / EnergyStart " + pc.EnergyStart);
        foreach (Camera c in Object.FindObjectsOfType<Camera>())
            System.Console.WriteLine("camera " + c.name + ": fov " + c.fieldOfView.ToString("0.00"));
        foreach (Light l in Object.FindObjectsOfType<Light>())
            System.Console.WriteLine("light of " + Owner(l) + ": intensity " + l.intensity.ToString("0.00") + ", range " + l.range.ToString("0.00")
                + ", angle " + l.spotAngle.ToString("0.0") + ", colour " + l.color);
        foreach (PlayerVoiceChat v in Object.FindObjectsOfType<PlayerVoiceChat>())
        {
            AudioSource a = v.GetComponent<AudioSource>();
            AudioLowPassFilter lp = a.GetComponent<AudioLowPassFilter>();
            AudioEchoFilter echo = a.GetComponent<AudioEchoFilter>();
            GlobalVoiceM.VoiceBoost b = a.GetComponent<GlobalVoiceM.VoiceBoost>();
            System.Console.WriteLine("voice of " + Owner(a) + ": spatialBlend " + a.spatialBlend + ", minDistance " + a.minDistance
                + ", maxDistance " + a.maxDistance + ", doppler " + a.dopplerLevel + ", volume " + a.volume + ", mute " + a.mute
                + ", pitch " + a.pitch + ", low-pass " + (lp == null ? "none" : lp.enabled ? "on" : "off")
                + ", echo " + (echo == null || !echo.enabled ? "off" : echo.delay + " ms, decay " + echo.decayRatio)
                + ", VoiceBoost " + (b == null ? "none" : "gain " + b.gain) + ", peak of 0.5: " + Peak(a).ToString("0.00"));
        }
        foreach (GUIDraw d in GUI.drawn)
        {
            string what = d.text == null ? "texture " + d.texture.width + "x" + d.texture.height
                : "label \"" + d.text + "\" in font " + (d.font != null ? d.font.name : "(default)");
            System.Console.WriteLine("drew " + what + " at " + d.rect + " in " + d.color);
        }
    }
}
