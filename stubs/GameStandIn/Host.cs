// Stand-in for the host's part of the start: MelonLoader loading the mod and calling its callbacks, the game's frame
// loop (90 frames a second of game time, one physics step each) and the player's input, given as commands.
// A plain stand-in: the order is MelonLoader's and Unity's, the commands are those the README lists under Start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Shared;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GameStandIn
{
    public static class Host
    {
        private const float FrameTime = 1f / 90f;
        private const float ButtonThreshold = 0.7f;   // an analogue value this high or more counts as the button held
        private static readonly string[] Buttons = { "primary", "secondary", "menu", "trackpad", "stick" };
        private static readonly MelonLogger.Instance Log = new MelonLogger.Instance("Host");

        // What the player's devices are doing: this frame's presses, and what is held until changed.
        private sealed class Hand
        {
            public readonly List<string> Presses = new List<string>();
            public float? Grip, Trigger;
            public HVRControllerType? Type;
        }

        private static readonly List<Key> Keys = new List<Key>();
        private static Hand[] _hands = { new Hand(), new Hand() };

        private sealed class BadCommand : Exception
        {
            public BadCommand(string message) : base(message) { }
        }

        public static MelonMod Start(Assembly modAssembly)
        {
            // what an earlier run in this process left behind
            foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g != null && g.transform.parent == null) Object.DestroyImmediate(g);
            foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) Object.DestroyImmediate(o);
            Object.FlushDestroyed();
            SceneManager.LoadScene(null);   // drops a load still pending
            Time.Reset();
            Time.fixedDeltaTime = FrameTime;
            MelonCoroutines.Clear();
            InputSystem.RemoveAllDevices();
            StandInGame.Reset();
            Keys.Clear();
            _hands = new[] { new Hand(), new Hand() };

            InputSystem.AddDevice(new Keyboard());
            foreach (var side in new[] { "LeftHand", "RightHand" })
                InputSystem.AddDevice(new InputDevice("XRController-" + side, "primaryButton", "secondaryButton", "menuButton",
                    "gripButton", "triggerButton", "primary2DAxisClick", "secondary2DAxisClick"));

            var mod = MelonMod.Load(modAssembly);
            Call(mod, "OnInitializeMelon", mod.OnInitializeMelon);
            LoadOrWarn(mod, StandInGame.FirstScene);
            return mod;
        }

        // Loads a build scene, named by its file name: false, and nothing done, when there is none of that name.
        private static bool LoadScene(MelonMod mod, string name)
        {
            if (!SceneManager.BuildScenes.Any(p => Path.GetFileNameWithoutExtension(p) == name)) return false;
            var scene = SceneManager.BeginLoad(name);
            StandInGame.BuildScene(name);
            Call(mod, "OnSceneWasLoaded", () => mod.OnSceneWasLoaded(scene.buildIndex, name));
            Call(mod, "OnSceneWasInitialized", () => mod.OnSceneWasInitialized(scene.buildIndex, name));
            return true;
        }

        // A load the game asks for (the first scene, SceneManager.LoadScene): an unknown name is logged and dropped.
        private static void LoadOrWarn(MelonMod mod, string name)
        {
            if (LoadScene(mod, name)) return;
            SceneManager.LoadScene(null);   // drops the pending load
            Log.Warning($"Scene '{name}' is not a build scene; not loaded");
        }

        // A mod callback: what it throws is logged, and the game goes on.
        private static void Call(MelonMod mod, string callback, Action call)
        {
            try { call(); }
            catch (Exception e) { mod.LoggerInstance.Error($"Exception in {callback}: {e}"); }
        }

        public static void Frame(MelonMod mod)
        {
            Time.Advance(FrameTime);
            // The physics step runs here before the mod's OnFixedUpdate. In Unity, a fixed step's
            // FixedUpdate callbacks, which drive MelonLoader's OnFixedUpdate, run before that
            // step's physics simulation. So in the game the mod works on bodies and joints as they
            // were before the simulation, while here it sees them after.
            try { StandInGame.FixedStep(Time.fixedDeltaTime); }
            catch (Exception e) { Log.Error("Exception in the physics step: " + e); }
            Call(mod, "OnFixedUpdate", mod.OnFixedUpdate);
            MelonCoroutines.RunFixedUpdate();
            ApplyInput();
            Call(mod, "OnUpdate", mod.OnUpdate);
            MelonCoroutines.RunFrame();
            Call(mod, "OnLateUpdate", mod.OnLateUpdate);

            Keyboard.current?.EndFrame();
            Keys.Clear();
            for (int i = 0; i < 2; i++)
            {
                var c = StandInGame.Controller(i == 0);
                if (c != null) foreach (var b in _hands[i].Presses) SetButton(c, b, false);
                _hands[i].Presses.Clear();
            }
            Object.FlushDestroyed();
            if (SceneManager.PendingLoad != null) LoadOrWarn(mod, SceneManager.PendingLoad);
        }

        // This frame's input reaches the keyboard and the controllers.
        private static void ApplyInput()
        {
            foreach (var key in Keys) Keyboard.current?.Press(key);
            for (int i = 0; i < 2; i++)
            {
                var c = StandInGame.Controller(i == 0);
                if (c == null) continue;
                var h = _hands[i];
                if (h.Type.HasValue) c.ControllerType = h.Type.Value;
                if (h.Grip.HasValue)
                {
                    c.Grip = h.Grip.Value;
                    c.GripButtonState = Active(c.GripButtonState, h.Grip.Value >= ButtonThreshold);
                }
                if (h.Trigger.HasValue)
                {
                    c.Trigger = h.Trigger.Value;
                    c.TriggerButtonState = Active(c.TriggerButtonState, h.Trigger.Value >= ButtonThreshold);
                }
                foreach (var b in h.Presses) SetButton(c, b, true);
            }
        }

        private static void SetButton(HVRController c, string button, bool down)
        {
            switch (button)
            {
                case "primary": c.PrimaryButton = down; c.PrimaryButtonState = Active(c.PrimaryButtonState, down); break;
                case "secondary": c.SecondaryButton = down; c.SecondaryButtonState = Active(c.SecondaryButtonState, down); break;
                case "menu": c.MenuButton = down; c.MenuButtonState = Active(c.MenuButtonState, down); break;
                case "trackpad": c.TrackPadClicked = down; c.TrackpadButtonState = Active(c.TrackpadButtonState, down); break;
                case "stick": c.JoystickClicked = down; c.JoystickButtonState = Active(c.JoystickButtonState, down); break;
            }
        }

        private static HVRButtonState Active(HVRButtonState state, bool on)
        {
            state.Active = on;
            return state;
        }

        private static void RunFor(MelonMod mod, float seconds)
        {
            for (int n = Frames(seconds); n > 0; n--) Frame(mod);
        }

        private static int Frames(float seconds) => (int)Math.Round(seconds / FrameTime);

        public static void Run(MelonMod mod, TextReader commands, float extraSeconds)
        {
            string line;
            while ((line = commands.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w[0].ToLowerInvariant() == "quit") break;
                try { Command(mod, w); }
                catch (BadCommand e) { Console.WriteLine("? " + e.Message); }
                catch (Exception e) { Log.Error($"Exception in '{line}': {e}"); }
            }
            RunFor(mod, extraSeconds);
        }

        private static void Command(MelonMod mod, string[] w)
        {
            string cmd = w[0].ToLowerInvariant();
            switch (cmd)
            {
                case "key":
                    Need(w, 2, "key <Key>");
                    Keys.Add(Named<Key>(w[1], cmd));
                    Frame(mod);
                    break;
                case "press":
                {
                    Need(w, 3, "press <left|right> <primary|secondary|menu|trackpad|stick>");
                    bool left = Side(w[1], cmd);
                    string button = w[2].ToLowerInvariant();
                    if (!Buttons.Contains(button)) throw Bad(w[2], cmd);
                    _hands[left ? 0 : 1].Presses.Add(button);
                    Frame(mod);
                    break;
                }
                case "hold":
                {
                    Need(w, 4, "hold <left|right> <grip|trigger> <v>");
                    var h = _hands[Side(w[1], cmd) ? 0 : 1];
                    float v = Number(w[3], cmd);
                    if (v < 0f || v > 1f) throw Bad(w[3], cmd);
                    switch (w[2].ToLowerInvariant())
                    {
                        case "grip": h.Grip = v; break;
                        case "trigger": h.Trigger = v; break;
                        default: throw Bad(w[2], cmd);
                    }
                    break;
                }
                case "controller":
                    Need(w, 3, "controller <left|right> <type>");
                    _hands[Side(w[1], cmd) ? 0 : 1].Type = Named<HVRControllerType>(w[2], cmd);
                    break;
                case "drop":
                {
                    Need(w, 2, "drop <left|right>");
                    var hand = StandInGame.Hand(Side(w[1], cmd));
                    if (hand != null) hand.ForceRelease();
                    break;
                }
                case "grab":
                {
                    if (w.Length < 3) throw new BadCommand("usage: grab <left|right> <object>");
                    bool left = Side(w[1], cmd);
                    string name = string.Join(" ", w.Skip(2));
                    var target = FindGrabbable(name);
                    if (target == null) throw new BadCommand($"no object '{name}' with an HVRGrabbable to grab");
                    var hand = StandInGame.Hand(left);
                    if (hand == null || !hand.TryGrab(target, true))
                        Log.Warning($"The {w[1]} hand could not grab '{target.name}'");
                    break;
                }
                case "move":
                {
                    if (w.Length != 5 && w.Length != 6) throw new BadCommand("usage: move <left|right> <dx> <dy> <dz> [s]");
                    bool left = Side(w[1], cmd);
                    var offset = new Vector3(Number(w[2], cmd), Number(w[3], cmd), Number(w[4], cmd));
                    int n = w.Length == 6 ? Frames(NotNegative(w[5], cmd)) : 0;
                    if (n == 0) { Move(left, offset); break; }
                    for (int i = 0; i < n; i++)
                    {
                        Move(left, offset / n);
                        Frame(mod);
                    }
                    break;
                }
                case "clean":
                    Need(w, 1, "clean");
                    StandInGame.ClearAllPaint();
                    break;
                case "scene":
                {
                    if (w.Length < 2) throw new BadCommand("usage: scene <name>");
                    string name = string.Join(" ", w.Skip(1));
                    if (!LoadScene(mod, name)) throw new BadCommand($"unknown scene '{name}'");
                    break;
                }
                case "wait":
                    Need(w, 2, "wait <seconds>");
                    RunFor(mod, NotNegative(w[1], cmd));
                    break;
                default:
                    throw new BadCommand($"unknown command '{w[0]}'");
            }
        }

        private static void Move(bool left, Vector3 offset)
        {
            var tracker = StandInGame.Tracker(left);
            if (tracker == null) throw new BadCommand($"no {(left ? "left" : "right")} tracked controller in this scene");
            tracker.DevicePosition += offset;
        }

        // The live GameObject of that name, else the first whose name holds it, with a grabbable on, above or below it.
        private static HVRGrabbable FindGrabbable(string name)
        {
            var all = Resources.FindObjectsOfTypeAll<GameObject>().ToList();
            var named = all.Where(g => g.name == name)
                .Concat(all.Where(g => g.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
            foreach (var g in named)
            {
                var grabbable = g.GetComponentInParent<HVRGrabbable>();
                if (grabbable == null) grabbable = g.GetComponentInChildren<HVRGrabbable>(true);
                if (grabbable != null) return grabbable;
            }
            return null;
        }

        private static void Need(string[] w, int count, string usage)
        {
            if (w.Length != count) throw new BadCommand("usage: " + usage);
        }

        private static BadCommand Bad(string value, string cmd) => new BadCommand($"bad value '{value}' for {cmd}");

        private static bool Side(string word, string cmd)
        {
            switch (word.ToLowerInvariant())
            {
                case "left": return true;
                case "right": return false;
                default: throw Bad(word, cmd);
            }
        }

        private static float Number(string word, string cmd)
        {
            bool ok = float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v);
            return ok ? v : throw Bad(word, cmd);
        }

        private static float NotNegative(string word, string cmd)
        {
            float v = Number(word, cmd);
            if (v < 0f) throw Bad(word, cmd);
            return v;
        }

        // An enum value by its name, in any case (numbers are not names).
        private static T Named<T>(string word, string cmd) where T : struct, Enum
        {
            foreach (string name in Enum.GetNames(typeof(T)))
                if (string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) return Enum.Parse<T>(name);
            throw Bad(word, cmd);
        }
    }
}
