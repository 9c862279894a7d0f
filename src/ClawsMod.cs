/*
 * Pops and retracts claws on each hand under MelonLoader. On init it creates the preference
 * entries. On each scene load it clears the per-hand state and can schedule diagnostic dumps.
 * Every frame it finds the two hand grabbers, polls each hand's chosen button and keyboard key,
 * and toggles that hand's claws, while each physics step runs the sharpness and sever ticks. Both
 * Side objects are shared by all these paths, and scene load nulls their references so nothing
 * from the previous scene is kept. Environment variables switch on performance logging, a
 * controller-free automatic pop, and reflection dumps of buttons, input devices and melee weapon
 * data, all written to the Melon log.
 */
using System;
using HarmonyLib;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.Stabbing;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Shared;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(WolverineClaws.ClawsMod), "WolverineClaws", "1.0.0", "WolverineClaws")]

namespace WolverineClaws;

public partial class ClawsMod : MelonMod
{
    // hand input thresholds
    private const float GripThreshold = 0.6f;
    private const float TriggerThreshold = 0.6f;

    /// <summary>
    /// Per-hand state. The left/right flag picks the keyboard key, the fallback controller and the
    /// button label that Tick uses for this hand.
    /// </summary>
    private readonly Side _left = new(left: true);
    private readonly Side _right = new(left: false);
    /// <summary>
    /// Game time before which UpdateCore won't search for hands again; scene load sets it to zero
    /// so the search runs on the next frame.
    /// </summary>
    private float _nextHandSearch;
    /// <summary>
    /// Reset to null on every scene load, along with the hand state.
    /// </summary>
    private MeleeScriptableObject? _baseSo;

    // settings (filed under WolverineClaws in the melon preferences)
    private MelonPreferences_Category? _cat;
    /// <summary>
    /// Created in OnInitializeMelon; the null-forgiving reads elsewhere rely on that having run
    /// before any scene or update callback.
    /// </summary>
    private MelonPreferences_Entry<float>? _clawLength;
    private MelonPreferences_Entry<float>? _clawSpacing;
    private MelonPreferences_Entry<float>? _knuckleOffset;
    private MelonPreferences_Entry<float>? _clawYaw;
    private MelonPreferences_Entry<float>? _clawPitch;
    private MelonPreferences_Entry<float>? _clawSplay;
    private MelonPreferences_Entry<bool>? _requireFist;
    private MelonPreferences_Entry<bool>? _debugDump;
    private MelonPreferences_Entry<bool>? _inputDebug;
    private MelonPreferences_Entry<bool>? _anchorToKnuckles;
    /// <summary>
    /// Tick reads these every frame even before any hand is found, so claws can be toggled from the
    /// keyboard alone.
    /// </summary>
    private MelonPreferences_Entry<Key>? _keyLeft;
    private MelonPreferences_Entry<Key>? _keyRight;

    // PERF: WC_PERF=1 logs fps, frame and mod-update cost every 5s; WC_PERFONLY=1 just the fps
    private readonly bool _perfOnly = Environment.GetEnvironmentVariable("WC_PERFONLY") == "1";
    /// <summary>
    /// Read once when the mod object is built, so changing the variable needs a restart.
    /// </summary>
    private readonly bool _perf = Environment.GetEnvironmentVariable("WC_PERF") == "1";
    private readonly System.Diagnostics.Stopwatch _sw = new();
    /// <summary>
    /// Accumulators for the current five-second window, cleared after each PERF line.
    /// </summary>
    private double _perfModMs, _perfWorst;
    private int _perfFrames;
    private float _perfT;
    /// <summary>
    /// One count shared by both physics ticks; only the first five failures across the two are
    /// logged, later ones are swallowed.
    /// </summary>
    private int _tickWarnings;
    /// <summary>
    /// Total milliseconds spent in OnFixedUpdate and the number of steps, so the report can give an
    /// average per step.
    /// </summary>
    private double _perfFixedMs;
    private int _perfSteps;
    private readonly System.Diagnostics.Stopwatch _swFixed = new();

    // AUTOTEST: exercise the mod without VR controllers. WC_AUTOTEST=1 pops the claws once both hands are found,
    // after 8 seconds or the delay given in WC_POPDELAY.
    private readonly bool _autoTest = Environment.GetEnvironmentVariable("WC_AUTOTEST") == "1";
    /// <summary>
    /// Set after the automatic pop and never reset on scene load, so the autotest pops once per
    /// session.
    /// </summary>
    private bool _autoDone;
    /// <summary>
    /// Build scenes are listed and WC_SCENE is loaded only on the first scene load, so loading the
    /// target scene doesn't trigger another load.
    /// </summary>
    private bool _scenesListed;
    /// <summary>
    /// Zero means the pop is not yet scheduled; reset on each scene load.
    /// </summary>
    private float _autoAt;

    /// <summary>
    /// ButtonFor reads this value on every call rather than caching a parsed button.
    /// </summary>
    private MelonPreferences_Entry<string>? _clawButton;
    private const float KnuckleLift = -0.02f;
    private const float RootSink = 0.05f;
    // diagnostic toggles
    private readonly bool _noLock = Environment.GetEnvironmentVariable("WC_NOLOCK") == "1";
    private readonly bool _oldSharp = Environment.GetEnvironmentVariable("WC_OLDSHARP") == "1";
    private readonly bool _oldStab = Environment.GetEnvironmentVariable("WC_OLDSTAB") == "1";

    // PNG shots land in WC_SHOTDIR, or next to the melon config in UserData/WolverineClaws
    private static string ShotDir => Environment.GetEnvironmentVariable("WC_SHOTDIR")
        ?? System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "WolverineClaws");
    private bool _swingActive;

    private float _renderedWorstD, _renderedWorstA;
    private int _renderedSamples;

    // test modes, each switched on by its WC_* environment variable
    private readonly bool _photo = Environment.GetEnvironmentVariable("WC_PHOTO") == "1";
    private readonly bool _bloodTest = Environment.GetEnvironmentVariable("WC_BLOODTEST") == "1";
    /// <summary>
    /// Any value from 1 to 5 turns this on; anything else, "0" included, leaves it off.
    /// </summary>
    private readonly bool _driveTest = Environment.GetEnvironmentVariable("WC_DRIVETEST") is "1" or "2" or "3" or "4" or "5";
    private readonly bool _slashTest = Environment.GetEnvironmentVariable("WC_SLASHTEST") == "1";
    private readonly bool _hitTest = Environment.GetEnvironmentVariable("WC_HITTEST") == "1";
    private readonly bool _swingTest = Environment.GetEnvironmentVariable("WC_SWINGTEST") == "1";
    private int _shotW = 1280, _shotH = 960;

    // WC_BUTTONSCAN=1 lists every button-event and control behaviour in the scene with its persistent UnityEvent
    // listeners.
    private void ScanButtonEvents(string scene)
    {
        // The report is built up here and logged as one message at the end.
        var sb = new System.Text.StringBuilder("BUTTONSCAN " + scene + "\n");
        // FindObjectsOfTypeAll also returns inactive objects, which is why each entry prints its
        // activeInHierarchy flag.
        foreach (var mb in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
        {
            if (mb == null) continue;
            // The runtime's own class name is used, since the managed wrapper here is typed only
            // as MonoBehaviour.
            var cls = mb.GetIl2CppType().Name;
            // Keeps classes whose name contains ButtonEvent plus five fixed class names; every
            // other behaviour is skipped.
            if (!(cls.EndsWith("ButtonEvents") || cls.Contains("ButtonEvent") || cls == "TimeStopController"
                  || cls == "ForceGrabToggle" || cls == "NightLightToggle" || cls == "PlayerKickManager"
                  || cls == "HVRInputModule")) continue;
            string path = mb.gameObject.name;
            // Walks parents up to the root, so an object "Hand" under "Rig" under "Player" prints
            // as "Player/Rig/Hand".
            for (var t2 = mb.transform.parent; t2 != null; t2 = t2.parent) path = t2.name + "/" + path;
            sb.Append($"  {cls} on '{path}' (active={mb.gameObject.activeInHierarchy})\n");
            // listener fields are of a UnityEvent subtype; dump the persistent targets/methods
            foreach (var fi in mb.GetIl2CppType().GetFields(Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic | Il2CppSystem.Reflection.BindingFlags.Instance))
            {
                // One try per field, so a field that can't be read or cast is skipped silently and
                // the scan goes on.
                try
                {
                    // Cheap name filter before GetValue: only field types whose name contains
                    // "Event" are read.
                    if (!fi.FieldType.Name.Contains("Event")) continue;
                    // A null field value or one that isn't a UnityEventBase gives null here and is
                    // skipped.
                    var uev = fi.GetValue(mb)?.TryCast<UnityEngine.Events.UnityEventBase>();
                    if (uev == null) continue;
                    // Only persistent (serialized) listeners are counted; listeners added from
                    // code at run time don't show up.
                    int n = uev.GetPersistentEventCount();
                    for (int i = 0; i < n; i++)
                    {
                        var tgt = uev.GetPersistentTarget(i);
                        // One line per listener as field -> TargetType('objectName').Method, with
                        // "null" when the target is missing.
                        sb.Append($"      {fi.Name} -> {(tgt != null ? tgt.GetIl2CppType().Name + "('" + tgt.name + "')" : "null")}.{uev.GetPersistentMethodName(i)}\n");
                    }
                }
                catch { }
            }
        }
        LoggerInstance.Msg(sb.ToString());
    }

    // WC_INPUTMAP=1 lists every input device the input system knows with the path of each of its controls, so a
    // controller's buttons can be matched to the ClawButton setting.
    private void DumpInputMap()
    {
        var sb = new System.Text.StringBuilder("INPUTMAP\n");
        // Runs once from OnInitializeMelon, so only devices known to the input system at that
        // moment are listed.
        foreach (var d in InputSystem.devices)
        {
            sb.Append($"  {d.name} ({d.path})\n");
            // One line per control path, nested child controls included.
            foreach (var c in d.allControls) sb.Append($"      {c.path}\n");
        }
        LoggerInstance.Msg(sb.ToString());
    }

    // Dump the simple-valued public properties declared on an object's own type (optionally filtered by a name regex).
    private static string Props(object o, string? filter = null)
    {
        // Returning the text "null" lets callers concatenate the result without their own null
        // check.
        if (o == null) return "null";
        var sb = new System.Text.StringBuilder();
        // DeclaredOnly leaves out properties inherited from base types.
        foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
        {
            var pt = p.PropertyType;
            // Only primitives, enums, Vector2, Vector3 and strings are printed; any other property
            // type is skipped.
            if (!(pt.IsPrimitive || pt.IsEnum || pt == typeof(Vector2) || pt == typeof(Vector3) || pt == typeof(string))) continue;
            // The filter is a regular expression, so an unanchored pattern like "Threshold"
            // matches any property whose name contains it.
            if (filter != null && !System.Text.RegularExpressions.Regex.IsMatch(p.Name, filter)) continue;
            // A getter that throws just leaves that property out of the line.
            try { sb.Append($" {p.Name}={p.GetValue(o)}"); } catch { }
        }
        return sb.ToString();
    }

    // WC_SHARPDUMP=1: enumerate the real melee comparison data. Anything deriving from MeleeWeaponWrapper is an actual
    // weapon, so the claw is compared against its actual peers.
    private void DumpSharpness(string tag)
    {
        var sb = new System.Text.StringBuilder("SHARPDUMP " + tag + "\n");
        // Keyed by the scriptable object's native pointer, so weapons that share one melee SO are
        // reported once.
        var seen = new System.Collections.Generic.HashSet<nint>();
        foreach (var w in Resources.FindObjectsOfTypeAll<MeleeWeaponWrapper>())
        {
            if (w == null || w.meleeWeaponSO == null) continue;
            var so = w.meleeWeaponSO;
            // HashSet.Add returns false for an SO already seen; such a wrapper is skipped unless
            // its name contains "Wolverine", so those wrappers are always printed.
            if (!seen.Add(so.Pointer) && !w.name.Contains("Wolverine")) continue;
            sb.Append($"== {w.name} (SO '{so.name}' type={so.meleeWeaponType})\n");
            sb.Append("   SO:" + Props(so) + "\n");
            // A count of -1 marks a null array, to tell it apart from an empty one.
            sb.Append("   wrapper:" + Props(w) + $" slashLines={(w.slashLines != null ? w.slashLines.Length : -1)} bladeColliders={(w.bladeColliders != null ? w.bladeColliders.Length : -1)}\n");
            var sharp = w.GetComponent<SharpWeaponManager>();
            if (sharp != null)
            {
                // Each alternative in the pattern matches as a substring, so e.g. canSlash,
                // isSlash and any name containing Threshold all pass.
                sb.Append("   SharpWeaponManager:" + Props(sharp, "Required|Threshold|canSlash|isSlash|isStab|AngleRange|slashDistance|Multiplier|flat|canRunThrough|tipAndBottom") + "\n");
                var sd = sharp.slashingSharpnessData;
                if (sd != null) sb.Append("   sharpnessData '" + sd.name + "':" + Props(sd) + "\n");
                else sb.Append("   sharpnessData: null\n");
            }
            var slicer = w.GetComponent<SlicerWeaponController>();
            if (slicer != null) sb.Append("   SlicerWeaponController:" + Props(slicer, "Threshold|Power|ignore|check") + "\n");
            // structural dump for the weapons we care about (colliders + their tags = the blade triggers)
            if (w.name.Contains("Wolverine") || w.name.Contains("Lightsaber") || w.name.Contains("Knife (Unsocketed"))
            {
                var types = new System.Collections.Generic.SortedSet<string>();
                // SortedSet keeps each component type name once, in order, however many instances
                // the hierarchy holds.
                foreach (var c in w.GetComponentsInChildren<Component>(true)) if (c != null) types.Add(c.GetIl2CppType().Name);
                sb.Append("   components: " + string.Join(" ", types) + "\n");
                // Passing true includes colliders on inactive children.
                foreach (var c in w.GetComponentsInChildren<Collider>(true))
                    sb.Append($"      collider '{c.name}' {c.GetIl2CppType().Name} trigger={c.isTrigger} tag={c.tag} modifiable={c.hasModifiableContacts} enabled={c.enabled}\n");
                if (w.stabbingColliders != null) foreach (var c in w.stabbingColliders) if (c != null) sb.Append($"      stabbingCollider '{c.name}'\n");
                if (w.bladeColliders != null) foreach (var c in w.bladeColliders) if (c != null) sb.Append($"      bladeCollider '{c.name}'\n");
                if (w.slashLines != null) foreach (var l in w.slashLines)
                    if (l != null) sb.Append($"      slashLine bottom='{l.slashBottom?.name}' top='{l.slashTop?.name}' fwd='{l.slashForward?.name}' allowed={(l.allowedColliders != null ? l.allowedColliders.Length : -1)} len={(l.slashBottom != null && l.slashTop != null ? Vector3.Distance(l.slashBottom.position, l.slashTop.position) : 0):F3}\n");
                var joints = w.GetComponents<ConfigurableJoint>();
                sb.Append($"      configurable joints on root: {joints.Length}\n");
                foreach (var st in w.GetComponentsInChildren<HVRStabber>(true))
                {
                    // Anchored with ^ and $, so only these exact property names match, unlike the
                    // substring filters above.
                    sb.Append($"   HVRStabber on '{st.name}':" + Props(st, "^(StabAnything|IgnoreVelocityCheck|ProjectionDistance|ProjectionAngle|IsDualStabber|CanRunThrough|ContactOffset|Length)$")
                        + $" stabColliders={(st.StabbingColliders != null ? st.StabbingColliders.Length : -1)} tip={(st.Tip != null ? st.Tip.name : "-")} base={(st.Base != null ? st.Base.name : "-")}\n");
                    if (st.Settings != null) sb.Append("      Settings '" + st.Settings.name + "':" + Props(st.Settings) + "\n");
                    if (st.FallbackSettings != null) sb.Append("      Fallback '" + st.FallbackSettings.name + "':" + Props(st.FallbackSettings) + "\n");
                }
            }
        }
        // the stabbable side: the first few stabbable settings in the scene
        int shown = 0;
        // At most four stabbables are shown; ones without settings are skipped and don't count
        // toward the four.
        foreach (var sbl in Resources.FindObjectsOfTypeAll<HVRStabbable>())
        {
            if (sbl == null || sbl.Settings == null || shown >= 4) continue;
            sb.Append($"== HVRStabbable '{sbl.name}' settings '{sbl.Settings.name}':" + Props(sbl.Settings) + "\n");
            shown++;
        }
        LoggerInstance.Msg(sb.ToString());
    }

    private System.Collections.IEnumerator ScanLater(string scene)
    {
        // Time.time is game time and advances one frame per yield, so this waits three seconds
        // after the load.
        float until = Time.time + 3f; // let the scene finish instantiating
        while (Time.time < until) yield return null;
        // The variable is read here, when the coroutine runs, not cached.
        if (Environment.GetEnvironmentVariable("WC_BUTTONSCAN") == "1")
        {
            // Each dump has its own try, so a failure is logged as a warning and the coroutine
            // carries on.
            try { ScanButtonEvents(scene); } catch (Exception e) { LoggerInstance.Warning("BUTTONSCAN: " + e.Message); }
        }
        if (Environment.GetEnvironmentVariable("WC_SHARPDUMP") == "1")
        {
            try { DumpSharpness(scene); } catch (Exception e) { LoggerInstance.Warning("SHARPDUMP: " + e.Message); }
            // Gives a second dump of the same scene, tagged "(after claws)", 17 seconds after the
            // load.
            until = Time.time + 14f; // by 17s the autotest claws are out
            while (Time.time < until) yield return null;
            try { DumpSharpness(scene + " (after claws)"); } catch (Exception e) { LoggerInstance.Warning("SHARPDUMP: " + e.Message); }
        }
    }

    public override void OnInitializeMelon()
    {
        // Done before the settings exist; it depends only on the input system.
        if (Environment.GetEnvironmentVariable("WC_INPUTMAP") == "1")
        {
            try { DumpInputMap(); } catch (Exception e) { LoggerInstance.Error("INPUTMAP: " + e); }
        }

        // MelonPreferences keeps values already stored for these keys, so the defaults below apply
        // only when a key is new.
        _cat = MelonPreferences.CreateCategory("WolverineClaws");
        _clawLength = _cat.CreateEntry("ClawLength", 0.30f, description: "Blade length in metres");
        _clawSpacing = _cat.CreateEntry("ClawSpacing", 0.022f, description: "Gap between the three claws (along the knuckles)");
        _knuckleOffset = _cat.CreateEntry("KnuckleOffset", 0.035f, description: "How far in front of the grip the claws start");
        _clawYaw = _cat.CreateEntry("ClawYaw", 0f, description: "Rotate claws around the grip axis (try 90/180/270 if they point the wrong way)");
        _clawPitch = _cat.CreateEntry("ClawPitch", 0f, description: "Tilt claws up/down");
        _clawSplay = _cat.CreateEntry("ClawSplay", 2.5f, description: "How much the outer claws fan out, in degrees");
        // The entry is still created so existing configs keep the key; nothing reads its value.
        _requireFist = _cat.CreateEntry("RequireFist", false, description: "(unused) old fist+trigger control");
        _debugDump = _cat.CreateEntry("DebugDump", false, description: "Log the built claw hierarchy");
        _anchorToKnuckles = _cat.CreateEntry("AnchorToKnuckles", true,
            description: "Place claws between the knuckles of your actual hand (any hand size). Off = fixed placement using KnuckleOffset/ClawYaw/ClawPitch");
        _inputDebug = _cat.CreateEntry("InputDebug", false, description: "Log each B/Y press (to troubleshoot controls)");
        // BY = B on the right hand, Y on the left. Menu = the system/Vive menu button.
        // KeyboardOnly = no hand binding. "Auto" picks Menu on Vive, trackpad click on WMR.
        _clawButton = _cat.CreateEntry("ClawButton", "Auto",
            description: "Button that pops the claws: Auto (B/Y; Menu on Vive wands; touchpad click on original WMR), BY, AX, Menu, Trackpad, StickClick, FistTrigger (squeeze grip on an empty hand + pull trigger) or KeyboardOnly");
        _keyLeft = _cat.CreateEntry("KeyLeft", Key.F7, description: "Keyboard toggle for left claws (testing)");
        _keyRight = _cat.CreateEntry("KeyRight", Key.F8, description: "Keyboard toggle for right claws (testing)");
        LoggerInstance.Msg("SNIKT. Tap B (right hand) or Y (left hand) with an empty hand to pop the claws; tap again to retract. " +
                           "Vive wands: Menu; original WMR: touchpad click. ClawButton = " + _clawButton.Value);
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // In perf-only mode the preparation is skipped, just as OnUpdate skips the mod's own
        // update.
        if (_perfOnly) return;
        // Runs outside the try; in the try block a failing call skips the ones after it and logs
        // one warning.
        ClawVisuals.OnSceneChanged();
        try
        {
            ClawVisuals.GetMaterial(LoggerInstance); // build the shared texture now so the first pop doesn't stutter
            ClawVisuals.ClawMesh(_clawLength!.Value);
            // With the default length of 0.30 m this builds a 0.282 m mesh.
            ClawVisuals.ClawMesh(_clawLength.Value * 0.94f); // the sever twin, so its first cut doesn't build a mesh mid-slash
        }
        catch (Exception e) { LoggerInstance.Warning("Texture generation failed: " + e.Message); }
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        ClawSever.ForgetColliders(); // drop colliders remembered from the previous scene
        // Drops references into the previous scene; because _nextHandSearch is zero, FindHands
        // runs on the next update.
        _left.Hand = _right.Hand = null;
        _left.Claws = _right.Claws = null;
        _left.Grabbable = _right.Grabbable = null;
        _left.Anchored = _right.Anchored = false;
        _baseSo = null;
        _nextHandSearch = 0;
        // Re-arms the autotest delay for the new scene; _autoDone still blocks a second pop.
        _autoAt = 0;
        LoggerInstance.Msg("Scene: " + sceneName);
        // Checked on every load, so each scene gets its own delayed scan.
        if (Environment.GetEnvironmentVariable("WC_BUTTONSCAN") == "1" || Environment.GetEnvironmentVariable("WC_SHARPDUMP") == "1")
            MelonCoroutines.Start(ScanLater(sceneName));
        if (_autoTest && !_scenesListed)
        {
            _scenesListed = true;
            int n = SceneManager.sceneCountInBuildSettings;
            for (int i = 0; i < n; i++) LoggerInstance.Msg($"  build scene {i}: {SceneUtility.GetScenePathByBuildIndex(i)}");
            var target = Environment.GetEnvironmentVariable("WC_SCENE");
            // LoadLater passes the value to SceneManager.LoadScene, which accepts a scene name or
            // a path as listed above.
            if (!string.IsNullOrEmpty(target)) MelonCoroutines.Start(LoadLater(target));
        }
    }

    public override void OnFixedUpdate()
    {
        if (_perf) { _swFixed.Restart(); _perfSteps++; }
        // Each tick has its own try, so a failure in the sharpness tick doesn't stop the sever
        // tick.
        try { ClawSharpness.Tick(); } catch (Exception e) { if (_tickWarnings++ < 5) LoggerInstance.Warning("Pass-through tick: " + e.Message); }
        try { ClawSever.Tick(); } catch (Exception e) { if (_tickWarnings++ < 5) LoggerInstance.Warning("Sever tick: " + e.Message); }
        // Measured after both ticks, so the time includes any warning logging.
        if (_perf) _perfFixedMs += _swFixed.Elapsed.TotalMilliseconds;
    }

    public override void OnUpdate()
    {
        // Fast path when neither performance variable is set.
        if (!_perf && !_perfOnly) { UpdateCore(); return; }
        // When both variables are set, perf-only mode wins and the mod's update never runs.
        if (_perfOnly)
        {
            // frame time only; the mod's own update is skipped
            float dtA = Time.unscaledDeltaTime;
            _perfFrames++; _perfT += dtA;
            _perfWorst = Math.Max(_perfWorst, dtA * 1000.0);
            // The window closes after five seconds of unscaled time; for example 450 frames in 5.0
            // s reports 90.0 fps.
            if (_perfT >= 5.0f)
            {
                LoggerInstance.Msg($"PERFONLY {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}: {_perfFrames / _perfT:F1} fps, worst {_perfWorst:F1} ms");
                _perfFrames = 0; _perfT = 0; _perfWorst = 0;
            }
            return;
        }
        // The stopwatch wraps only UpdateCore, so the mod cost leaves out the rest of the frame.
        _sw.Restart();
        UpdateCore();
        _perfModMs += _sw.Elapsed.TotalMilliseconds;
        float dt = Time.unscaledDeltaTime;
        _perfFrames++; _perfT += dt;
        _perfWorst = Math.Max(_perfWorst, dt * 1000.0);
        if (_perfT >= 5.0f)
        {
            // Milliseconds per frame times 1000 gives microseconds, e.g. 0.15 ms average prints
            // 150.0 us; the physics average prints 0 when no step ran.
            LoggerInstance.Msg($"PERF {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}: {_perfFrames / _perfT:F1} fps, worst {_perfWorst:F1} ms, mod {_perfModMs / _perfFrames * 1000.0:F1} us/frame + {(_perfSteps > 0 ? _perfFixedMs / _perfSteps * 1000.0 : 0):F1} us/physics step, claws L={_left.Claws != null} R={_right.Claws != null}");
            _perfFrames = 0; _perfT = 0; _perfWorst = 0; _perfModMs = 0; _perfFixedMs = 0; _perfSteps = 0;
        }
    }

    private void UpdateCore()
    {
        // Searches only while a hand is missing, and at most once every two seconds of game time.
        if (Time.time >= _nextHandSearch && (_left.Hand == null || _right.Hand == null))
        {
            _nextHandSearch = Time.time + 2f;
            FindHands();
        }

        // Both sides tick every frame even with no hand found, so the keyboard toggle still works.
        Tick(_left);
        Tick(_right);

        // The autotest waits for both hands and a ModLoaderMelee instance to exist.
        if (_autoTest && !_autoDone && _left.Hand != null && _right.Hand != null && ModLoaderMelee.instanceOfThis != null)
        {
            // The first qualifying frame only schedules the pop and returns; WC_POPDELAY=3 pops
            // three seconds later, and a missing or unparsable value gives eight.
            if (_autoAt == 0) { _autoAt = Time.time + (float.TryParse(Environment.GetEnvironmentVariable("WC_POPDELAY"), out var d) ? d : 8f); return; }
            if (Time.time >= _autoAt)
            {
                _autoDone = true;
                LoggerInstance.Msg("AUTOTEST pop");
                // the test modes pop only the right claws
                if (!_photo && !_bloodTest && !_hitTest && !_swingTest && !_slashTest && !_driveTest) Pop(_left);
                Pop(_right);
            }
        }
    }

    private System.Collections.IEnumerator LoadLater(string scene)
    {
        // Game-time wait, advancing one frame per yield.
        float until = Time.time + 6f; // let the boot scenes settle first
        while (Time.time < until) yield return null;
        LoggerInstance.Msg("AUTOTEST loading " + scene);
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
    }

    private void FindHands()
    {
        // The search never clears a hand already found; if several active grabbers share a side,
        // the last one returned wins, and with SortMode.None that order is unspecified.
        foreach (var hand in UnityEngine.Object.FindObjectsByType<HVRHandGrabber>(FindObjectsSortMode.None))
        {
            if (hand == null || !hand.gameObject.activeInHierarchy) continue;
            // Any grabber that isn't flagged left is taken as the right hand.
            if (hand.IsLeftHand) _left.Hand = hand;
            else _right.Hand = hand;
        }
        if (_autoTest) LoggerInstance.Msg($"hands L={_left.Hand != null} R={_right.Hand != null} loader={ModLoaderMelee.instanceOfThis != null}");
    }

    private void Tick(Side s)
    {
        // Retracts as soon as the hand holds anything other than the claw grabbable, including
        // when GrabbedTarget is null after letting go.
        if (s.Claws != null && s.Hand != null && s.Grabbable != null && s.Hand.GrabbedTarget != s.Grabbable)
            Retract(s);

        var kb = Keyboard.current;
        // Needs a current keyboard; without one only the controller button can toggle.
        bool keyPressed = kb != null &&
            kb[s.Left ? _keyLeft!.Value : _keyRight!.Value].wasPressedThisFrame;

        if (s.Hand != null)
        {
            // Prefers the grabber's own controller, then falls back to the input manager's
            // controller for this side.
            var ctrl = s.Hand.Controller;
            if (ctrl == null)
            {
                var input = HVRInputManager.Instance;
                if (input != null) ctrl = s.Left ? input.LeftController : input.RightController;
            }

            if (ctrl != null)
            {
                // Which button pops the claws (B/Y by default; ClawButton in preferences picks another).
                bool pressed = ClawButtonDown(s, ctrl);
                // Edge detection: only a change from released to pressed counts, so holding the
                // button toggles once.
                if (pressed && !s.PrevTrigger)
                {
                    // Folded into the key flag, so a key and a button pressed in the same frame
                    // still toggle only once.
                    keyPressed = true;
                    if (_inputDebug!.Value) LoggerInstance.Msg(Name(s) + " " + ButtonLabel(s.Button, s.Left) + " pressed");
                }
                s.PrevTrigger = pressed;
            }
        }

        // With a press, claws that are out retract and absent claws pop.
        if (!keyPressed) return;
        if (s.Claws != null) Retract(s);
        else Pop(s);
    }

    private ClawBtn ButtonFor(HVRController c)
    {
        // A missing setting counts as Auto; surrounding spaces are ignored.
        var name = (_clawButton?.Value ?? "Auto").Trim();
        // Matching ignores case, so "menu" selects Menu; numeric text also parses as an enum
        // value.
        if (!name.Equals("Auto", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<ClawBtn>(name, true, out var b)) return b;
        // Auto: the original WMR controller uses its touchpad click, the Vive wand (no B/Y) its menu button.
        if (c.ControllerType == HVRControllerType.WMR) return ClawBtn.Trackpad;
        if (c.ControllerType == HVRControllerType.Vive) return ClawBtn.Menu;
        // Any other controller type, unknown ones included, uses B/Y.
        return ClawBtn.BY;
    }

    /// <summary>
    /// A negative value is clamped to 0 before the switch; any value not listed here, out-of-range
    /// numbers included, reads "keyboard only".
    /// </summary>
    private static string ButtonLabel(int b, bool left) => (ClawBtn)Math.Max(b, 0) switch
    {
        ClawBtn.BY => left ? "Y" : "B",
        ClawBtn.AX => left ? "X" : "A",
        ClawBtn.Menu => "Menu",
        ClawBtn.Trackpad => "trackpad click",
        ClawBtn.StickClick => "stick click",
        ClawBtn.FistTrigger => "fist + trigger",
        _ => "keyboard only"
    };
}
