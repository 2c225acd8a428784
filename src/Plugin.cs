/*
 * Adds a hold-to-talk global voice mode to a Photon multiplayer Unity game, along with camera
 * zoom, a stronger game flashlight, a rainbow flashlight, screen overlays and an immediate-mode
 * HUD. Update reads keys, runs a stamina budget and publishes the talking flag and chosen effect
 * as the local player's custom properties. LateUpdate then reads those properties for each remote
 * owner of a found voice component and rewrites its audio sources to be non-spatial, louder and
 * pitched. Camera FOV and flashlight values are changed in LateUpdate and put back at the start of
 * the next Update, so the game's scripts see their own values in between. Game types and fields
 * are found by name through reflection, with a built-in stamina bar when the game's bar can't be
 * read, and OnGUI both feeds a fallback key state and draws the HUD.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GlobalVoiceM
{
    /// <summary>
    /// An execution order of 1000 makes this script's Update and LateUpdate run after scripts with
    /// a lower order, so the zoom and light values written in LateUpdate are set after those
    /// scripts have run for the frame.
    /// </summary>
    [BepInPlugin("com.you.globalvoicem", "GlobalVoiceM", "1.5.0")]
    [DefaultExecutionOrder(1000)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Custom player property key carrying a bool talking flag. SendState writes it, and
        /// ApplyVoices and AnimateHud read it for remote players; a player without this key is
        /// treated as not talking.
        /// </summary>
        const string Prop = "GlobalVoiceM_On";
        /// <summary>
        /// Key bindings: the talk and zoom keys are polled with Held every frame, and the others
        /// are toggles read through Edge.
        /// </summary>
        ConfigEntry<KeyCode> kTalk, kZoom, kFx, kRainbow, kNight, kVhs, kDump;
        ConfigEntry<float> durCfg, regenCfg, pitchCfg, gainCfg, zoomTalkCfg, zoomFactorCfg;
        ConfigEntry<float> lightBright, lightRange, lightAngle;
        ConfigEntry<bool> facesCfg;
        ConfigEntry<float> drainCfg, minStartCfg;
        /// <summary>
        /// gEnergy and gMax hold the game's stamina read this frame, and haveGE says whether that
        /// read worked, which picks the stamina branch in Update and the HUD wording. talkEnd is
        /// the last unscaled time talking was active, used to keep the HUD visible for 1.5 s after
        /// release.
        /// </summary>
        float gEnergy, talkEnd; bool haveGE; float gMax = 1f;
        ConfigEntry<string> fontNameCfg;
        /// <summary>
        /// Custom player property key carrying the int effect index; remote values outside the
        /// FxNames range are ignored and treated as effect 0.
        /// </summary>
        const string FxProp = "GlobalVoiceM_Fx";
        /// <summary>
        /// The same index selects the entries in FxPitch, FxEcho and FxDecay, so all four arrays
        /// must stay the same length and order; index 0 uses the SqueakyPitch setting instead of
        /// its table pitch.
        /// </summary>
        static readonly string[] FxNames = { "SQUEAKY", "NORMAL", "CHIPMUNK", "GIANT", "CAVE", "ALIEN" };
        // voice effect params: pitch (0 = squeaky preset), echo delay (0 off), echo decay
        static readonly float[] FxPitch = { 0f, 1f, 1.6f, 0.65f, 1f, 1.35f };
        /// <summary>
        /// Echo delay in milliseconds for an AudioEchoFilter. Only the CAVE and ALIEN entries are
        /// above zero, so only those two effects enable an echo filter.
        /// </summary>
        static readonly float[] FxEcho = { 0, 0, 0, 0, 260, 90 };
        static readonly float[] FxDecay = { 0, 0, 0, 0, 0.55f, 0.65f };
        /// <summary>
        /// With the built-in bar this is seconds of talk left, from 0 up to the Seconds setting;
        /// when the game bar is used it is just a copy of the game's value for the HUD.
        /// </summary>
        float energy;
        float startTime;
        float lastErr;
        /// <summary>
        /// zoomT eases toward 1 while talking and zT toward 1 while the zoom key is held; ApplyZoom
        /// turns both into FOV changes.
        /// </summary>
        float zoomT;
        float zT;
        /// <summary>
        /// Keys currently down according to IMGUI KeyDown/KeyUp events seen in OnGUI, used when the
        /// Input System can't answer for a key.
        /// </summary>
        readonly HashSet<KeyCode> imHeld = new HashSet<KeyCode>();
        /// <summary>
        /// Keys that were down at the previous Edge call, tracked per key, so Edge can detect the
        /// moment a key is first pressed.
        /// </summary>
        readonly HashSet<KeyCode> prev = new HashSet<KeyCode>();
        /// <summary>
        /// locked blocks talking after stamina runs out until it refills past a threshold. lastSent
        /// is the talking value last published, so SendState runs only when that value changes.
        /// </summary>
        bool locked, talking, lastSent, rainbow, night, vhs;
        /// <summary>
        /// Index of the local player's selected voice effect, cycled by the effect key and sent to
        /// others with the talking flag.
        /// </summary>
        int fx;
        float totalTalk;
        /// <summary>
        /// The game font search is retried every 5 seconds, at most 12 times, until a font is
        /// found.
        /// </summary>
        float nextFontTry;
        int fontTries;
        /// <summary>
        /// Unscaled time until which the effect name stays on the HUD after cycling.
        /// </summary>
        float fxShowUntil;
        Font gameFont;
        Color accent = new Color(1f, 0.62f, 0.05f);// hex overrides; default orange

        /// <summary>
        /// Per-camera record of the FOV change made this frame, so UndoZoom can remove exactly that
        /// change.
        /// </summary>
        readonly Dictionary<Camera, CamZ> camZ = new Dictionary<Camera, CamZ>();
        /// <summary>
        /// Flashlights being modified, each with the before and after values UndoLights needs.
        /// </summary>
        readonly Dictionary<Light, LM> lights = new Dictionary<Light, LM>();
        /// <summary>
        /// Audio settings of each remote voice source as they were before global voice first
        /// touched it. Entries are not removed, so every later on/off cycle restores the values
        /// captured the first time.
        /// </summary>
        readonly Dictionary<AudioSource, Orig> origs = new Dictionary<AudioSource, Orig>();
        /// <summary>
        /// Voice components found by the last ScanVoices, rebuilt once per second by ApplyVoices.
        /// </summary>
        readonly List<Voice> voices = new List<Voice>();

        /// <summary>
        /// Binds all config entries, starts the built-in bar full and builds the HUD textures. An
        /// accent value parses with or without a leading '#', because any '#' is stripped and one
        /// is added back; a value that can't be parsed keeps the default orange.
        /// </summary>
        void Awake()
        {
            // HideAndDontSave hides the plugin's object from the hierarchy and excludes it from
            // saving.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            startTime = Time.unscaledTime;
            kTalk = Config.Bind("Keys", "TalkKey", KeyCode.M, "Hold: global voice");
            kZoom = Config.Bind("Keys", "ZoomKey", KeyCode.Z, "Hold: zoom");
            kFx = Config.Bind("Keys", "VoiceFxKey", KeyCode.V, "Cycle voice effect");
            kRainbow = Config.Bind("Keys", "RainbowKey", KeyCode.R, "Rainbow flashlight on/off");
            kNight = Config.Bind("Keys", "NightKey", KeyCode.U, "Night vision on/off");
            kVhs = Config.Bind("Keys", "CamcorderKey", KeyCode.I, "Camcorder look on/off");
            kDump = Config.Bind("Keys", "DumpKey", KeyCode.F10, "Write list of game fonts/sprites to BepInEx folder");
            drainCfg = Config.Bind("Stamina", "DrainPerSecond", 2f, "Stamina used per second of global talk (10 stamina = 5s at 2)");
            minStartCfg = Config.Bind("Stamina", "MinToStart", 1f, "Stamina needed to start talking again after running out");
            durCfg = Config.Bind("General", "Seconds", 5f, "Max global talk time");
            regenCfg = Config.Bind("General", "RechargeSeconds", 20f, "Time to refill from empty");
            pitchCfg = Config.Bind("Voice", "SqueakyPitch", 1.18f, "Pitch of the default SQUEAKY voice");
            gainCfg = Config.Bind("Voice", "Loudness", 2.5f, "Loudness multiplier for global voice");
            zoomTalkCfg = Config.Bind("Visual", "TalkZoomFov", 10f, "FOV degrees removed while talking");
            zoomFactorCfg = Config.Bind("Visual", "ZoomKeyFactor", 2.5f, "Z zoom multiplier");
            facesCfg = Config.Bind("Visual", "ShowFaces", true, "Show talking faces");
            accentCfg = Config.Bind("Visual", "AccentColor", "FF9E0D", "HUD accent color (hex)");
            fontNameCfg = Config.Bind("Visual", "FontName", "", "Part of a game font name to use (empty = automatic)");
            lightBright = Config.Bind("Flashlight", "BrightnessMultiplier", 1.8f, "Multiplies the game flashlight brightness");
            lightRange = Config.Bind("Flashlight", "RangeMultiplier", 1.6f, "Multiplies the game flashlight range");
            lightAngle = Config.Bind("Flashlight", "AngleMultiplier", 1.2f, "Multiplies the game flashlight cone angle");
            Color ac;
            if (ColorUtility.TryParseHtmlString("#" + accentCfg.Value.TrimStart('#'), out ac)) accent = ac;
            energy = durCfg.Value;
            // If texture building fails the error is only logged; OnGUI returns early while
            // texRound is null, so the HUD is simply not drawn.
            try { BuildAssets(); } catch (System.Exception e) { Logger.LogError("Asset build failed: " + e); }
            Logger.LogInfo("GlobalVoiceM 1.5.0 loaded. Hold " + kTalk.Value + " to talk.");
        }

        /// <summary>
        /// Reports whether a key is down now. The KeyCode's name is parsed as an Input System Key;
        /// when a keyboard exists and the name matches, the device state is the answer even when it
        /// is false. A KeyCode name with no matching Key member, a missing keyboard or an exception
        /// falls back to the IMGUI key set filled in OnGUI.
        /// </summary>
        bool Held(KeyCode k)
        {
            // new input system first, IMGUI key events as fallback
            try
            {
                Keyboard kb = Keyboard.current;
                Key ik;
                if (kb != null && System.Enum.TryParse(k.ToString(), out ik))
                    return kb[ik].isPressed;
            }
            catch { }
            return imHeld.Contains(k);
        }

        /// <summary>
        /// Returns true only on the first call after a key goes down. The key's earlier state lives
        /// in prev, so each KeyCode should be checked once per frame: a second Edge on the same
        /// KeyCode in one frame sees it as already held and returns false, which is also what
        /// happens when two actions share one key.
        /// </summary>
        bool Edge(KeyCode k)
        {
            bool now = Held(k), was = prev.Contains(k);
            if (now) prev.Add(k); else prev.Remove(k);
            return now && !was;
        }

        /// <summary>
        /// Order matters: the previous frame's zoom and light changes are undone first, so the rest
        /// of this frame and the game's scripts work from unmodified values until LateUpdate
        /// applies them again.
        /// </summary>
        void Update()
        {
            UndoZoom();
            UndoLights();
            float dt = Time.deltaTime;
            // Starts as the built-in bar size, is replaced by the game's max when the game bar is
            // read, and is passed to AnimateHud for the fill ratio.
            float max = durCfg.Value;
            float now = Time.unscaledTime;
            // prefer the game's own stamina bar
            haveGE = ReadEnergy(out gEnergy, out gMax);
            if (haveGE)
            {
                // With the game bar the lock lifts once stamina is back to MinToStart; at the
                // default 1, a bar at 0.9 still blocks talking.
                if (locked && gEnergy >= minStartCfg.Value) locked = false;
                // Talking needs more than 0.05 stamina, the same level at which the lock engages
                // below.
                bool wantT = Held(kTalk.Value) && !locked && gEnergy > 0.05f;
                if (wantT != talking) Logger.LogInfo(wantT ? "Global talk START" : "Global talk STOP");
                talking = wantT;
                if (talking)
                {
                    totalTalk += dt;
                    talkEnd = now;
                    // Drains DrainPerSecond straight into the game's field: with the default 2 and
                    // a 0.5 s frame, stamina 10 becomes 9. The value never goes below 0, and at or
                    // below 0.05 the lock engages. No refill is added in this branch.
                    float ne = Mathf.Max(0f, gEnergy - drainCfg.Value * dt);
                    WriteEnergy(ne);
                    if (ne <= 0.05f) locked = true;
                }
                energy = gEnergy;
                max = gMax;
            }
            else
            {
                // Built-in bar: energy counts seconds of talk and drains by the frame time, so it
                // goes down 1 per second of talking.
                bool wantT = Held(kTalk.Value) && !locked && energy > 0f;
                if (wantT != talking) Logger.LogInfo(wantT ? "Global talk START" : "Global talk STOP");
                talking = wantT;
                if (talking)
                {
                    energy -= dt;
                    totalTalk += dt;
                    talkEnd = now;
                    if (energy <= 0f) { energy = 0f; locked = true; }
                }
                else
                {
                    // Refills the whole bar in RechargeSeconds: with Seconds 5 and RechargeSeconds
                    // 20 each second adds 0.25, and the result never exceeds the max. The 0.1
                    // floor keeps a zero or negative setting from dividing by zero. This lock
                    // lifts at a fixed 1 second of energy, not at MinToStart.
                    energy = Mathf.Min(max, energy + dt * max / Mathf.Max(0.1f, regenCfg.Value));
                    if (locked && energy >= 1f) locked = false;
                }
            }
            // Publishes only on a change of the talking flag, not every frame.
            if (talking != lastSent) { lastSent = talking; SendState(); }
            if (Edge(kFx.Value))
            {
                // Wraps around, so after the last effect comes effect 0 again.
                fx = (fx + 1) % FxNames.Length;
                // Sent at once so remote listeners switch effect even while talking continues.
                SendState();
                fxShowUntil = now + 2.5f;// show the effect name for a while
            }
            if (Edge(kRainbow.Value)) rainbow = !rainbow;
            if (Edge(kNight.Value)) night = !night;
            if (Edge(kVhs.Value)) vhs = !vhs;
            if (Edge(kDump.Value)) DumpAssets();
            // retry finding the game font until the game's UI fonts load
            if (gameFont == null && fontTries < 12 && now > nextFontTry)
            { nextFontTry = now + 5f; fontTries++; TryFindFont(); }
            // Frame-rate independent easing: each frame closes the fraction 1 - e^(-3.5·dt) of the
            // gap, about 5.7% at 60 fps, so the talk zoom is within about 3% of its target after
            // one second at any frame rate. The zoom key eases faster, at rate 6.
            zoomT = Mathf.Lerp(zoomT, talking ? 1 : 0, 1f - Mathf.Exp(-dt * 3.5f));
            zT = Mathf.Lerp(zT, Held(kZoom.Value) ? 1 : 0, 1f - Mathf.Exp(-dt * 6f));
            // HUD animation errors go through Err so one failing frame doesn't stop the rest of
            // Update.
            try { AnimateHud(dt, max); } catch (System.Exception e) { Err(e); }
        }

        /// <summary>
        /// Each step has its own try so that a failure in one, such as a reflection error in the
        /// voice scan, does not keep the others from running.
        /// </summary>
        void LateUpdate()
        {
            try { ApplyZoom(); } catch (System.Exception e) { Err(e); }
            try { ApplyLights(); } catch (System.Exception e) { Err(e); }
            try { ApplyVoices(); } catch (System.Exception e) { Err(e); }
        }

        /// <summary>
        /// Logs at most one exception per 5 seconds of unscaled time and drops those in between,
        /// which keeps per-frame failures from flooding the log.
        /// </summary>
        void Err(System.Exception e)
        {
            if (Time.unscaledTime - lastErr > 5f)
            {
                lastErr = Time.unscaledTime;
                Logger.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Publishes the talking flag and the effect index together in one custom-property update.
        /// Outside a room nothing is sent, and a Photon error is only logged as a warning.
        /// </summary>
        void SendState()
        {
            try
            {
                if (!PhotonNetwork.InRoom) return;
                Player me = PhotonNetwork.LocalPlayer;
                Hashtable h = new Hashtable();
                h.Add(Prop, talking);
                h.Add(FxProp, fx);
                me.SetCustomProperties(h);
            }
            catch (System.Exception e) { Logger.LogWarning(e.Message); }
        }

        // ---------------- Zoom ----------------
        class CamZ { public float applied; public float after; }

        /// <summary>
        /// Adds back the FOV subtracted in the last ApplyZoom, but only when the camera still shows
        /// the value that was written. If the game changed the FOV in between, its new value is
        /// kept and becomes the base for the next ApplyZoom. applied is zeroed either way, so a
        /// change is never undone twice. Destroyed cameras are collected and removed after the
        /// loop, because the dictionary can't change while it is being enumerated.
        /// </summary>
        void UndoZoom()
        {
            List<Camera> drop = null;
            foreach (var kv in camZ)
            {
                if (kv.Key == null) { if (drop == null) drop = new List<Camera>(); drop.Add(kv.Key); continue; }
                if (kv.Value.applied != 0f && Mathf.Approximately(kv.Key.fieldOfView, kv.Value.after))
                    kv.Key.fieldOfView += kv.Value.applied;
                kv.Value.applied = 0f;
            }
            if (drop != null) foreach (Camera c in drop) camZ.Remove(c);
        }

        void ApplyZoom()
        {
            // SmoothStep gives both eased factors an S-curve. When both are below 0.002 no camera
            // is touched, so with no zoom active nothing is written and UndoZoom has nothing to
            // restore.
            float sm = Mathf.SmoothStep(0f, 1f, zoomT);
            float om = Mathf.SmoothStep(0f, 1f, zT);
            if (sm < 0.002f && om < 0.002f) return;
            foreach (Camera c in Camera.allCameras)
            {
                // Disabled and orthographic cameras are skipped; every other camera gets the same
                // zoom.
                if (c == null || !c.enabled || c.orthographic) continue;
                float orig = c.fieldOfView;
                // Talk zoom subtracts degrees and the zoom key then divides: a base of 70 with
                // TalkZoomFov 10 fully eased gives 60, and ZoomKeyFactor 2.5 fully held turns that
                // into 24. The factor is floored at 1 so a setting below 1 can't widen the view,
                // and the result is clamped to 5–150.
                float fov = orig - zoomTalkCfg.Value * sm;
                fov /= Mathf.Lerp(1f, Mathf.Max(1f, zoomFactorCfg.Value), om);
                fov = Mathf.Clamp(fov, 5f, 150f);
                CamZ cz;
                if (!camZ.TryGetValue(c, out cz)) { cz = new CamZ(); camZ[c] = cz; }
                c.fieldOfView = fov;
                // Stores the net difference from the original, which stays correct even when the
                // clamp changed the result.
                cz.applied = orig - fov;
                // Read back from the camera rather than taken from fov, so the equality check in
                // UndoZoom compares against what the camera actually holds.
                cz.after = c.fieldOfView;
            }
        }

        // ---------------- Flashlight ----------------
        class LM
        {
            /// <summary>
            /// bi, br and ba are the intensity, range and spot angle found before scaling this
            /// frame; ai, ar and aa are the values written.
            /// </summary>
            public float bi, ai, br, ar, ba, aa;
            /// <summary>
            /// Set when values were written this frame and UndoLights still has to put them back.
            /// </summary>
            public bool on;
            /// <summary>
            /// colorSet says orig holds the colour captured when rainbow mode started.
            /// </summary>
            public bool colorSet;
            public Color orig;
        }

        /// <summary>
        /// Outside a room every light counts as the local player's. Inside one, a light with no
        /// PhotonView above it also counts, while one under a view counts only when that view is
        /// locally owned, so other players' flashlights are left alone.
        /// </summary>
        bool IsMine(Component c)
        {
            if (!PhotonNetwork.InRoom) return true;
            PhotonView v = c.GetComponentInParent<PhotonView>();
            return v == null || v.IsMine;
        }

        /// <summary>
        /// The FlashlightController type lookup runs once; flashType stays null when that type
        /// isn't found.
        /// </summary>
        bool flashSearched;
        System.Type flashType;
        float lightScan;

        /// <summary>
        /// Gathers candidate flashlights two ways: every Light under active instances of the game's
        /// FlashlightController type, including inactive children, and any spot light whose own
        /// object or one of its first three parents has a name containing "flashlight". The HashSet
        /// merges lights found both ways. Only lights not yet tracked and owned locally are added,
        /// each with a fresh record.
        /// </summary>
        void ScanLights()
        {
            if (!flashSearched)
            {
                flashSearched = true;
                // FindGameType still searches the types that did load when one fails to load.
                flashType = FindGameType("FlashlightController");
                Logger.LogInfo(flashType != null ? "Found FlashlightController" : "FlashlightController not found, using name search");
            }
            HashSet<Light> found = new HashSet<Light>();
            if (flashType != null)
            {
                foreach (Object o in Object.FindObjectsOfType(flashType))
                {
                    Component c = o as Component;
                    if (c == null) continue;
                    foreach (Light l in c.GetComponentsInChildren<Light>(true)) found.Add(l);
                }
            }
            foreach (Light l in Object.FindObjectsOfType<Light>())
            {
                if (l == null || l.type != LightType.Spot) continue;
                Transform t = l.transform;
                bool named = false;
                // Checks at most four names: the light's own object, then up to three parents.
                for (int i = 0; i < 4 && t != null && !named; i++, t = t.parent)
                    named = t.name.ToLowerInvariant().Contains("flashlight");
                if (named) found.Add(l);
            }
            foreach (Light l in found)
                if (l != null && !lights.ContainsKey(l) && IsMine(l))
                {
                    lights[l] = new LM();
                    Logger.LogInfo("Modifying game flashlight: " + l.name);
                }
        }

        /// <summary>
        /// Restores each property separately, and only when the light still shows the value that
        /// was written, so a change made by the game in between is kept. Destroyed lights are
        /// removed after the loop. The rainbow colour is not touched here; ApplyLights handles it.
        /// </summary>
        void UndoLights()
        {
            List<Light> dead = null;
            foreach (var kv in lights)
            {
                Light l = kv.Key;
                LM m = kv.Value;
                if (l == null) { if (dead == null) dead = new List<Light>(); dead.Add(l); continue; }
                if (m.on)
                {
                    if (Mathf.Approximately(l.intensity, m.ai)) l.intensity = m.bi;
                    if (Mathf.Approximately(l.range, m.ar)) l.range = m.br;
                    if (Mathf.Approximately(l.spotAngle, m.aa)) l.spotAngle = m.ba;
                    m.on = false;
                }
            }
            if (dead != null) foreach (Light l in dead) lights.Remove(l);
        }

        /// <summary>
        /// Rescans every 2 seconds of frame time, the first time on the first LateUpdate because
        /// the timer starts at 0. Each tracked light's current values are taken as the base every
        /// frame, which works because UndoLights restored them at the start of the frame.
        /// </summary>
        void ApplyLights()
        {
            lightScan -= Time.deltaTime;
            if (lightScan <= 0f) { lightScan = 2f; ScanLights(); }
            foreach (var kv in lights)
            {
                Light l = kv.Key;
                LM m = kv.Value;
                if (l == null) continue;
                m.bi = l.intensity; m.br = l.range; m.ba = l.spotAngle;
                // Intensity 2 with BrightnessMultiplier 1.8 becomes 3.6, and a 60° spot with
                // AngleMultiplier 1.2 becomes 72°. Range is scaled for any light type, the angle
                // only for spot lights, and the angle never exceeds 120°.
                l.intensity = m.bi * lightBright.Value;
                l.range = m.br * lightRange.Value;
                if (l.type == LightType.Spot) l.spotAngle = Mathf.Min(120f, m.ba * lightAngle.Value);
                m.ai = l.intensity; m.ar = l.range; m.aa = l.spotAngle; m.on = true;
                // rainbow flashlight
                if (rainbow)
                {
                    // The colour is captured once when rainbow starts and written back once when
                    // it stops. The hue goes once around the colour wheel every 1/0.3 ≈ 3.3
                    // seconds.
                    if (!m.colorSet) { m.orig = l.color; m.colorSet = true; }
                    l.color = Color.HSVToRGB(Time.unscaledTime * 0.3f % 1f, 0.8f, 1f);
                }
                else if (m.colorSet) { l.color = m.orig; m.colorSet = false; }
            }
        }

        // ---------------- Voice ----------------
        class Voice
        {
            /// <summary>
            /// comp is the voice component, view the PhotonView whose owner decides global mode,
            /// and srcs the audio sources to rewrite.
            /// </summary>
            public Component comp;
            public PhotonView view;
            public List<AudioSource> srcs = new List<AudioSource>();
        }

        class Orig
        {
            /// <summary>
            /// Audio settings of one source as they were before global voice changed it, including
            /// whether its low-pass filter was enabled and whether it was muted.
            /// </summary>
            public float blend, maxDist, minDist, vol, pitch, doppler;
            public bool lowPass, mute;
            /// <summary>
            /// True while the source has global settings, so the restore branch runs only once per
            /// talking turn.
            /// </summary>
            public bool applied;
        }

        /// <summary>
        /// Finds the PhotonView that owns a voice component: first a view on the component's object
        /// or its parents. Otherwise it looks through the component's own fields for a PhotonView,
        /// or for a component with a view in its parents, and returns the first one found. Fields
        /// that fail to read are skipped, and null comes back when nothing matches.
        /// </summary>
        PhotonView FindView(Component c)
        {
            PhotonView v = c.GetComponentInParent<PhotonView>();
            if (v != null) return v;
            foreach (System.Reflection.FieldInfo f in c.GetType().GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                try
                {
                    object o = f.GetValue(c);
                    PhotonView pv = o as PhotonView;
                    if (pv != null) return pv;
                    Component comp = o as Component;
                    if (comp != null)
                    {
                        PhotonView pv2 = comp.GetComponentInParent<PhotonView>();
                        if (pv2 != null) return pv2;
                    }
                }
                catch { }
            }
            return null;
        }

        System.Type voiceType;
        bool typeSearched;
        bool loggedApply;

        // ---------------- Stamina (game bar) ----------------
        float scanTimer;
        /// <summary>
        /// Reflection handles into the game's player controller: fCur and fMax are the stamina
        /// float fields, fInst is a static instance field if one exists, and pcObj caches the
        /// instance. geSearched makes ResolveEnergy run only once, and geOk records whether a
        /// current-stamina field was found.
        /// </summary>
        System.Type pcType;
        System.Reflection.FieldInfo fCur, fMax, fInst;
        object pcObj;
        bool geSearched, geOk;

        /// <summary>
        /// Rebuilds the voice list from scratch with each active instance of the PlayerVoiceChat
        /// type, its view from FindView and its audio sources. The sources are those under it in
        /// the hierarchy, including inactive ones, plus any held directly in its fields, with
        /// duplicates skipped. If the type is missing the list stays empty and ApplyVoices changes
        /// nothing.
        /// </summary>
        void ScanVoices()
        {
            voices.Clear();
            if (!typeSearched)
            {
                typeSearched = true;
                // FindGameType still searches the types that did load when one fails to load.
                voiceType = FindGameType("PlayerVoiceChat");
                Logger.LogInfo(voiceType != null
                    ? "Found PlayerVoiceChat type"
                    : "PlayerVoiceChat type NOT found (global voice cannot work)");
            }
            if (voiceType == null) return;
            foreach (Object o in Object.FindObjectsOfType(voiceType))
            {
                Component c = o as Component;
                if (c == null) continue;
                Voice v = new Voice { comp = c, view = FindView(c) };
                v.srcs.AddRange(c.GetComponentsInChildren<AudioSource>(true));
                foreach (System.Reflection.FieldInfo f in voiceType.GetFields(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    try
                    {
                        AudioSource a = f.GetValue(c) as AudioSource;
                        if (a != null && !v.srcs.Contains(a)) v.srcs.Add(a);
                    }
                    catch { }
                }
                voices.Add(v);
            }
        }

        /// <summary>
        /// For each found voice, decides from the owner's custom properties whether it is global
        /// and which effect it uses. It then applies global settings to every source, or restores
        /// the captured settings once the owner stops.
        /// </summary>
        void ApplyVoices()
        {
            // Runs only inside a room, since only there do remote owners and their properties
            // exist.
            if (!PhotonNetwork.InRoom) return;
            scanTimer -= Time.deltaTime;
            // A one-second rescan picks up players who joined and drops destroyed components.
            if (scanTimer <= 0f) { scanTimer = 1f; ScanVoices(); }
            foreach (Voice v in voices)
            {
                if (v.comp == null) continue;
                // default to local so a remote without the mod (no prop) stays proximity
                bool on = false;
                int fxSel = 0;
                // The local player's own voice, and voices with no view or owner, keep global off
                // and effect 0, so only remote speakers are changed.
                if (v.view != null && v.view.Owner != null && !v.view.Owner.IsLocal)
                {
                    object raw;
                    // Needs an actual bool true; a missing key or a value of another type reads as
                    // off.
                    on = v.view.Owner.CustomProperties.TryGetValue(Prop, out raw) && (raw is bool) && (bool)raw;
                    object rawFx;
                    if (v.view.Owner.CustomProperties.TryGetValue(FxProp, out rawFx) && rawFx is int)
                    {
                        int fi = (int)rawFx;
                        if (fi >= 0 && fi < FxNames.Length) fxSel = fi;
                    }
                }
                foreach (AudioSource a in v.srcs)
                {
                    if (a == null) continue;
                    Orig o;
                    origs.TryGetValue(a, out o);
                    if (on)
                    {
                        // Captures the original settings only on the first global turn of a
                        // source; later turns reuse the same record.
                        if (o == null)
                        {
                            AudioLowPassFilter lpO = a.GetComponent<AudioLowPassFilter>();
                            o = new Orig
                            {
                                blend = a.spatialBlend,
                                maxDist = a.maxDistance,
                                minDist = a.minDistance,
                                vol = a.volume,
                                pitch = a.pitch,
                                doppler = a.dopplerLevel,
                                lowPass = lpO != null && lpO.enabled,
                                mute = a.mute
                            };
                            origs[a] = o;
                        }
                        o.applied = true;
                        // Spatial blend 0 makes the source 2D, and the very large min and max
                        // distances keep distance rolloff from lowering the volume. Doppler 0
                        // removes pitch shifts from movement, and unmuting with full volume makes
                        // the speaker audible everywhere.
                        a.spatialBlend = 0f;
                        a.minDistance = 1000f;
                        a.maxDistance = 100000f;
                        a.dopplerLevel = 0f;
                        a.mute = false;
                        a.volume = 1f;
                        // Effect 0 uses the SqueakyPitch setting, 1.18 by default, and the others
                        // use their table pitch.
                        a.pitch = fxSel == 0 ? pitchCfg.Value : FxPitch[fxSel];
                        // turn off the game's muffling while global
                        AudioLowPassFilter lp = a.GetComponent<AudioLowPassFilter>();
                        if (lp != null) lp.enabled = false;
                        VoiceBoost b = a.GetComponent<VoiceBoost>();
                        // The VoiceBoost component is added once per audio object and reused; its
                        // gain is set to Loudness every frame while global.
                        if (b == null) b = a.gameObject.AddComponent<VoiceBoost>();
                        b.gain = gainCfg.Value;
                        // echo voice effects (cave/alien)
                        AudioEchoFilter echo = a.GetComponent<AudioEchoFilter>();
                        // For CAVE, index 4, the echo runs with a 260 ms delay and decay 0.55,
                        // with dry and wet mix both full. Effects without echo disable an existing
                        // filter instead of removing it.
                        if (FxEcho[fxSel] > 0f)
                        {
                            if (echo == null) echo = a.gameObject.AddComponent<AudioEchoFilter>();
                            echo.enabled = true;
                            echo.delay = FxEcho[fxSel];
                            echo.decayRatio = FxDecay[fxSel];
                            echo.dryMix = 1f;
                            echo.wetMix = 1f;
                        }
                        else if (echo != null) echo.enabled = false;
                        // Logged only once per session, for the first speaker changed.
                        if (!loggedApply) { loggedApply = true; Logger.LogInfo("Applied global voice to a speaker."); }
                    }
                    else if (o != null && o.applied)
                    {
                        // Runs once when a speaker stops talking globally: every captured value
                        // goes back, including the low-pass filter's original enabled state, while
                        // the boost gain returns to 1 and the echo is disabled but left in place.
                        o.applied = false;
                        a.spatialBlend = o.blend;
                        a.maxDistance = o.maxDist;
                        a.minDistance = o.minDist;
                        a.volume = o.vol;
                        a.pitch = o.pitch;
                        a.dopplerLevel = o.doppler;
                        a.mute = o.mute;
                        // restore the game's muffling ONLY here (after global voice ended)
                        AudioLowPassFilter lp = a.GetComponent<AudioLowPassFilter>();
                        if (lp != null) lp.enabled = o.lowPass;
                        VoiceBoost b = a.GetComponent<VoiceBoost>();
                        if (b != null) b.gain = 1f;
                        AudioEchoFilter echo = a.GetComponent<AudioEchoFilter>();
                        if (echo != null) echo.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// True for any non-null plain object. For a Unity object, the cast makes (object)u a
        /// reference check, while u != null uses Unity's overloaded comparison that reports
        /// destroyed objects as null, so a destroyed component counts as dead.
        /// </summary>
        static bool Alive(object o)
        {
            if (o == null) return false;
            Object u = o as Object;
            return (object)u == null || u != null;
        }

        /// <summary>
        /// Matches only the short type name, in assemblies whose name starts with
        /// "Assembly-CSharp", and returns the first match, so namespaces are ignored.
        /// </summary>
        static System.Type FindGameType(string name)
        {
            foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!a.GetName().Name.StartsWith("Assembly-CSharp")) continue;
                System.Type[] types;
                try { types = a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                    if (t != null && t.Name == name) return t;
            }
            return null;
        }

        /// <summary>
        /// Finds the player controller type and picks stamina fields by name. A static field named
        /// "instance" of that type becomes the instance handle, and only non-static float fields
        /// whose names contain "energy" or "stamina" are candidates.
        /// </summary>
        void ResolveEnergy()
        {
            pcType = FindGameType("PlayerController");
            if (pcType == null) { Logger.LogInfo("PlayerController not found; using own stamina bar"); return; }
            System.Reflection.FieldInfo cur = null, mx = null;
            foreach (System.Reflection.FieldInfo f in pcType.GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            {
                string n = f.Name.ToLowerInvariant();
                if (f.IsStatic && n == "instance" && f.FieldType == pcType) fInst = f;
                if (f.FieldType != typeof(float) || f.IsStatic) continue;
                if (!n.Contains("energy") && !n.Contains("stamina")) continue;
                Logger.LogInfo("Stamina-like field: " + f.Name);
                // cur gets the first candidate whose name contains "current", and max the first
                // containing "start" or "max". A name containing both "current" and "max" goes to
                // cur, because that test comes first.
                if (n.Contains("current") && cur == null) cur = f;
                else if ((n.Contains("start") || n.Contains("max")) && mx == null) mx = f;
            }
            fCur = cur;
            fMax = mx;
            // Only a current field is required; without a max field ReadEnergy uses a default max.
            geOk = fCur != null;
            Logger.LogInfo(geOk
                ? "Using game stamina: " + fCur.Name + (fMax != null ? " / " + fMax.Name : " (no max field)")
                : "Stamina field not found; using own stamina bar");
        }

        /// <summary>
        /// Returns the cached controller while it is still alive. Otherwise it tries the static
        /// instance field and then a scene search, and returns null if neither gives a live object.
        /// </summary>
        object GetPc()
        {
            if (Alive(pcObj)) return pcObj;
            pcObj = null;
            try { if (fInst != null) pcObj = fInst.GetValue(null); } catch { }
            if (!Alive(pcObj))
            {
                try { pcObj = Object.FindObjectOfType(pcType); } catch { }
            }
            return Alive(pcObj) ? pcObj : null;
        }

        /// <summary>
        /// Returns false when the game bar can't be used: no type or field was found, no instance
        /// exists, or a read fails. With no max field the max is 40, and a max below 0.01 becomes
        /// the larger of the current value and 40, so energy / max on the HUD never divides by a
        /// near-zero max.
        /// </summary>
        bool ReadEnergy(out float cur, out float max)
        {
            cur = 0f;
            max = 1f;
            if (!geSearched) { geSearched = true; ResolveEnergy(); }
            if (!geOk) return false;
            try
            {
                object pc = GetPc();
                if (pc == null) return false;
                cur = (float)fCur.GetValue(pc);
                max = fMax != null ? (float)fMax.GetValue(pc) : 40f;
                if (max < 0.01f) max = Mathf.Max(cur, 40f);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the new current stamina into the game's field and ignores failures; the next
        /// ReadEnergy shows whether the write took effect.
        /// </summary>
        void WriteEnergy(float v)
        {
            try
            {
                object pc = GetPc();
                if (pc != null) fCur.SetValue(pc, v);
            }
            catch { }
        }

        // ---------------- Dumps / fonts ----------------
        void DumpTypes()
        {
            // Writes a reflection report: fields and methods of game types whose names contain any
            // listed keyword, every loaded Item asset with its field values, and the full names of
            // all game types in sorted order.
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Substring matches, so for example any type whose name contains "Flashlight" is
                // included; the break keeps each type from being listed twice.
                string[] keys = { "Flashlight", "Grenade", "Shop", "StatsManager", "PlayerController", "ItemAttributes", "ItemEquippable", "ItemManager", "ItemToggle", "EnemyStateStunned", "EnemyHealth", "HurtCollider", "PhysGrabObject" };
                SortedSet<string> allNames = new SortedSet<string>();
                List<System.Type> keyTypes = new List<System.Type>();
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!a.GetName().Name.StartsWith("Assembly-CSharp")) continue;
                    System.Type[] types;
                    try { types = a.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (var t in types)
                    {
                        if (t == null) continue;
                        allNames.Add(t.FullName);
                        foreach (string k in keys)
                            if (t.Name.Contains(k)) { keyTypes.Add(t); break; }
                    }
                }
                // DeclaredOnly keeps inherited members out, so each type lists only what it
                // declares itself.
                const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                sb.AppendLine("=== MEMBERS OF KEY TYPES ===");
                foreach (System.Type t in keyTypes)
                {
                    sb.AppendLine();
                    sb.AppendLine("TYPE " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : ""));
                    foreach (System.Reflection.FieldInfo f in t.GetFields(all))
                        sb.AppendLine("  field " + f.FieldType.Name + " " + f.Name + (f.IsStatic ? " (static)" : ""));
                    foreach (System.Reflection.MethodInfo m in t.GetMethods(all))
                    {
                        // Skips special-name methods such as property accessors and operator
                        // methods.
                        if (m.IsSpecialName) continue;
                        List<string> ps = new List<string>();
                        foreach (System.Reflection.ParameterInfo p in m.GetParameters())
                            ps.Add(p.ParameterType.Name + " " + p.Name);
                        sb.AppendLine("  method " + m.ReturnType.Name + " " + m.Name + "(" + string.Join(", ", ps) + ")");
                    }
                }
                sb.AppendLine();
                sb.AppendLine("=== ITEM ASSETS ===");
                System.Type itemType = FindGameType("Item");
                if (itemType != null)
                {
                    // FindObjectsOfTypeAll also returns loaded assets that aren't in the scene.
                    foreach (Object o in Resources.FindObjectsOfTypeAll(itemType))
                    {
                        sb.AppendLine("ITEM " + o.name);
                        foreach (System.Reflection.FieldInfo f in itemType.GetFields(
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        {
                            try
                            {
                                object val = f.GetValue(o);
                                // Nulls, primitives, strings and enums are printed by value; any
                                // other field only by its type name.
                                if (val == null || f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)
                                    sb.AppendLine("    " + f.Name + " = " + (val == null ? "null" : val.ToString()));
                                else
                                    sb.AppendLine("    " + f.Name + " : " + f.FieldType.Name);
                            }
                            catch { }
                        }
                    }
                }
                else sb.AppendLine("(type Item not found)");
                sb.AppendLine();
                sb.AppendLine("=== ALL TYPE NAMES ===");
                foreach (string n in allNames) sb.AppendLine(n);
                // Written to the BepInEx root folder; each dump overwrites the previous file.
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "GlobalVoiceM_types.txt");
                System.IO.File.WriteAllText(path, sb.ToString());
                Logger.LogInfo("Wrote " + path);
            }
            catch (System.Exception e) { Logger.LogWarning("Type dump failed: " + e.Message); }
        }

        /// <summary>
        /// Looks for a font among TextMeshPro font assets, found through reflection, by reading
        /// their source font file. An empty FontName takes the first asset that has one; otherwise
        /// the asset or font name must contain the configured text, ignoring case.
        /// </summary>
        void TryFindFont()
        {
            string want = fontNameCfg.Value.ToLowerInvariant();
            Font found = null;
            try
            {
                System.Type tmpType = null;
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Uses the first loaded assembly that defines the TextMeshPro font asset type.
                    tmpType = a.GetType("TMPro.TMP_FontAsset");
                    if (tmpType != null) break;
                }
                if (tmpType != null)
                {
                    System.Reflection.PropertyInfo fileProp = tmpType.GetProperty("sourceFontFile");
                    foreach (Object o in Resources.FindObjectsOfTypeAll(tmpType))
                    {
                        Font f = fileProp != null ? fileProp.GetValue(o) as Font : null;
                        if (f == null) continue;
                        if (want.Length == 0 || o.name.ToLowerInvariant().Contains(want) || f.name.ToLowerInvariant().Contains(want))
                        { found = f; break; }
                    }
                }
            }
            catch { }
            // Plain Unity fonts are searched only when a name was configured, so with an empty
            // name only TextMeshPro assets are used.
            if (found == null && want.Length > 0)
            {
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    if (f.name.ToLowerInvariant().Contains(want)) { found = f; break; }
            }
            if (found != null)
            {
                gameFont = found;
                Logger.LogInfo("Using game font: " + found.name);
            }
        }

        /// <summary>
        /// Writes sorted font names, TextMeshPro font asset names and sprite names with pixel sizes
        /// to one file, then writes the type report through DumpTypes.
        /// </summary>
        void DumpAssets()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("=== Fonts ===");
                SortedSet<string> fonts = new SortedSet<string>();
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>()) fonts.Add(f.name);
                foreach (string n in fonts) sb.AppendLine(n);
                sb.AppendLine("=== TMP font assets ===");
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type t = a.GetType("TMPro.TMP_FontAsset");
                    if (t == null) continue;
                    foreach (Object o in Resources.FindObjectsOfTypeAll(t)) sb.AppendLine(o.name);
                    break;
                }
                sb.AppendLine("=== Sprites (name | size) ===");
                SortedSet<string> sprites = new SortedSet<string>();
                foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null) sprites.Add(s.name + " | " + (int)s.rect.width + "x" + (int)s.rect.height);
                foreach (string n in sprites) sb.AppendLine(n);
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "GlobalVoiceM_dump.txt");
                System.IO.File.WriteAllText(path, sb.ToString());
                Logger.LogInfo("Wrote " + path);
                DumpTypes();
            }
            catch (System.Exception e) { Logger.LogWarning("Dump failed: " + e.Message); }
        }

        // ---------------- Visuals ----------------
        class Face { public float vis; public float target; public float phase; public string name; }

        /// <summary>
        /// Faces are keyed by Photon actor number, or -1 for the local player outside a room.
        /// faceOrder keeps the order of appearance, which sets each face's screen slot.
        /// </summary>
        readonly Dictionary<int, Face> faces = new Dictionary<int, Face>();
        readonly List<int> faceOrder = new List<int>();

        /// <summary>
        /// Panel scale, fill and alpha are eased each frame in AnimateHud and read by DrawPanel.
        /// </summary>
        float panelScale = 0.85f;
        float fillPct = 1f;
        float panelAlpha = 0f;
        /// <summary>
        /// Alpha multiplier applied by Col to every draw call; each draw method sets it for its
        /// group before drawing.
        /// </summary>
        float A = 1f;
        Texture2D texRound, texCircle, texVig;
        GUIStyle stRound, stText;
        /// <summary>
        /// baseM scales a virtual 1080-unit-high canvas to the screen, and vw is that canvas's
        /// width.
        /// </summary>
        Matrix4x4 baseM;
        float vw;

        /// <summary>
        /// A 16-pixel texture with 4-pixel corners becomes the nine-sliced box style, where a
        /// border of 4 keeps the corners unstretched. The 48-pixel texture with radius 24 is a full
        /// circle used for dots and eyes.
        /// </summary>
        void BuildAssets()
        {
            texRound = MakeRounded(16, 4);
            texCircle = MakeRounded(48, 24);
            texVig = MakeVignette(128);
            stRound = new GUIStyle();
            stRound.normal.background = texRound;
            stRound.border = new RectOffset(4, 4, 4, 4);
        }

        /// <summary>
        /// Builds a white rounded square whose alpha comes from a signed distance to its edge.
        /// </summary>
        static Texture2D MakeRounded(int size, int radius)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are how far the pixel centre lies outside the inner square inset
                    // by the radius, and d is the distance to the rounded edge, negative inside.
                    // Alpha 0.5 - d gives a one-pixel soft edge: a pixel centre exactly on the
                    // edge gets alpha 0.5.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - half) - (half - radius), 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - half) - (half - radius), 0f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    float a = Mathf.Clamp01(0.5f - d);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Alpha is 0 within 0.45 of the half-size from the centre and rises outward. At the middle
        /// of an edge, r = 1 gives (0.55·1.3)^1.6·0.85 ≈ 0.5; toward the corners the clamp reaches
        /// 1, giving 0.85.
        /// </summary>
        static Texture2D MakeVignette(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - half, dy = y - half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / half;
                    float a = Mathf.Clamp01((r - 0.45f) * 1.3f);
                    a = Mathf.Pow(a, 1.6f) * 0.85f;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Eases the panel's alpha, scale and fill toward targets and updates the list of faces to
        /// show, fading faces in and out.
        /// </summary>
        void AnimateHud(float dt, float max)
        {
            float now = Time.unscaledTime;
            // With the game bar the panel shows while talking, for 1.5 s after talking ends and
            // while the effect name is shown. With the built-in bar it also shows whenever the bar
            // is not full.
            bool show = haveGE ? (talking || now - talkEnd < 1.5f || now < fxShowUntil) : (talking || energy < max - 0.01f || now < fxShowUntil);
            // The panel is fully opaque while talking and half transparent when only shown.
            float tA = talking ? 1f : (show ? 0.5f : 0f);
            float tS = talking ? 1f : 0.85f;
            float k = 1f - Mathf.Exp(-dt * 6f);
            panelAlpha = Mathf.Lerp(panelAlpha, tA, k);
            panelScale = Mathf.Lerp(panelScale, tS, k);
            // The fill follows faster, at rate 14. The ratio is clamped to 0–1, so a game stamina
            // above its max still draws a full bar.
            fillPct = Mathf.Lerp(fillPct, Mathf.Clamp01(energy / max), 1f - Mathf.Exp(-dt * 14f));

            // who should be visible: the local player while talking, plus remote players that are talking
            Dictionary<int, string> visible = new Dictionary<int, string>();
            if (facesCfg.Value)
            {
                // Without a room the local face uses key -1 and the label "YOU".
                if (talking) visible[PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1] = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.NickName : "YOU";
                if (PhotonNetwork.InRoom)
                    foreach (Player p in PhotonNetwork.PlayerList)
                    {
                        if (p.IsLocal) continue;
                        object raw;
                        bool on = p.CustomProperties.TryGetValue(Prop, out raw) && (raw is bool) && (bool)raw;
                        if (on) visible[p.ActorNumber] = p.NickName;
                    }
            }
            foreach (KeyValuePair<int, string> kv in visible)
                if (!faces.ContainsKey(kv.Key))
                {
                    // A random phase per face keeps the bobbing and mouth motion of several faces
                    // out of step.
                    faces[kv.Key] = new Face { phase = Random.value * 6.28f, name = kv.Value };
                    faceOrder.Add(kv.Key);
                }
            float fk = 1f - Mathf.Exp(-dt * 7f);
            // Iterates over a copy because faded faces are removed from faceOrder inside the loop.
            foreach (int id in new List<int>(faceOrder))
            {
                Face f = faces[id];
                f.target = visible.ContainsKey(id) ? 1f : 0f;
                f.vis = Mathf.Lerp(f.vis, f.target, fk);
                // A face is dropped only after it stopped being visible and has faded below 0.01.
                if (f.target == 0f && f.vis < 0.01f) { faces.Remove(id); faceOrder.Remove(id); }
            }
        }

        /// <summary>
        /// Key events are recorded before the Repaint filter so Held's fallback sees every KeyDown
        /// and KeyUp. Only the Repaint event draws.
        /// </summary>
        void OnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown) imHeld.Add(e.keyCode);
            else if (e.type == EventType.KeyUp) imHeld.Remove(e.keyCode);
            if (e.type != EventType.Repaint) return;
            if (texRound == null) return;
            GUI.depth = -1000;
            // The text style is created lazily here because GUI.skin is only available inside
            // OnGUI.
            if (stText == null)
            {
                stText = new GUIStyle(GUI.skin.label);
                stText.fontStyle = FontStyle.Bold;
                stText.clipping = TextClipping.Overflow;
                stText.wordWrap = false;
                stText.normal.textColor = Color.white;
            }
            if (gameFont != null && stText.font != gameFont)
                stText.font = gameFont;
            try
            {
                // The canvas is 1080 units high: on a 2560×1440 screen s is about 1.333 and vw is
                // 1920.
                float s = Screen.height / 1080f;
                baseM = Matrix4x4.Scale(new Vector3(s, s, 1f));
                vw = Screen.width / s;
                DrawScreenFx();
                DrawFaces();
                DrawPanel();
            }
            catch (System.Exception ex) { Err(ex); }
            // Matrix and colour are reset after drawing, even after an error, so other GUI code
            // isn't drawn scaled or tinted.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Lets shapes be drawn in local coordinates: the pivot point is moved to the origin,
        /// rotated and scaled there, and placed at center on the 1080-high canvas.
        /// </summary>
        Matrix4x4 Xform(Vector2 center, float rot, Vector2 scale, Vector2 pivot)
        {
            return baseM
                * Matrix4x4.TRS(new Vector3(center.x, center.y, 0f), Quaternion.Euler(0, 0, rot), new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0f));
        }

        /// <summary>
        /// Multiplies the colour's alpha by the current group alpha A.
        /// </summary>
        void Col(Color c)
        {
            GUI.color = new Color(c.r, c.g, c.b, c.a * A);
        }

        ConfigEntry<string> accentCfg;

        void Fill(Rect r, Color c)
        {
            Col(c);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        void Round(Rect r, Color c)
        {
            Col(c);
            GUI.Box(r, GUIContent.none, stRound);
        }

        void Circle(Vector2 p, float rad, Color c)
        {
            Col(c);
            GUI.DrawTexture(new Rect(p.x - rad, p.y - rad, rad * 2f, rad * 2f), texCircle);
        }

        /// <summary>
        /// Draws a drop shadow offset by one unit at 70% of the text alpha, then the text itself.
        /// </summary>
        void Txt(Rect r, string s, int size, TextAnchor al, Color c)
        {
            stText.fontSize = size;
            stText.alignment = al;
            Col(new Color(0f, 0f, 0f, 0.7f * c.a));
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), s, stText);
            Col(c);
            GUI.Label(r, s, stText);
        }

        /// <summary>
        /// The pivot (150, 23) is the centre of the 300×46 panel, so easing the scale from 0.85 to
        /// 1 grows it around its centre near the bottom of the canvas.
        /// </summary>
        void DrawPanel()
        {
            if (panelAlpha < 0.01f) return;
            GUI.matrix = Xform(new Vector2(vw / 2f, 970f), 0f, new Vector2(panelScale, panelScale), new Vector2(150f, 23f));
            A = panelAlpha;
            // The bar turns red while locked and otherwise uses the accent colour.
            Color acc = locked ? new Color(0.85f, 0.15f, 0.1f) : accent;
            Round(new Rect(0f, 0f, 300f, 46f), new Color(0f, 0f, 0f, 0.6f));
            Txt(new Rect(10f, 3f, 150f, 18f), locked ? (haveGE ? "NO STAMINA" : "RECHARGING") : (haveGE ? "STAMINA" : "VOICE"), 13, TextAnchor.MiddleLeft, Color.white);
            // Game stamina is shown as a whole number, built-in energy as seconds to one decimal.
            Txt(new Rect(220f, 3f, 70f, 18f), haveGE ? energy.ToString("0") : energy.ToString("0.0"), 13, TextAnchor.MiddleRight, Color.white);
            Fill(new Rect(10f, 24f, 280f, 12f), new Color(1f, 1f, 1f, 0.15f));
            // The track is 280 units wide, so a fill of 0.5 draws 140.
            Fill(new Rect(10f, 24f, 280f * fillPct, 12f), acc);
            // voice effect name
            if (Time.unscaledTime < fxShowUntil || talking)
                Txt(new Rect(0f, 50f, 300f, 18f), FxNames[fx], 12, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.85f));
        }

        /// <summary>
        /// Draws a simple robot face per visible player, in a row from the right edge, each with
        /// sway, tilt, a talking mouth and a name label, all faded and scaled by the face's
        /// visibility.
        /// </summary>
        void DrawFaces()
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < faceOrder.Count; i++)
            {
                Face f = faces[faceOrder[i]];
                A = f.vis;
                float bob = Mathf.Sin(t * 4f + f.phase);
                // Slots step 150 units leftward from 110 units inside the right edge at height
                // 120, with a ±14 unit sideways sway; the tilt below reaches ±12 degrees.
                Vector2 c = new Vector2(vw - 110f - i * 150f + Mathf.Sin(t * 2.5f + f.phase) * 14f, 120f);
                float s = 1.25f * f.vis;
                GUI.matrix = Xform(c, bob * 12f, new Vector2(s, s), new Vector2(50f, 50f));
                Round(new Rect(-6f, 28f, 10f, 34f), new Color(0.4f, 0.4f, 0.38f, 1f));
                Round(new Rect(96f, 28f, 10f, 34f), new Color(0.4f, 0.4f, 0.38f, 1f));
                Round(new Rect(0f, 0f, 100f, 94f), new Color(0.7f, 0.7f, 0.66f, 1f));
                Round(new Rect(10f, 12f, 80f, 38f), new Color(0.08f, 0.08f, 0.08f, 1f));
                Circle(new Vector2(30f, 31f), 7f, accent);
                Circle(new Vector2(70f, 31f), 7f, accent);
                // Mouth openness mixes a fast sine with Perlin noise so it looks like speech; the
                // height goes from 5 to 22 units.
                float talk = Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(t * 17f + f.phase))
                           * (0.5f + 0.5f * Mathf.PerlinNoise(t * 9f, f.phase));
                float mh = Mathf.Lerp(5f, 22f, talk);
                Round(new Rect(32f, 70f - mh * 0.5f, 36f, mh), new Color(0.08f, 0.08f, 0.08f, 1f));
                Txt(new Rect(-50f, 100f, 200f, 22f), f.name, 15, TextAnchor.MiddleCenter, Color.white);
            }
        }

        /// <summary>
        /// Draws the full-screen overlays first, so faces and the panel appear on top: night vision
        /// is a green tint plus a dark green vignette.
        /// </summary>
        void DrawScreenFx()
        {
            GUI.matrix = baseM;
            A = 1f;
            Rect full = new Rect(0f, 0f, vw, 1080f);
            if (night)
            {
                Fill(full, new Color(0.05f, 0.5f, 0.08f, 0.18f));
                Col(new Color(0f, 0.08f, 0f, 0.65f));
                GUI.DrawTexture(full, texVig);
            }
            // The camcorder look darkens the edges with the vignette. The REC dot blinks on for
            // 2/3 s and off for 2/3 s, since the integer part of 1.5·time changes every 2/3 s.
            if (vhs)
            {
                Col(new Color(0f, 0f, 0f, 0.3f));
                GUI.DrawTexture(full, texVig);
                // REC dot
                if ((int)(Time.unscaledTime * 1.5f) % 2 == 0)
                    Circle(new Vector2(70f, 62f), 8f, new Color(0.9f, 0.1f, 0.08f));
                Txt(new Rect(88f, 48f, 120f, 28f), "REC", 22, TextAnchor.MiddleLeft, Color.white);
                // Shows the local clock, with the month name upper-cased, near the bottom left.
                Txt(new Rect(40f, 1000f, 500f, 28f), System.DateTime.Now.ToString("MMM dd yyyy   HH:mm:ss").ToUpper(),
                    20, TextAnchor.MiddleLeft, Color.white);
            }
        }
    }
}
