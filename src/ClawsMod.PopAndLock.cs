/*
 * Turns a controller button press into a held claw weapon and keeps its three blades pinned to the
 * hand's knuckles. Pop builds the weapon through BuildRaw and the melee loader, takes it out of
 * the loader's collections and any socket, and places it at the hand. It then starts GrabSoon,
 * which waits two frames, makes the hand grab it, and adds collision ignores, sharpness and sever
 * helpers and any enabled test routine. MeasureKnuckles derives a ClawAnchor from the finger
 * bones, StoreHandAnchor saves it relative to the hand, and each LateUpdate LockToKnuckles
 * re-applies it in the claw object's local space unless flags disable this. Per-hand state is kept
 * on Side.
 */
using System;
using System.Collections;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppHurricaneVR.Framework.Shared;

namespace WolverineClaws
{
    public partial class ClawsMod : MelonMod
    {
        /// <summary>
        /// Reports whether the button mapped for this controller type is held. The mapping is
        /// resolved again on every call, and each case ORs the state object's Active flag with the
        /// raw property, so either one counts as pressed.
        /// </summary>
        private bool ClawButtonDown(Side s, HVRController c)
        {
            ClawBtn b = ButtonFor(c);
            // s.Button caches the last mapping as an int, so the log line fires only when the
            // mapping changes, for example on the first call or after the controller type changes.
            if ((int)b != s.Button)
            {
                s.Button = (int)b;
                LoggerInstance.Msg($"{(s.Left ? "Left" : "Right")} controller: {c.ControllerType} -> claws on {ButtonLabel(s.Button, s.Left)}");
            }
            switch (b)
            {
                case ClawBtn.BY: return c.SecondaryButtonState.Active || c.SecondaryButton;
                case ClawBtn.AX: return c.PrimaryButtonState.Active || c.PrimaryButton;
                case ClawBtn.Menu: return c.MenuButtonState.Active || c.MenuButton;
                case ClawBtn.Trackpad: return c.TrackpadButtonState.Active || c.TrackPadClicked;
                case ClawBtn.StickClick: return c.JoystickButtonState.Active || c.JoystickClicked;
                // Needs grip active or above 0.7 and a hand that is empty or holding this side's
                // own claws, then reports trigger active or above 0.7. While any other object is
                // held it returns false, so squeezing that item does not count.
                case ClawBtn.FistTrigger:
                    HVRGrabbable g = s.Hand.GrabbedTarget;
                    if ((g == null || (s.Grabbable != null && g == s.Grabbable)) &&
                        (c.GripButtonState.Active || c.Grip > 0.7f))
                        return c.TriggerButtonState.Active || c.Trigger > 0.7f;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates the claws for one side. It needs a hand (FindHands is retried once), a
        /// ModLoaderMelee instance in the scene and an empty hand. Each failure logs and returns
        /// with s.Claws unchanged, and an exception anywhere in the build is caught and logged.
        /// </summary>
        private void Pop(Side s)
        {
            if (s.Hand == null) { FindHands(); if (s.Hand == null) { LoggerInstance.Warning("No hand found yet"); return; } }
            ModLoaderMelee loader = ModLoaderMelee.instanceOfThis;
            if (loader == null) { LoggerInstance.Warning("ModLoaderMelee not present in this scene"); return; }
            if (s.Hand.IsGrabbing && s.Hand.GrabbedTarget != null)
            {
                LoggerInstance.Msg(Name(s) + " hand is holding " + s.Hand.GrabbedTarget.name + "; drop it first");
                return;
            }
            try
            {
                GameObject raw = BuildRaw(s, out MeleeScriptableObject info, out Il2CppReferenceArray<GameObject> extra,
                    out Il2CppReferenceArray<Collider> extraColl, out MeleeWeaponWrapper extraW);
                // The loader may return a second object, sockItem, distinct from raw, and raw is
                // the one kept as the weapon.
                GameObject sockItem = loader.CreateMeleePrefab(raw, info, extra, extraColl, extraW);
                HVRGrabbable grab = raw.GetComponent<HVRGrabbable>();
                // The grabbable may sit on a child, and the true argument also searches inactive
                // children.
                if (grab == null) grab = raw.GetComponentInChildren<HVRGrabbable>(true);
                if (_debugDump.Value)
                {
                    LoggerInstance.Msg("Claw weapon:\n" + Dump(raw.transform, 0));
                    if (sockItem != null) LoggerInstance.Msg("Socket returned: " + sockItem.name + " parent=" + (sockItem.transform.parent ? sockItem.transform.parent.name : "-"));
                }
                // Without a grabbable the hand has nothing to hold, so both created objects are
                // destroyed before returning.
                if (grab == null)
                {
                    LoggerInstance.Error("CreateMeleePrefab produced no HVRGrabbable");
                    UnityEngine.Object.Destroy(raw);
                    if (sockItem != null) UnityEngine.Object.Destroy(sockItem);
                    return;
                }
                // before is -1 when the list is null, and it is only used in the autotest log
                // below.
                int before = loader.loadedPrefabs != null ? loader.loadedPrefabs.Count : -1;
                // Both objects are removed from the loader's instance and static collections, so
                // the claws belong only to this side.
                if (loader.loadedPrefabs != null)
                {
                    loader.loadedPrefabs.Remove(raw);
                    if (sockItem != null) loader.loadedPrefabs.Remove(sockItem);
                }
                if (ModLoaderMelee.unSocketedPrefabs != null)
                {
                    ModLoaderMelee.unSocketedPrefabs.Remove(raw);
                    if (sockItem != null) ModLoaderMelee.unSocketedPrefabs.Remove(sockItem);
                }
                if (_autoTest) LoggerInstance.Msg($"loadedPrefabs {before} -> {(loader.loadedPrefabs != null ? loader.loadedPrefabs.Count : -1)}");
                // Clearing the starting socket, unparenting while keeping world pose, and
                // destroying sockItem (unless it is raw) detach the claws from whatever socket
                // they were created in.
                grab.StartingSocket = null;
                grab.LinkStartingSocket = false;
                raw.transform.SetParent(null, true);
                if (sockItem != null && sockItem != raw) UnityEngine.Object.Destroy(sockItem);
                raw.name = "WolverineClaws_" + Name(s);
                Transform hand = s.Hand.transform;
                raw.transform.SetPositionAndRotation(hand.position, hand.rotation);
                // With knuckle anchoring the blade meshes start hidden, and SnapToKnuckles is only
                // started after the grab succeeds.
                if (_anchorToKnuckles.Value) SetBladesVisible(raw, false);
                raw.SetActive(true);
                // ManualRelease keeps the claws held independently of the grip button, and force
                // grabbing is disabled.
                grab.OverrideGrabTrigger = true;
                grab.GrabTrigger = HVRGrabTrigger.ManualRelease;
                grab.ForceGrabbable = false;
                // Every posable grab point gets all line rotation, repositioning and flipping
                // turned off, so the hand stays in one fixed pose on the claws.
                foreach (HVRPosableGrabPoint p in raw.GetComponentsInChildren<HVRPosableGrabPoint>(true))
                {
                    p.LineCanRotate = false;
                    p.LineInitialCanRotate = false;
                    p.LineFreeRotation = false;
                    p.LineCanReposition = false;
                    p.LineInitialCanReposition = false;
                    p.CanLineFlip = false;
                }
                // s.Claws is set before the coroutine starts so GrabSoon can detect a retract or
                // re-pop during its wait. Grabbable stays null until the grab succeeds.
                s.Claws = raw;
                s.Grabbable = null;
                MelonCoroutines.Start(GrabSoon(s, raw, grab));
            }
            catch (Exception ex) { LoggerInstance.Error("Pop failed: " + ex); }
        }

        /// <summary>
        /// Finishes a pop over several frames: grab, physics setup, then at most one test routine.
        /// Test flags are checked in order and the first enabled one wins, and each test runs only
        /// for the right hand.
        /// </summary>
        private IEnumerator GrabSoon(Side s, GameObject obj, HVRGrabbable grab)
        {
            // Waits two frames after activation before grabbing.
            yield return null;
            yield return null;
            // Stops if the object was destroyed, or if s.Claws now points elsewhere because of a
            // retract or a newer pop.
            if (obj == null || s.Claws != obj) yield break;
            Transform hand = s.Hand.transform;
            // Realigns to the hand, which may have moved during the two-frame wait.
            obj.transform.SetPositionAndRotation(hand.position, hand.rotation);
            bool ok = false;
            // An exception from TryGrab counts as a failed grab, and a failed grab retracts the
            // claws.
            try { ok = s.Hand.TryGrab(grab, true); } catch (Exception ex) { LoggerInstance.Error("TryGrab: " + ex); }
            LoggerInstance.Msg($"SNIKT ({Name(s)}) grab={ok}");
            if (ok)
            {
                s.Grabbable = grab;
                // Clearing Anchored makes the next StoreHandAnchor record BaseJoints afresh for
                // this object.
                s.Anchored = false;
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                if (rb != null && !_noLock) rb.useGravity = false;
            }
            else { Retract(s); yield break; }
            if (_anchorToKnuckles.Value) MelonCoroutines.Start(SnapToKnuckles(s, obj));
            MelonCoroutines.Start(SetupBloodSoon(obj));
            ClawSharpness.Apply(obj, LoggerInstance);
            ClawSever.Add(obj, LoggerInstance);
            MelonCoroutines.Start(ReapplySharpness(obj));
            // let the hitbox pass through the owner and the other claws, so the body never climbs them
            try
            {
                HVRManager man = HVRManager.Instance;
                if (man != null)
                {
                    // Colliders are copied into an Il2Cpp list because IgnorePlayerCollision takes
                    // an Il2Cpp IEnumerable, which Cast supplies.
                    Il2CppSystem.Collections.Generic.List<Collider> others = new Il2CppSystem.Collections.Generic.List<Collider>();
                    foreach (Collider c in obj.GetComponentsInChildren<Collider>(true)) others.Add(c);
                    man.IgnorePlayerCollision(others.Cast<Il2CppSystem.Collections.Generic.IEnumerable<Collider>>());
                }
                // Every claw collider is ignored against every collider under the hand's root,
                // including inactive ones, so the cost is the product of the two counts.
                Transform playerRoot = s.Hand.transform.root;
                Il2CppArrayBase<Collider> mine = obj.GetComponentsInChildren<Collider>(true);
                foreach (Collider pc in playerRoot.GetComponentsInChildren<Collider>(true))
                    foreach (Collider c in mine)
                        if (pc != null && c != null) Physics.IgnoreCollision(c, pc, true);
                // Ignores are set pairwise against the other side's claws when they exist, so
                // whichever side pops second covers the pair.
                Side other = s.Left ? _right : _left;
                if (other.Claws != null)
                    foreach (Collider oc in other.Claws.GetComponentsInChildren<Collider>(true))
                        foreach (Collider c in mine)
                            if (oc != null && c != null) Physics.IgnoreCollision(c, oc, true);
            }
            catch (Exception ex) { LoggerInstance.Warning("IgnorePlayerCollision: " + ex.Message); }
            // Photo mode waits 1.2 s, then shoots the right claws only.
            if (_photo)
            {
                float w = Time.time + 1.2f;
                while (Time.time < w) yield return null;
                if (obj != null && !s.Left) PhotoSet(s, obj);
                yield break;
            }
            if (_driveTest)
            {
                float w = Time.time + 2f;
                while (Time.time < w) yield return null;
                // WC_DRIVETEST picks a variant from 2 to 5. Any other value, including unset, runs
                // DriveTest.
                if (obj != null && !s.Left)
                    yield return System.Environment.GetEnvironmentVariable("WC_DRIVETEST") == "2" ? DriveTest2(s, obj)
                        : System.Environment.GetEnvironmentVariable("WC_DRIVETEST") == "3" ? RefWeaponTest(s, obj)
                        : System.Environment.GetEnvironmentVariable("WC_DRIVETEST") == "4" ? SwipeTest(s, obj)
                        : System.Environment.GetEnvironmentVariable("WC_DRIVETEST") == "5" ? IconShots(s, obj)
                        : DriveTest(s, obj);
                yield break;
            }
            if (_slashTest)
            {
                float w = Time.time + 2f;
                while (Time.time < w) yield return null;
                if (obj != null && !s.Left) yield return SlashTest(s, obj);
                yield break;
            }
            if (_swingTest)
            {
                float w = Time.time + 1f;
                while (Time.time < w) yield return null;
                if (obj != null && !s.Left) yield return SwingTest(s, obj);
                yield break;
            }
            if (_hitTest)
            {
                float w = Time.time + 2f;
                while (Time.time < w) yield return null;
                if (obj != null && !s.Left) yield return HitTest(s, obj);
                yield break;
            }
            if (_bloodTest)
            {
                float w = Time.time + 1.2f;
                while (Time.time < w) yield return null;
                if (obj != null && !s.Left) yield return BloodTest(s, obj);
                yield break;
            }
            // Autotest runs once per side because AutoChecked is never cleared here. It
            // photographs the claws, retracts them, then pops again to exercise the whole cycle.
            if (_autoTest && !s.AutoChecked)
            {
                s.AutoChecked = true;
                float w = Time.time + 2f;
                while (Time.time < w) yield return null;
                if (obj == null) { LoggerInstance.Msg("AUTOTEST " + Name(s) + ": claws gone"); yield break; }
                HVRGrabbable held = s.Hand.GrabbedTarget;
                LoggerInstance.Msg($"AUTOTEST {Name(s)}: held={(held != null ? held.name : "none")} dist={Vector3.Distance(obj.transform.position, s.Hand.transform.position):F3} active={obj.activeInHierarchy}");
                Transform h = s.Hand.transform;
                // Camera sits 0.25 m above the hand and 0.35 m to its outer side, mirrored for the
                // left hand, looking at a point 0.12 m ahead of the hand.
                Shot(h.position + h.up * 0.25f + h.right * (s.Left ? -0.35f : 0.35f) + h.forward * 0.1f,
                     h.position + h.forward * 0.12f, ShotDir + @"\" + Name(s) + "_side.png");
                Shot(h.position + h.up * 0.5f + h.forward * 0.1f, h.position + h.forward * 0.12f, ShotDir + @"\" + Name(s) + "_top.png");
                Transform b1 = obj.transform.Find("Colliders/Blade1");
                if (b1 != null)
                {
                    float len = _clawLength.Value;
                    // Looks at 55% of the claw length along Blade1's up axis, where the blade
                    // extends.
                    Vector3 look = b1.position + b1.up * len * 0.55f;
                    Shot(look + b1.right * 0.24f + b1.forward * 0.06f, look, ShotDir + @"\" + Name(s) + "_close.png");
                    Vector3 tipLook = b1.position + b1.up * len * 0.88f;
                    Shot(tipLook + b1.right * 0.07f + b1.forward * 0.035f - b1.up * 0.02f, tipLook, ShotDir + @"\" + Name(s) + "_tip.png");
                    // The knuckle shots use the measured frame without logging: side along the
                    // knuckle axis, top along dorsal, and front from 0.40 m down the finger
                    // direction.
                    if (MeasureKnuckles(s, out ClawAnchor m, false))
                    {
                        Vector3 bc = m.Centre;
                        Vector3 far = bc + m.Dir * 0.06f;
                        Shot(bc + m.Axis * 0.32f + m.Dir * 0.06f + m.Dorsal * 0.04f, far, ShotDir + @"\" + Name(s) + "_k_side.png", m.Dorsal);
                        Shot(bc + m.Dorsal * 0.30f + m.Dir * 0.04f, far, ShotDir + @"\" + Name(s) + "_k_top.png", m.Dir);
                        Shot(bc + m.Dir * 0.40f + m.Dorsal * 0.10f, bc, ShotDir + @"\" + Name(s) + "_k_front.png", m.Dorsal);
                    }
                }
                w = Time.time + 1.0f;
                while (Time.time < w) yield return null;
                // One frame after Retract, the log shows whether the object and grab are gone.
                Retract(s);
                yield return null;
                LoggerInstance.Msg($"AUTOTEST {Name(s)} after retract: claws={obj != null} handGrabbing={s.Hand.IsGrabbing}");
                w = Time.time + 1.0f;
                while (Time.time < w) yield return null;
                LoggerInstance.Msg("AUTOTEST " + Name(s) + " re-pop");
                Pop(s);
            }
        }

        // ---- locking ----

        private static Transform BoneT(HVRPosableFinger f, int i)
        {
            // Returns null when the finger, its bone list or bone i is missing.
            if (f == null || f.Bones == null || f.Bones.Count <= i) return null;
            HVRPosableBone b = f.Bones[i];
            return b != null ? b.Transform : null;
        }

        /// <summary>
        /// Uses the finger's first bone as the knuckle, but steps to the second bone when the first
        /// is named as a metacarpal (any case). Falls back to the finger's Root.
        /// </summary>
        private static Vector3? Knuckle(HVRPosableFinger f)
        {
            Transform t = BoneT(f, 0);
            if (t != null && t.name.ToLower().Contains("metacarpal") && BoneT(f, 1) is Transform deeper && deeper != null) t = deeper;
            if (t != null) return t.position;
            return f != null && f.Root != null ? new Vector3?(f.Root.position) : null;
        }

        /// <summary>
        /// Builds a world-space frame from the index, middle, ring and pinky knuckles. It finds the
        /// knuckle axis, the direction toward the fingertips and the dorsal side, then three blade
        /// bases and rotations between neighbouring knuckles. Returns false and leaves a default
        /// when the hand or a finger is missing or the geometry collapses.
        /// </summary>
        private bool MeasureKnuckles(Side s, out ClawAnchor a, bool log = false)
        {
            a = default(ClawAnchor);
            HVRPosableHand ph = s.Hand.HandAnimator != null ? s.Hand.HandAnimator.Hand : null;
            if (ph == null) ph = s.Hand.GetComponentInChildren<HVRPosableHand>();
            if (ph == null) { if (log) LoggerInstance.Warning("No posable hand found; using fixed claw placement"); return false; }
            Vector3? mi = Knuckle(ph.Index), mm = Knuckle(ph.Middle), mr = Knuckle(ph.Ring), mp = Knuckle(ph.Pinky);
            if (mi == null || mm == null || mr == null || mp == null) { if (log) LoggerInstance.Warning("Hand skeleton missing a finger"); return false; }
            Vector3[] m = { mi.Value, mm.Value, mr.Value, mp.Value };
            // axis runs from index to pinky. A span under 1 cm is treated as a collapsed skeleton.
            Vector3 axis = m[3] - m[0];
            float span = axis.magnitude;
            if (span < 0.01f) return false;
            axis /= span;
            Vector3 ctr = (m[0] + m[1] + m[2] + m[3]) * 0.25f;
            // a strictly-further reference just below the knuckles: wrist, else forearm, else palm.
            Vector3 wrist = ph.transform.position;
            string wristName = ph.name;
            Transform mid0 = BoneT(ph.Middle, 0);
            Transform rp = mid0 != null ? mid0.parent : null;
            // Walks up from the middle finger's first bone toward the hand's parent and takes the
            // first ancestor at least 0.6 span from the middle knuckle. With an 8 cm span that is
            // 4.8 cm. If none qualifies, the posable hand's own position is used.
            while (rp != null && rp != ph.transform.parent)
            {
                if (Vector3.Distance(rp.position, m[1]) >= span * 0.6f) { wrist = rp.position; wristName = rp.name; break; }
                rp = rp.parent;
            }
            // Projecting onto the plane perpendicular to axis keeps toTip orthogonal to it. Under
            // half a span is too short to trust, so the palm is tried instead.
            Vector3 toTip = Vector3.ProjectOnPlane(ctr - wrist, axis);
            if (toTip.magnitude < span * 0.5f && s.Hand.Palm != null) { toTip = Vector3.ProjectOnPlane(ctr - s.Hand.Palm.position, axis); wristName = "palm (fallback)"; }
            if (toTip.sqrMagnitude < 1e-8f) return false;
            toTip.Normalize();
            // uv is perpendicular to both axis and toTip, but its sign differs between mirrored
            // hands, and the curl test below settles it.
            Vector3 uv = Vector3.Cross(axis, toTip).normalized;
            Transform mcCheck = BoneT(ph.Middle, 1);
            // curl is the middle finger's second bone offset from its knuckle along uv. If it is 1
            // cm, curl > 0, so dorsal becomes -uv.
            float curl = mcCheck != null ? Vector3.Dot(mcCheck.position - m[1], uv) : 0f;
            // When the finger offset is too small to trust (under 5% of the span), use the palm
            // offset to set the sign instead.
            if (Mathf.Abs(curl) < span * 0.05f && s.Hand.Palm != null)
                curl = Vector3.Dot(s.Hand.Palm.position - ctr, uv);
            Vector3 dorsal = (curl > 0f ? -uv : uv);
            a.Base = new Vector3[3]; a.Rot = new Quaternion[3];
            a.Dir = toTip; a.Span = span; a.Centre = ctr; a.Axis = axis; a.Dorsal = dorsal; a.Ref = ph.transform; a.Curl = curl;
            for (int i = 0; i < 3; i++)
            {
                Vector3 km = (m[i] + m[i + 1]) * 0.5f; // between neighbouring knuckle centres
                // Each base sits at the midpoint of two knuckles, lifted KnuckleLift·span toward
                // dorsal and sunk RootSink·span back toward the wrist.
                a.Base[i] = km + dorsal * (KnuckleLift * span) - toTip * (RootSink * span);
                // Forward faces dorsal and up faces toTip, so the blade's up axis points along the
                // fingers.
                Quaternion rot = Quaternion.LookRotation(dorsal, toTip);
                if (i != 1 && _clawSplay.Value != 0f)
                {
                    // blade0 fans out towards -axis, blade2 towards +axis.
                    Quaternion sp = Quaternion.AngleAxis(_clawSplay.Value, dorsal);
                    float sign = i == 0 ? -1f : 1f;
                    // If rotating by +splay about dorsal tilts toTip the wrong way along axis for
                    // this blade, the negative angle is used instead.
                    if (Vector3.Dot(sp * toTip, axis) * sign < 0f) sp = Quaternion.AngleAxis(-_clawSplay.Value, dorsal);
                    rot = sp * rot;
                }
                a.Rot[i] = rot;
            }
            if (log) LoggerInstance.Msg($"{Name(s)} knuckles: span {span * 100f:F1} cm, gaps {Vector3.Distance(m[0], m[1]) * 100f:F1}/{Vector3.Distance(m[1], m[2]) * 100f:F1}/{Vector3.Distance(m[2], m[3]) * 100f:F1} cm, wrist '{wristName}' {Vector3.Distance(wrist, ctr) * 100f:F1} cm away, curl {curl * 100f:F1} cm, bones/finger {ph.Middle.Bones.Count}, hand '{ph.name}'");
            return true;
        }

        /// <summary>
        /// Converts a world anchor into obj's local space. Only Base, Rot, Span and Dir are carried
        /// over; Centre, Axis, Dorsal, Ref and Curl stay default.
        /// </summary>
        private static ClawAnchor ToLocal(GameObject obj, in ClawAnchor w)
        {
            Transform t = obj.transform;
            Quaternion iq = Quaternion.Inverse(t.rotation);
            ClawAnchor l = new ClawAnchor { Base = new Vector3[3], Rot = new Quaternion[3], Span = w.Span, Dir = t.InverseTransformDirection(w.Dir) };
            for (int i = 0; i < 3; i++)
            {
                l.Base[i] = t.InverseTransformPoint(w.Base[i]);
                l.Rot[i] = iq * w.Rot[i];
            }
            return l;
        }

        /// <summary>
        /// Places Blade0 to Blade2 under Colliders at their bases, pulled back along Dir by slide;
        /// missing blades are skipped. StabLine and SlicePlane go to the middle blade's midpoint,
        /// Base[1] + Dir·(len/2 − slide). With len 0.3 and slide 0.1, that is 0.05 beyond the base.
        /// </summary>
        private void ApplyAnchor(GameObject obj, in ClawAnchor local, float slide)
        {
            Transform t = obj.transform;
            float len = _clawLength.Value;
            for (int i = 0; i < 3; i++)
            {
                Transform b = t.Find("Colliders/Blade" + i);
                if (b == null) continue;
                b.localPosition = local.Base[i] - local.Dir * slide;
                b.localRotation = local.Rot[i];
            }
            Vector3 centre = local.Base[1] + local.Dir * (len * 0.5f - slide);
            Transform sl = t.Find("StabLine");
            if (sl != null) { sl.localPosition = centre; sl.localRotation = local.Rot[1]; }
            Transform sp = t.Find("SlicePlane");
            // SlicePlane uses the middle blade's rotation rolled 90° about its local z.
            if (sp != null) { sp.localPosition = centre; sp.localRotation = local.Rot[1] * Quaternion.Euler(0f, 0f, 90f); }
        }

        /// <summary>
        /// Toggles only the renderers under Colliders, so blade colliders keep working while
        /// hidden.
        /// </summary>
        private static void SetBladesVisible(GameObject obj, bool on)
        {
            Transform cols = obj.transform.Find("Colliders");
            if (cols == null) return;
            foreach (MeshRenderer mr in cols.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = on;
        }

        /// <summary>
        /// Stores the anchor relative to the posable hand transform, so it follows the hand later.
        /// BaseJoints is counted only on the first anchoring after a pop and serves as InCut's
        /// baseline joint count.
        /// </summary>
        private static void StoreHandAnchor(Side s, in ClawAnchor w)
        {
            Transform h = w.Ref;
            if (h == null) return;
            Quaternion iq = Quaternion.Inverse(h.rotation);
            for (int i = 0; i < 3; i++) { s.AnchorPos[i] = h.InverseTransformPoint(w.Base[i]); s.AnchorRot[i] = iq * w.Rot[i]; }
            s.AnchorDir = h.InverseTransformDirection(w.Dir);
            s.AnchorSpan = w.Span;
            s.AnchorRef = h;
            if (!s.Anchored && s.Claws != null) s.BaseJoints = s.Claws.GetComponents<ConfigurableJoint>().Length;
            s.Anchored = true;
        }

        /// <summary>
        /// Counts as cutting while the claws have more ConfigurableJoints than the baseline or the
        /// SharpWeaponManager holds any slash infos.
        /// </summary>
        private static bool InCut(Side s, GameObject obj)
        {
            if (obj.GetComponents<ConfigurableJoint>().Length > s.BaseJoints) return true;
            SharpWeaponManager m = obj.GetComponent<SharpWeaponManager>();
            return m != null && m.slashInfos != null && m.slashInfos.Count > 0;
        }

        /// <summary>
        /// Rebuilds the world anchor from the hand-relative values. It needs AnchorRef to be
        /// non-null, which LockToKnuckles checks first.
        /// </summary>
        private static ClawAnchor HandAnchorWorld(Side s)
        {
            Transform h = s.AnchorRef;
            ClawAnchor w = new ClawAnchor { Base = new Vector3[3], Rot = new Quaternion[3], Span = s.AnchorSpan, Dir = h.TransformDirection(s.AnchorDir) };
            for (int i = 0; i < 3; i++)
            {
                w.Base[i] = h.TransformPoint(s.AnchorPos[i]);
                w.Rot[i] = h.rotation * s.AnchorRot[i];
            }
            return w;
        }

        /// <summary>
        /// Re-applies the stored anchor to the claws each frame. Nothing is done when Blade1 is
        /// within 2 mm (0.000004 is 0.002 squared) and 2° of its goal with no slide. Mid-cut with
        /// no slide, it skips and counts SkippedInCut so the blades are not moved while cutting.
        /// Each applied correction increments Corrections.
        /// </summary>
        private void LockToKnuckles(Side s)
        {
            if (!s.Anchored || s.Claws == null || s.AnchorRef == null) return;
            GameObject obj = s.Claws;
            ClawAnchor local = ToLocal(obj, HandAnchorWorld(s));
            Transform b = obj.transform.Find("Colliders/Blade1");
            if (b == null) return;
            Vector3 goal = local.Base[1] - local.Dir * s.Slide;
            if (s.Slide <= 0f && (b.localPosition - goal).sqrMagnitude <= 0.000004f && Quaternion.Angle(b.localRotation, local.Rot[1]) <= 2f) return;
            if (s.Slide <= 0f && InCut(s, obj)) { s.SkippedInCut++; return; }
            ApplyAnchor(obj, local, s.Slide);
            s.Corrections++;
        }

        /// <summary>
        /// Runs after the frame's updates. _perfOnly skips everything, and _noLock skips only the
        /// knuckle locking.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (_perfOnly) return;
            if (!_noLock) { LockToKnuckles(_left); LockToKnuckles(_right); }
            SampleRendered();
        }
    }
}
