/*
 * Runs three in-game test routines for the claws, each as an enumerator object that a coroutine
 * runner advances one yield at a time. The drive test moves a ragdoll part in front of the
 * knuckles and pushes the tracked controller through it. The swing test shakes the controller and
 * measures how far blade 1 drifts from its knuckle. The icon test renders the claws and hand from
 * fixed angles, before and after painting blood on the blades. Each run class wraps a private
 * Steps iterator, and helpers take small structs by ref so running maxima and geometry persist
 * between frames. The controller-moving tests disable the controller's pose and tracking
 * behaviours, then re-enable the same ones when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core.HandPoser;

namespace WolverineClaws;

public partial class ClawsMod : MelonMod
{
    // Drive test: moves a ragdoll's body part in front of the knuckles, then pushes the
    // tracked controller through it (stab, slash or both) and reports what the game cut.
    private sealed partial class DriveTestRun : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Inner iterator holding the test sequence; null until the first MoveNext.
        /// </summary>
        IEnumerator<object> _steps;

        /// <summary>
        /// The first call with _state 0 sets _state to -1 and builds Steps, so a run constructed
        /// with any other state yields nothing; later calls advance Steps and copy its Current,
        /// returning false once it ends.
        /// </summary>
        bool IEnumerator.MoveNext() {
            if (_steps == null) {
                if (_state != 0) return false;
                _state = -1;
                _steps = Steps();
            }
            if (!_steps.MoveNext()) return false;
            _current = _steps.Current;
            return true;
        }

        IEnumerator<object> Steps() {
            // The geometry struct carries its own mod reference because TipDepth and SlashSnapshot
            // receive it by ref every frame.
            _drive.mod = mod;
            mod.ListBodies();
            // The three toggles are captured once so every DRIVE log line can be matched to the
            // configuration it ran under.
            _tag = $"stabfix={!mod._oldStab} sharp={(ClawSharpness.Disabled ? "old" : "new")} lock={!mod._noLock}";
            // Without a knuckle frame nothing can be aimed, so the test ends before touching any
            // body or controller.
            if (!mod.MeasureKnuckles(s, out _anchor, false)) {
                mod.LoggerInstance.Msg("DRIVE no hand");
                yield break;
            }
            SliceableBodyPart target = null;
            _body = null;
            // The part name is compared with the lowercased object name, so a WC_DRIVEPART value
            // with capitals never matches.
            string partName = Environment.GetEnvironmentVariable("WC_DRIVEPART") ?? "middlechest";
            // Active StickHealth objects are scanned in scene order, and the first one whose
            // children contain the named part wins.
            foreach (StickHealth health in UnityEngine.Object.FindObjectsByType<StickHealth>(FindObjectsSortMode.None)) {
                if (health == null || !health.gameObject.activeInHierarchy) continue;
                foreach (SliceableBodyPart part in health.GetComponentsInChildren<SliceableBodyPart>()) {
                    if (part.name.ToLower() == partName) {
                        target = part;
                        break;
                    }
                }
                if (target != null) {
                    Transform ht = health.transform;
                    // The grandparent of the StickHealth transform is treated as the body root
                    // when it exists; that root is what gets moved and counted.
                    _body = ht.parent != null && ht.parent.parent != null ? ht.parent.parent : ht;
                    break;
                }
            }
            if (target == null) {
                mod.LoggerInstance.Msg("DRIVE no target");
                yield break;
            }
            _drive.col = target.GetComponentInChildren<Collider>();
            _kinematic = 0;
            _rigidbodies = 0;
            foreach (Rigidbody rb in _body.GetComponentsInChildren<Rigidbody>()) {
                _rigidbodies++;
                if (rb.isKinematic) _kinematic++;
            }
            _joints = _body.GetComponentsInChildren<UnityEngine.Joint>().Length;
            _drive.dir = _anchor.Dir;
            // "stab" runs only the stab and "slash" only the slash; any other value, including the
            // default "both", runs the stab and then the slash.
            _mode = Environment.GetEnvironmentVariable("WC_DRIVEMODE") ?? "both";
            Vector3 bodyPos = _body.position;
            // The part is centred 0.4 m ahead of the knuckles for a stab, or 0.2 m ahead when only
            // slashing.
            Vector3 aim = _anchor.Centre + _drive.dir * (_mode == "slash" ? 0.2f : 0.4f);
            // The whole body is shifted by the gap between the aim point and the part's bounds
            // centre; e.g. aim (0,1,1) and centre (2,1,1) move the body by (-2,0,0).
            _body.position = bodyPos + (aim - _drive.col.bounds.center);
            // Pushes the moved transforms into physics so bounds and raycasts see the new place
            // before the next simulation step.
            Physics.SyncTransforms();
            _waitUntil = Time.time + 0.3f;
            while (Time.time < _waitUntil) yield return null;

            // The knuckles are measured again after the 0.3 s settle, since the hand may have
            // moved meanwhile.
            if (!mod.MeasureKnuckles(s, out _anchor, false)) yield break;
            _drive.dir = _anchor.Dir;
            // The ray starts 0.2 m behind the knuckle centre and reaches 2 m along the drive, so
            // it finds the part's near face even when the knuckles are slightly inside it; entryT
            // is that face's position along the drive axis.
            _drive.hasEntry = _drive.col.Raycast(new Ray(_anchor.Centre - _drive.dir * 0.2f, _drive.dir), out RaycastHit hit, 2f);
            _drive.entryT = _drive.hasEntry ? Vector3.Dot(hit.point, _drive.dir) : float.NaN;
            // Surface gap in cm is (entryT - centre·dir) × 100; e.g. entryT 1.35 and centre·dir
            // 1.00 give "35 cm".
            string surface = _drive.hasEntry
                ? ((_drive.entryT - Vector3.Dot(_anchor.Centre, _drive.dir)) * 100f).ToString("F0") + " cm"
                : "?";
            mod.LoggerInstance.Msg($"DRIVE body '{_body.name}' rbs={_rigidbodies} kinematic={_kinematic} joints={_joints}; chest surface {surface} in front of the knuckles; {_tag}");

            _controller = s.Hand.TrackedController;
            _paused = new List<Behaviour>();
            // Enabled controller behaviours whose IL2CPP type name contains Pose or Track are
            // switched off so they stop overwriting the position set here; only these are listed,
            // so only these get re-enabled.
            foreach (Behaviour w in _controller.GetComponents<Behaviour>()) {
                string typeName = w.GetIl2CppType().Name;
                if (w.enabled && (typeName.Contains("Pose") || typeName.Contains("Track"))) {
                    w.enabled = false;
                    _paused.Add(w);
                }
            }
            _startPos = _controller.position;
            _startRot = _controller.rotation;
            _drive.b1 = obj.transform.Find("Colliders/Blade1");
            _sharp = obj.GetComponent<SharpWeaponManager>();
            _drive.L = mod._clawLength.Value;
            _phaseStart = 0f;

            if (_mode != "slash") {
                // Counters are cleared so the stab log counts only this phase's cut events.
                ClawSharpness.ResetCounters();
                _deepestTip = -999f;
                _maxJoints = 0;
                _phaseStart = Time.time;
                // For 0.85 s the push ramps from 0 to 1 over the first 0.25 s and then holds,
                // moving the controller up to 0.5 m along the drive; e.g. at 0.1 s push is 0.4, a
                // 0.2 m offset.
                while (Time.time - _phaseStart < 0.85f) {
                    float push = Mathf.Clamp01((Time.time - _phaseStart) / 0.25f);
                    _controller.position = _startPos + _drive.dir * (0.5f * push);
                    _controller.rotation = _startRot;
                    // TipDepth returns -999 without an entry point, which matches the starting
                    // value, so the log shows -999 when no surface was found.
                    _deepestTip = Mathf.Max(_deepestTip, mod.TipDepth(ref _drive));
                    // The largest slashInfos count seen is reported as the number of active cut
                    // joints.
                    if (_sharp != null && _sharp.slashInfos is not null) {
                        _maxJoints = Math.Max(_maxJoints, _sharp.slashInfos.Count);
                    }
                    yield return null;
                }
                mod.LoggerInstance.Msg($"DRIVE STAB: deepest tip {_deepestTip:F1} cm past the chest surface, active cut joints max={_maxJoints}, game cut events slashes={ClawSharpness.Slashes} slices={ClawSharpness.Slices}, lock skipped {s.SkippedInCut} corrections in the cut; {_tag}");
                // Shot size is set on the mod before Shot reads it.
                mod._shotW = 1280;
                mod._shotH = 960;
                mod.Shot(_anchor.Centre + _drive.dir * 0.3f + _anchor.Axis * 0.6f + Vector3.up * 0.2f, _anchor.Centre + _drive.dir * 0.35f,
                    ClawsMod.ShotDir + "\\drive_stab_" + (mod._oldStab ? "old" : "new") + ".png", Vector3.up, 50f);
                _phaseStart = Time.time;
                while (Time.time - _phaseStart < 0.4f) {
                    // Over 0.3 s the forward offset falls from 0.5 m to 0, minus a constant 0.1 m,
                    // so the controller ends 0.1 m behind its start and holds there for the rest
                    // of the 0.4 s.
                    _controller.position = _startPos + _drive.dir * (0.5f * (1f - Mathf.Clamp01((Time.time - _phaseStart) / 0.3f))) - _drive.dir * 0.1f;
                    yield return null;
                }
            }

            // Stab-only mode restores the controller pose and the paused behaviours here, since
            // the slash phase that normally does so is skipped.
            if (_mode == "stab") {
                _controller.position = _startPos;
                _controller.rotation = _startRot;
                foreach (Behaviour paused in _paused) {
                    if (paused != null) paused.enabled = true;
                }
                mod.LoggerInstance.Msg("DRIVE test done");
                yield break;
            }

            ClawSharpness.ResetCounters();
            // The slash runs against the hand's dorsal vector.
            _slashDir = -_anchor.Dorsal;
            // The slash begins 0.35 m back along the slash direction, and 0.25 m forward along the
            // drive when the stab ran first.
            _slashStart = _startPos + (_mode == "slash" ? Vector3.zero : _drive.dir * 0.25f) - _slashDir * 0.35f;
            _phaseStart = Time.time;
            while (Time.time - _phaseStart < 0.25f) {
                // Vector3.Lerp clamps its factor, so the controller stops at the slash start once
                // 0.25 s have passed.
                _controller.position = Vector3.Lerp(_startPos, _slashStart, (Time.time - _phaseStart) / 0.25f);
                yield return null;
            }
            // Horizontal sideways axis used by SlashSnapshot to place its camera beside the
            // target.
            _drive.side = Vector3.Cross(_drive.dir, Vector3.up).normalized;
            mod.SlashSnapshot("slash0_before", ref _drive);
            _phaseStart = Time.time;
            _midShot = false;
            // The sweep covers 0.7 m in 0.22 s and then holds until 0.6 s; the mid snapshot fires
            // once, on the first frame at or past half the sweep.
            while (Time.time - _phaseStart < 0.6f) {
                float sweep = Mathf.Clamp01((Time.time - _phaseStart) / 0.22f);
                _controller.position = _slashStart + _slashDir * (0.7f * sweep);
                if (!_midShot && sweep >= 0.5f) {
                    _midShot = true;
                    mod.SlashSnapshot("slash1_mid", ref _drive);
                }
                yield return null;
            }
            mod.SlashSnapshot("slash2_after", ref _drive);
            // Joint count after the slash, or -1 if the body is gone, for comparison with the
            // count taken before the stab.
            int jointsAfter = _body != null ? _body.GetComponentsInChildren<UnityEngine.Joint>().Length : -1;
            mod.LoggerInstance.Msg($"DRIVE SLASH: game cut events slashes={ClawSharpness.Slashes} slices={ClawSharpness.Slices}, body joints {_joints} -> {jointsAfter}, parts softened {ClawSharpness.SoftenedCount}; {_tag}");
            mod.Shot(_anchor.Centre + _drive.dir * 0.3f + _anchor.Axis * 0.6f + Vector3.up * 0.2f, _anchor.Centre + _drive.dir * 0.35f,
                ClawsMod.ShotDir + "\\drive_slash_" + (mod._oldStab ? "old" : "new") + ".png", Vector3.up, 50f);
            _controller.position = _startPos;
            _controller.rotation = _startRot;
            foreach (Behaviour paused in _paused) {
                if (paused != null) paused.enabled = true;
            }
            mod.LoggerInstance.Msg("DRIVE test done");
        }

        object IEnumerator<object>.Current => _current;

        void IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => _current;
    }

    private sealed partial class DriveTestRun
    {
        /// <summary>
        /// 0 until the first MoveNext, then -1.
        /// </summary>
        int _state;
        object _current;
        public ClawsMod mod;
        /// <summary>
        /// Shared with TipDepth and SlashSnapshot by ref; hasEntry and entryT are set once after
        /// the settle.
        /// </summary>
        DriveGeometry _drive;
        string _tag;
        ClawAnchor _anchor;
        Transform _body;
        int _kinematic;
        int _rigidbodies;
        int _joints;
        string _mode;
        float _waitUntil;
        Transform _controller;
        List<Behaviour> _paused;
        Vector3 _startPos;
        Quaternion _startRot;
        SharpWeaponManager _sharp;
        float _phaseStart;
        Vector3 _slashDir;
        Vector3 _slashStart;
        bool _midShot;
        /// <summary>
        /// Starts at -999, the same value TipDepth returns without a surface.
        /// </summary>
        float _deepestTip;
        int _maxJoints;
        public Side s;
        public GameObject obj;

        public DriveTestRun(int state) {
            _state = state;
        }

        /// <summary>
        /// Nothing to release here, so disposing neither stops the steps nor restores the
        /// controller.
        /// </summary>
        void IDisposable.Dispose() {
        }
    }

    /// <summary>
    /// Built with state 0 so the first MoveNext starts the steps; the initializer sets mod, s and
    /// obj before Steps reads them.
    /// </summary>
    private IEnumerator DriveTest(Side s, GameObject obj) => new DriveTestRun(0) { mod = this, s = s, obj = obj };

    private IEnumerator SwingTest(Side s, GameObject obj) => new SwingTestRun(0) { mod = this, s = s, obj = obj };

    private IEnumerator IconShots(Side s, GameObject obj) => new IconShotsRun(0) { mod = this, s = s, obj = obj };

    // How far the middle blade's tip is past the chest surface along the drive, in cm; -999 with no surface.
    private float TipDepth(ref DriveGeometry d) {
        if (!d.hasEntry || d.b1 == null) return -999f;
        // The blade tip comes from TipLocal(L) in Blade1's space and is projected onto the drive
        // axis, then entryT is subtracted; e.g. 1.42 - 1.35 = 0.07 gives 7 cm past the surface,
        // and negative values mean short of it.
        return (Vector3.Dot(d.b1.TransformPoint(ClawVisuals.TipLocal(d.L)), d.dir) - d.entryT) * 100f;
    }

    // A slash snapshot: where the middle blade's tip is against the target, and a shot of it from the side.
    private void SlashSnapshot(string tag, ref DriveGeometry d) {
        // Without the blade or the collider there is nothing to measure, so neither a log line nor
        // a shot is made.
        if (d.b1 == null || d.col == null) return;
        Vector3 tip = d.b1.TransformPoint(ClawVisuals.TipLocal(d.L));
        Bounds b = d.col.bounds;
        // Inside means inside the collider's axis-aligned bounds, not its actual shape.
        LoggerInstance.Msg($"DRIVE {tag}: tip {(b.Contains(tip) ? "inside" : "outside")} '{d.col.name}', {Vector3.Distance(tip, b.center) * 100f:F1} cm from its centre");
        // The camera sits 0.6 m to the side and 0.1 m up, looking at the bounds centre.
        Shot(b.center + d.side * 0.6f + Vector3.up * 0.1f, b.center, ShotDir + "\\drive_" + tag + ".png", Vector3.up, 50f);
    }

    // A swing sample: how far blade 1 sits from its knuckle base and direction, as SampleRendered measures.
    private void SwingSample(string label, float t, ref SwingDrift w) {
        if (w.obj == null || !MeasureKnuckles(w.s, out ClawAnchor a, false)) return;
        Transform b = w.obj.transform.Find("Colliders/Blade1");
        if (b == null) return;
        // Distance in cm from Blade1 to knuckle base 1, and the angle between the blade's up axis
        // and the knuckle direction.
        float d = Vector3.Distance(b.position, a.Base[1]) * 100f;
        float angle = Vector3.Angle(b.up, a.Dir);
        // Maxima are written into the caller's struct through ref, so they build up across
        // samples.
        w.worstD = Mathf.Max(w.worstD, d);
        w.worstA = Mathf.Max(w.worstA, angle);
        LoggerInstance.Msg($"SWING {label} t={t:F2}s: blade 1 {d:F1} cm and {angle:F1} deg off its knuckle anchor");
    }

    // The icon shots: only the mask's layers are drawn, and what is on them but not the claws or hand is hidden.
    private void ShootIconViews(string suffix, ref IconView v) {
        var hidden = new List<Renderer>();
        foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)) {
            // Renderers are matched by IL2CPP pointer, so any enabled renderer on a mask layer
            // that is not a claw or hand renderer gets hidden.
            if (r.enabled && (v.mask & 1 << r.gameObject.layer) != 0 && !v.mine.Contains(r.Pointer)) {
                r.enabled = false;
                hidden.Add(r);
            }
        }
        foreach ((string name, Vector3 dir, float dist, float fov, float roll) in v.views) {
            Vector3 from = v.centre + dir * dist;
            // Each view's up is the shared up rotated by roll degrees around the line of sight,
            // tilting the frame per view.
            Vector3 up = Quaternion.AngleAxis(roll, v.centre - from) * v.up;
            ShotIsolated(from, v.centre, ShotDir + "\\icon_" + name + suffix + ".png", up, fov, v.mask);
        }
        // Only the renderers hidden above are re-enabled, skipping any destroyed meanwhile.
        foreach (Renderer r in hidden) {
            if (r != null) r.enabled = true;
        }
    }

    // Icon test: frames the claws and hand from six hero angles, then paints blood on the
    // blades and shoots the same angles again.
    private sealed class IconShotsRun : IEnumerator<object>, IEnumerator, IDisposable
    {
        int _state;
        object _current;
        public ClawsMod mod;
        public Side s;
        public GameObject obj;
        IconView _view;
        int _frame;
        float _bloodUntil;
        IEnumerator<object> _steps;

        public IconShotsRun(int state) {
            _state = state;
        }

        void IDisposable.Dispose() {
        }

        bool IEnumerator.MoveNext() {
            if (_steps == null) {
                if (_state != 0) return false;
                _state = -1;
                _steps = Steps();
            }
            if (!_steps.MoveNext()) return false;
            _current = _steps.Current;
            return true;
        }

        IEnumerator<object> Steps() {
            _view.mod = mod;
            // Waits 60 physics steps before measuring so the hand and claws settle.
            for (_frame = 0; _frame < 60; _frame++) yield return new WaitForFixedUpdate();

            if (!mod.MeasureKnuckles(s, out ClawAnchor anchor, false)) {
                mod.LoggerInstance.Msg("ICON no hand");
                yield break;
            }
            HVRHandAnimator animator = s.Hand.HandAnimator;
            // Prefers the animator's posable hand and falls back to the first one under the hand.
            HVRPosableHand hand = animator != null ? animator.Hand : null;
            if (hand == null) {
                hand = s.Hand.GetComponentInChildren<HVRPosableHand>();
            }
            var renderers = new List<Renderer>(obj.GetComponentsInChildren<Renderer>());
            int clawRenderers = renderers.Count;
            var handNames = new List<string>();
            // Walks up from the hand until some level contributes at least one renderer outside
            // the claws; with no hand the loop never runs and only claw renderers are kept.
            for (Transform t = hand != null ? hand.transform : null; t != null && handNames.Count == 0; t = t.parent) {
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) {
                    if (!r.transform.IsChildOf(obj.transform)) {
                        renderers.Add(r);
                        handNames.Add(r.name);
                    }
                }
            }
            // The mask collects the layers of every kept renderer, and mine holds their pointers
            // for ShootIconViews.
            _view.mask = 0;
            _view.mine = new HashSet<nint>();
            foreach (Renderer r in renderers) {
                _view.mask |= 1 << r.gameObject.layer;
                _view.mine.Add(r.Pointer);
            }
            var layers = new List<string>();
            for (int layer = 0; layer < 32; layer++) {
                if ((_view.mask & 1 << layer) != 0) layers.Add(LayerMask.LayerToName(layer));
            }
            mod.LoggerInstance.Msg($"ICON claws {clawRenderers} renderers, hand: {string.Join(", ", handNames)}; layers {string.Join(", ", layers)}");

            float length = mod._clawLength.Value;
            Vector3 tip = obj.transform.Find("Colliders/Blade1").TransformPoint(ClawVisuals.TipLocal(length));
            // Frames a point 42% of the way from the knuckle centre to the blade 1 tip, with the
            // knuckle direction as up.
            _view.centre = Vector3.Lerp(anchor.Centre, tip, 0.42f);
            _view.up = anchor.Dir;
            Vector3 dorsal = anchor.Dorsal;
            Vector3 axis = anchor.Axis;
            // Six views, each 0.44 m away with a 40° field of view, look from the back of the hand
            // tilted toward either side of the knuckle axis; c and d are also lowered, and the
            // rolls mirror in sign.
            _view.views = new (string, Vector3, float, float, float)[] {
                ("hero_a", (dorsal + axis * 0.35f).normalized, 0.44f, 40f, 38f),
                ("hero_b", (dorsal - axis * 0.35f).normalized, 0.44f, 40f, -38f),
                ("hero_c", (dorsal * 0.9f + axis * 0.45f - _view.up * 0.3f).normalized, 0.44f, 40f, 34f),
                ("hero_d", (dorsal * 0.9f - axis * 0.45f - _view.up * 0.3f).normalized, 0.44f, 40f, -34f),
                ("hero_e", (dorsal + axis * 0.7f).normalized, 0.44f, 40f, 40f),
                ("hero_f", (dorsal - axis * 0.7f).normalized, 0.44f, 40f, -40f),
            };
            // Icon shots are square, 1024 × 1024.
            mod._shotW = 1024;
            mod._shotH = 1024;
            mod.ShootIconViews("", ref _view);

            WoundPainter painter = obj.GetComponent<WoundPainter>();
            Brush brush = painter != null ? painter.brush : null;
            // Without a brush the run ends after the clean shots.
            if (brush is null) {
                mod.LoggerInstance.Msg("ICON test done");
                yield break;
            }
            for (int blade = 0; blade < 3; blade++) {
                // Blades are looked up as Blade0 to Blade2, and any blade without a PaintTarget is
                // skipped.
                Transform bladeTr = obj.transform.Find($"Colliders/Blade{blade}");
                PaintTarget paintTarget = bladeTr != null ? bladeTr.GetComponent<PaintTarget>() : null;
                if (paintTarget == null) continue;
                // Paints both faces, with the normal along the blade's right axis and its reverse.
                for (int face = -1; face <= 1; face += 2) {
                    for (int k = 0; k < 4; k++) {
                        // Four marks per face, spaced 8% apart and shifted 2% per blade; e.g.
                        // blade 2, k 3 gives 0.68 + 0.24 + 0.04 = 0.96 of the length.
                        float along = 0.68f + k * 0.08f + blade * 0.02f;
                        Vector3 normal = bladeTr.right * face;
                        // Each point is lifted 2.6 mm off the face along its normal.
                        Vector3 point = bladeTr.TransformPoint(ClawVisuals.MidLocal(Mathf.Min(along, 0.97f), length)) + normal * 0.0026f;
                        try {
                            // A failed paint is swallowed so the remaining marks and the blood
                            // shots still go ahead.
                            PaintTarget.ForcePaintObject(paintTarget, point, normal, brush);
                        } catch {
                        }
                    }
                }
            }
            // Waits 0.8 s so the paint shows before the second set of shots.
            _bloodUntil = Time.time + 0.8f;
            while (Time.time < _bloodUntil) yield return null;
            mod.ShootIconViews("_blood", ref _view);
            mod.LoggerInstance.Msg("ICON test done");
        }

        object IEnumerator<object>.Current => _current;

        void IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => _current;
    }

    // Swing test: drives the tracked controller through a fast figure for five seconds and
    // reports how far the claws drifted from the hand.
    private sealed class SwingTestRun : IEnumerator<object>, IEnumerator, IDisposable
    {
        int _state;
        object _current;
        public GameObject obj;
        public ClawsMod mod;
        public Side s;
        SwingDrift _swing;
        Transform _controller;
        List<Behaviour> _paused;
        Vector3 _startPos;
        Quaternion _startRot;
        float _nextSample;
        float _start;
        float _settleUntil;
        IEnumerator<object> _steps;

        public SwingTestRun(int state) {
            _state = state;
        }

        void IDisposable.Dispose() {
        }

        bool IEnumerator.MoveNext() {
            if (_steps == null) {
                if (_state != 0) return false;
                _state = -1;
                _steps = Steps();
            }
            if (!_steps.MoveNext()) return false;
            _current = _steps.Current;
            return true;
        }

        IEnumerator<object> Steps() {
            _swing.obj = obj;
            _swing.mod = mod;
            _swing.s = s;
            _controller = _swing.s.Hand.TrackedController;
            if (_controller == null) {
                mod.LoggerInstance.Warning("SWING: no tracked controller");
                yield break;
            }
            _paused = new List<Behaviour>();
            foreach (Behaviour b in _controller.GetComponents<Behaviour>()) {
                string typeName = b.GetIl2CppType().Name;
                if (b.enabled && (typeName.Contains("Pose") || typeName.Contains("Track"))) {
                    b.enabled = false;
                    _paused.Add(b);
                }
            }
            // Logs which drivers were paused so a run can be checked against the controller's
            // actual components.
            mod.LoggerInstance.Msg($"SWING controller '{_controller.name}', paused drivers: {string.Join(", ", _paused.Select(d => d.GetIl2CppType().Name))}  lock={!mod._noLock}");
            _startPos = _controller.position;
            _startRot = _controller.rotation;
            _swing.worstD = 0f;
            _swing.worstA = 0f;
            _nextSample = 0f;
            // The rendered-drift counters are cleared and the active flag raised so the AS DRAWN
            // line covers only this swing.
            mod._swingActive = true;
            mod._renderedWorstD = 0f;
            mod._renderedWorstA = 0f;
            mod._renderedSamples = 0;
            _start = Time.time;
            while (Time.time - _start < 5f) {
                // The swing stops early if the claws object is destroyed or the side's claws are
                // replaced.
                if (_swing.obj == null || _swing.s.Claws != _swing.obj) break;
                float t = Time.time - _start;
                // Position moves 0.3 m and 0.2 m on x and y at 0.8 Hz and 0.25 m on z at 0.5 Hz;
                // rotation swings up to 70°, 50° and 90° at different rates, so the path never
                // repeats within 5 s.
                _controller.position = _startPos + new Vector3(Mathf.Sin(MathF.Tau * 0.8f * t) * 0.3f, Mathf.Cos(MathF.Tau * 0.8f * t) * 0.2f, Mathf.Sin(MathF.Tau * 0.5f * t) * 0.25f);
                _controller.rotation = _startRot * Quaternion.Euler(Mathf.Sin(MathF.Tau * 0.6f * t) * 70f, Mathf.Sin(MathF.Tau * 0.9f * t) * 50f, Mathf.Sin(MathF.Tau * 0.7f * t) * 90f);
                // Samples are due every 0.5 s of swing time, about ten in all; a late frame takes
                // at most one sample.
                if (t >= _nextSample) {
                    mod.SwingSample("moving", t, ref _swing);
                    _nextSample += 0.5f;
                }
                yield return null;
            }
            // Holds the start pose for 1.5 s before the settled sample.
            _settleUntil = Time.time + 1.5f;
            while (Time.time < _settleUntil) {
                _controller.position = _startPos;
                _controller.rotation = _startRot;
                yield return null;
            }
            mod.SwingSample("settled", Time.time - _start, ref _swing);
            mod._swingActive = false;
            mod.LoggerInstance.Msg($"SWING worst drift {_swing.worstD:F1} cm, worst angle {_swing.worstA:F1} deg (before the frame's correction, lock={!mod._noLock})");
            // The frame rate divides the rendered frame count by the whole time since the start,
            // settle included.
            mod.LoggerInstance.Msg($"SWING AS DRAWN: worst drift {mod._renderedWorstD:F1} cm, worst angle {mod._renderedWorstA:F1} deg over {mod._renderedSamples} frames, {mod._renderedSamples / (Time.time - _start):F0} fps");
            if (_swing.obj != null && mod.MeasureKnuckles(_swing.s, out ClawAnchor anchor, false)) {
                mod._shotW = 1280;
                mod._shotH = 960;
                mod.Shot(anchor.Centre - anchor.Axis * 0.4f + anchor.Dir * 0.15f + anchor.Dorsal * 0.1f, anchor.Centre + anchor.Dir * 0.15f,
                    ClawsMod.ShotDir + "\\swing_after_" + (mod._noLock ? "nolock" : "lock") + ".png", anchor.Dorsal, 45f);
            }
            foreach (Behaviour b in _paused) {
                if (b != null) b.enabled = true;
            }
            mod.LoggerInstance.Msg("SWING test done");
        }

        object IEnumerator<object>.Current => _current;

        void IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => _current;
    }

    /// <summary>
    /// Running state for SwingSample; worstD is in cm and worstA in degrees.
    /// </summary>
    private struct SwingDrift
    {
        public GameObject obj;
        public ClawsMod mod;
        public Side s;
        public float worstD;
        public float worstA;
    }

    /// <summary>
    /// Shared by both icon passes: layer mask, own renderer pointers, view list, framing centre and
    /// up.
    /// </summary>
    private struct IconView
    {
        public int mask;
        public HashSet<nint> mine;
        public (string, Vector3, float, float, float)[] views;
        public Vector3 up;
        public ClawsMod mod;
        public Vector3 centre;
    }

    /// <summary>
    /// With hasEntry false, entryT is NaN and TipDepth gives -999.
    /// </summary>
    private struct DriveGeometry
    {
        public bool hasEntry;
        public Transform b1;
        public float L;
        public Vector3 dir;
        public float entryT;
        public Collider col;
        public ClawsMod mod;
        public Vector3 side;
    }

    private struct ClawAnchor
    {
        /// <summary>
        /// Per-blade knuckle bases; SwingSample reads index 1 for blade 1.
        /// </summary>
        public Vector3[] Base;
        public Quaternion[] Rot;
        public Vector3 Dir;
        public float Span;
        public Vector3 Centre;
        public Vector3 Axis;
        public Vector3 Dorsal;
        public Transform Ref;
        public float Curl;
    }

    private enum ClawBtn
    {
        BY,
        AX,
        Menu,
        Trackpad,
        StickClick,
        FistTrigger,
        KeyboardOnly,
    }
}
