/*
 * Runs diagnostic experiments on a claw object and logs what it measures, with helpers that dump
 * material, body and overlap state to the log. BloodTest force-paints spots along one blade, waits
 * a second, then logs paint descriptions and takes close-up shots. DriveTest2 turns off tracking
 * behaviours on the hand controller, aims the claws straight ahead and moves a target body so its
 * chest sits just past the tips. It then pushes the controller forward each physics step, logging
 * tip and knuckle depth, overlaps through LogBlockers, and impulses gathered by ClawSharpness and
 * ContactProbe. Both coroutines share the _clawLength, _shotW/_shotH and ShotDir fields and the
 * Shot helper, and DriveTest2 puts the controller pose and the paused behaviours back when it
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WolverineClaws
{
    public partial class ClawsMod : MelonMod
    {
        // Experiment: what does a forced paint on one blade look like?
        // Everything is measured on the renderer and in close-ups.
        private IEnumerator BloodTest(Side s, GameObject obj)
        {
            // Blade2 is painted, falling back to Blade0 when it is absent. Blade1 is used both to
            // decide which side is outward and as the unpainted comparison in the final log.
            Transform blade = obj.transform.Find("Colliders/Blade2") ?? obj.transform.Find("Colliders/Blade0");
            // Blade1 is never painted - it's the unpainted reference
            Transform mid = obj.transform.Find("Colliders/Blade1");
            // Only a missing painted blade ends the test this early.
            if (blade == null) yield break;
            LoggerInstance.Msg("BLOOD claw: " + DescribePaint(blade.GetComponent<Renderer>()));

            // Reference meshes from anything else in the scene that is painted
            int gotRef = 0;
            // Logs at most two other melee weapons that have a PaintTarget on a mesh renderer.
            // Once gotRef reaches 2 the loop still visits the remaining wrappers but logs nothing
            // more.
            foreach (var w in UnityEngine.Object.FindObjectsByType<MeleeWeaponWrapper>(
                         FindObjectsSortMode.None))
            {
                if (w == null || w.gameObject == obj || gotRef >= 2) continue;
                // The break after the first painted renderer limits each weapon to one reference
                // line.
                foreach (var rn in w.GetComponentsInChildren<MeshRenderer>(true))
                    if (rn.GetComponent<PaintTarget>() != null)
                    {
                        LoggerInstance.Msg("BLOOD ref " + w.name + ": " + DescribePaint(rn));
                        gotRef++;
                        break;
                    }
            }

            // the claw's material next to the game's own specular paint material
            LogMaterial("claw", blade.GetComponent<Renderer>().sharedMaterial);
            // Resources.FindObjectsOfTypeAll also returns loaded assets that are not in a scene.
            // Only the first material that uses this shader name is logged.
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                if (mat != null && mat.shader != null
                    && mat.shader.name == "Shader Graphs/PaintCel2Specular")
                {
                    LogMaterial("ref-specular", mat);
                    break;
                }

            // The brush comes from the WoundPainter on the claw object; without one, the brush is
            // logged as "none" and the paint step below is skipped.
            WoundPainter wp = obj.GetComponent<WoundPainter>();
            Brush brush = wp != null ? wp.brush : null;
            LoggerInstance.Msg("BLOOD brush: " + (brush == null ? "none"
                                : $"tex={(brush.splatTexture != null ? brush.splatTexture.name : "null")} "
                                  + $"scale={brush.splatScale} "
                                  + $"channel={brush.splatChannel}")
                               + "  WoundPainter=" + (wp != null));

            PaintTarget target = blade.GetComponent<PaintTarget>();
            // Painting needs both a PaintTarget on the blade and a brush; otherwise the test ends
            // after the logging above.
            if (target == null || brush == null) yield break;

            // paint six spots along the blade's outer face
            float L = _clawLength.Value;
            // The sign of the dot product picks whichever side of blade.right faces away from the
            // middle blade. For example, if the painted blade sits 1 cm along -right from Blade1,
            // the dot is negative and outward becomes -blade.right.
            Vector3 outward = blade.right * (Vector3.Dot(blade.position - mid.position, blade.right) >= 0f ? 1f : -1f);
            for (int i = 0; i < 6; i++)
            {
                // The fractions run 0.25, 0.36, 0.47, 0.58, 0.69 and 0.80 along the blade, passed
                // to MidLocal together with the claw length.
                float along = 0.25f + i * 0.11f;
                // The 0.0026 offset along outward lifts each paint point just off the blade
                // surface.
                Vector3 at = blade.TransformPoint(ClawVisuals.MidLocal(along, L)) + outward * 0.0026f;
                bool failed = false;
                // The first exception is logged as a warning and stops the remaining spots, so the
                // later readings show only the paint applied before the failure.
                try
                {
                    PaintTarget.ForcePaintObject(target, at, outward, brush);
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("ForcePaintObject: " + ex.Message);
                    failed = true;
                }
                if (failed) break;
            }

            // Yields every frame for one second of game time so the paint has time to show before
            // the renderer is described again.
            float until = Time.time + 1f;
            while (Time.time < until) yield return null;

            LoggerInstance.Msg("BLOOD after paint: " + DescribePaint(blade.GetComponent<Renderer>()));
            LoggerInstance.Msg("BLOOD unpainted middle claw: " + DescribePaint(mid.GetComponent<Renderer>()));
            // The capture size is set before the three shots: the outer face from 0.3 m out, the
            // inner face from 0.33 m along blade.up aimed 2 mm inward of centre, and a closer view
            // of the outer face.
            _shotW = 1280; _shotH = 960;
            Vector3 centre = blade.TransformPoint(ClawVisuals.MidLocal(0.5f, L));
            Vector3 up = blade.forward;
            Shot(centre + outward * 0.3f + up * 0.02f, centre, ShotDir + "\\blood_outer_face.png", up, 40f);
            Shot(centre - outward * 0.012f + blade.up * 0.33f, centre - outward * 0.002f, ShotDir + "\\blood_inner_face.png", up, 40f);
            Shot(centre + outward * 0.12f + up * 0.01f, centre, ShotDir + "\\blood_outer_close.png", up, 30f);
            LoggerInstance.Msg("BLOOD test done");
        }

        /// <summary>
        /// Writes one line with the material's name, shader, keyword list and every texture
        /// property with its texture name. A null material logs "none" instead.
        /// </summary>
        private void LogMaterial(string label, Material m)
        {
            if (m == null) { LoggerInstance.Msg("BLOOD material " + label + ": none"); return; }
            var sb = new StringBuilder($"BLOOD material {label}: '{m.name}' shader '{(m.shader != null ? m.shader.name : "none")}' keywords [{string.Join(" ", m.shaderKeywords)}]");
            foreach (string p in m.GetTexturePropertyNames())
            {
                var t = m.GetTexture(p);
                sb.Append($" {p}={(t != null ? t.name : "none")}");
            }
            LoggerInstance.Msg(sb.ToString());
        }

        /// <summary>
        /// Logs the per-limb settings of the first six SliceableBodyPart objects found, then one
        /// line for each StickHealth body in the loaded scenes.
        /// </summary>
        private void ListBodies()
        {
            var sb = new StringBuilder("BODIES\n");
            int n = 0;

            // Report the body parts' per-limb settings - coverage threshold,
            // and whether the asset enables slicing and slashing at all.
            foreach (var part in UnityEngine.Object.FindObjectsByType<SliceableBodyPart>(FindObjectsSortMode.None))
            {
                // Once n reaches 6 the rest of the parts are skipped.
                if (part == null || n >= 6) continue;
                n++;
                // The casts to SliceableObject read the slicing fields through the base type.
                SliceableObjectSettings s = ((SliceableObject)part).sliceableObjectSettings;
                sb.Append($"  part '{part.name}': canBeSliced={((SliceableObject)part).canBeSliced} "
                          + $"coverageToSlice={((SliceableObject)part).sliceCoverageToProcSlice} "
                          + $"canBeSlashed={((SliceableObject)part).canBeSlashed} "
                          + $"settings={(s != null ? $"'{s.name}'{Props(s, null)}" : "null")}\n");
            }

            // Every body with health in the loaded scenes
            foreach (var h in Resources.FindObjectsOfTypeAll<StickHealth>())
            {
                // FindObjectsOfTypeAll also returns objects that are not in a scene; an invalid
                // scene filters those out.
                if (h == null || h.gameObject.scene.IsValid() == false) continue;
                string path = h.name;
                // Builds the path root first by prepending each parent's name, giving something
                // like "Root/Ragdoll/Health".
                for (var t = h.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                var parts = h.GetComponentsInChildren<SliceableBodyPart>(true);
                // Counts every rigidbody under the body, inactive ones included, and how many of
                // those are kinematic.
                int rbs = 0, kin = 0;
                foreach (var r in h.GetComponentsInChildren<Rigidbody>(true))
                {
                    rbs++;
                    if (r.isKinematic) kin++;
                }
                sb.Append($"  '{path}' active={h.gameObject.activeInHierarchy} "
                          + $"parts={parts.Length} rbs={rbs} kinematic={kin} pos={h.transform.position}\n");
            }

            LoggerInstance.Msg(sb.ToString());
        }

        /// <summary>
        /// For each enabled, non-trigger collider on the claws, queries all layers (mask -1) for
        /// colliders inside its world bounds padded by 1 cm on every side, ignoring triggers. In
        /// onlyColliding mode it reports only pairs that actually collide and skips the joint dump.
        /// </summary>
        private void LogBlockers(GameObject claws, bool onlyColliding = false,
                                 HashSet<string> once = null, string when = "")
        {
            var cols = claws.GetComponentsInChildren<Collider>();
            int found = 0;
            foreach (var c in cols)
            {
                if (c == null || c.isTrigger || c.enabled == false) continue;
                Bounds b = c.bounds;
                var hits = UnityEngine.Physics.OverlapBox(b.center, b.extents + (Vector3.one * 0.01f),
                                                          Quaternion.identity, -1,
                                                          QueryTriggerInteraction.Ignore);
                foreach (var o in hits)
                {
                    // The claws' own colliders are skipped.
                    if (o == null || o.transform.IsChildOf(claws.transform)) continue;
                    // ComputePenetration returns the push-out direction and how far
                    // the pair overlap when they intersect
                    if (UnityEngine.Physics.ComputePenetration(
                            c, c.transform.position, c.transform.rotation,
                            o, o.transform.position, o.transform.rotation,
                            out Vector3 dir, out float dist))
                    {
                        // A pair counts as ignored when either the pair itself or its two layers
                        // are set to ignore each other.
                        bool ignored = UnityEngine.Physics.GetIgnoreCollision(c, o)
                                       || UnityEngine.Physics.GetIgnoreLayerCollision(c.gameObject.layer,
                                                                                      o.gameObject.layer);
                        // collision-ignored pairs are steady noise - only the
                        // full dump lists them.
                        if (onlyColliding && ignored) continue;
                        // one line per pair is enough.
                        if (once != null && once.Add(c.name + "|" + o.GetInstanceID()) == false) continue;
                        // Flesh is the SliceableObject found above the other collider's rigidbody;
                        // static colliders never have one.
                        var flesh = o.attachedRigidbody != null
                            ? o.attachedRigidbody.GetComponentInParent<SliceableObject>() : null;
                        LoggerInstance.Msg($"BLOCK{when} {c.name} x '{o.transform.root.name}/{o.name}' "
                                           + $"(layer {LayerMask.LayerToName(o.gameObject.layer)}, "
                                           + $"{(o.attachedRigidbody != null ? (o.attachedRigidbody.isKinematic ? "kinematic" : "dynamic") : "static")}) "
                                           + $"depth {dist * 100f:F1} cm push {dir.x:F2},{dir.y:F2},{dir.z:F2} "
                                           + $"{(ignored ? "IGNORED" : "COLLIDING")} "
                                           + (flesh != null ? $"flesh '{flesh.name}'" : ""));
                        found++;
                    }
                }
            }
            // The "nothing overlaps" line is written only in full mode.
            if (found == 0 && !onlyColliding) LoggerInstance.Msg("BLOCK nothing overlaps the claws");
            if (onlyColliding) return;

            // Dump the cut joints' state to see whether one is left behind.
            var wm = claws.GetComponent<SharpWeaponManager>();
            // The null-conditional returns quietly when the claws have no SharpWeaponManager or it
            // has no slash list.
            if (wm?.slashInfos == null) return;
            for (int i = 0; i < wm.slashInfos.Count; i++)
            {
                var info = wm.slashInfos[i];
                var j = info?.slashStickyJoint;
                // Each slash entry logs its sticky joint, or "none". A joint with no connected
                // body is reported as attached to the world.
                if (j == null) { LoggerInstance.Msg($"JOINT {i}: none"); continue; }
                LoggerInstance.Msg($"JOINT {i}: to '{(j.connectedBody != null ? j.connectedBody.name : "world")}' "
                                   + $"motion {j.xMotion}/{j.yMotion}/{j.zMotion} "
                                   + $"ang {j.angularXMotion}/{j.angularYMotion}/{j.angularZMotion} "
                                   + $"drive x {j.xDrive.positionSpring:F0}/{j.xDrive.positionDamper:F0}/{j.xDrive.maximumForce:F0} "
                                   + $"force {j.currentForce.magnitude:F0} N "
                                   + $"stab={info.hasBeenStabDetected} full={info.hasBeenFullStabbed}");
            }
        }

        // Measured drive: aim the claws straight ahead, move a dummy so its
        // chest sits just past the tips, then push the claws into it while
        // logging how deep the tips and the fist get.
        private IEnumerator DriveTest2(Side s, GameObject obj)
        {
            // The tag records three mode flags and ends both the setup line and the result line,
            // so runs can be compared.
            string tag = "stabfix=" + (!_oldStab) + " sharp=" + (ClawSharpness.Disabled ? "old" : "new")
                         + " lock=" + (!_noLock);
            // WC_DRIVESPEED sets the thrust speed in m/s; if it is missing or unparseable, 2 is
            // used.
            float speed = float.TryParse(Environment.GetEnvironmentVariable("WC_DRIVESPEED"), out var sp) ? sp : 2f;
            // MeasureKnuckles supplies the claws' direction and the knuckle centre, and every
            // later step depends on it.
            if (!MeasureKnuckles(s, out var ka))
            {
                LoggerInstance.Msg("DRIVE2 no hand"); yield break;
            }
            SliceableBodyPart chest = null;
            Transform body = null;
            // WC_DRIVEBODY is matched against the name of the StickHealth's grandparent and
            // defaults to "HatterDummy".
            string select = Environment.GetEnvironmentVariable("WC_DRIVEBODY") ?? "HatterDummy";
            foreach (var h in UnityEngine.Object.FindObjectsByType<StickHealth>(FindObjectsSortMode.None))
            {
                if (h == null || !h.gameObject.activeInHierarchy || h.transform.parent == null
                    || h.transform.parent.parent == null || h.transform.parent.parent.name != select)
                    continue;
                // Lowercasing makes the name match case-insensitive; the first part named
                // "middlechest" is used.
                foreach (var m in h.GetComponentsInChildren<SliceableBodyPart>())
                    if (m.name.ToLower() == "middlechest") { chest = m; break; }
                if (chest != null)
                {
                    // The filter above already guarantees a grandparent, so body is always that
                    // grandparent here.
                    body = h.transform.parent != null && h.transform.parent.parent != null ? h.transform.parent.parent : h.transform;
                    break;
                }
            }
            if (chest == null)
            {
                LoggerInstance.Msg("DRIVE2 no target"); yield break;
            }
            // The chest's first child collider supplies both the bounds and the raycasts.
            Collider col = chest.GetComponentInChildren<Collider>();
            Transform b1 = obj.transform.Find("Colliders/Blade1");
            var swm = obj.GetComponent<SharpWeaponManager>();
            float L = _clawLength.Value;
            // WC_FREEZE=1 pins the body (kinematic rigidbodies)
            bool freeze = Environment.GetEnvironmentVariable("WC_FREEZE") == "1";
            // Scripted pose changes are applied to this tracked controller transform.
            Transform ctrl = s.Hand.TrackedController;
            var paused = new List<UnityEngine.Behaviour>();
            // Behaviours whose type name holds "Pose" or "Track" are turned off so that tracking
            // does not overwrite the scripted controller pose. They are turned back on at the end,
            // and before each early yield break.
            foreach (var c in ctrl.GetComponents<UnityEngine.Behaviour>())
            {
                string tn = c.GetIl2CppType().Name;
                if (c.enabled && (tn.Contains("Pose") || tn.Contains("Track")))
                {
                    c.enabled = false;
                    paused.Add(c);
                }
            }
            // 1) put the hand in front of and below the camera
            var cam = Camera.main.transform;
            // Camera forward is projected onto the horizontal plane, and Cross(up, fwd) then gives
            // the horizontal direction to the camera's right.
            Vector3 flat = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            Vector3 fwd = flat.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Places the controller 22 cm ahead of and 30 cm below the camera, 12 cm to the side
            // of the hand in use, then waits 30 physics steps for the hand to follow.
            ctrl.position = cam.position + (fwd * 0.22f) - (Vector3.up * 0.3f) + right * (s.Left ? -0.12f : 0.12f);
            for (int i = 0; i < 30; i++) yield return new WaitForFixedUpdate();
            // Measuring and rotating a second time lets the second pass correct whatever error is
            // left after the hand settles from the first turn.
            for (int i = 0; i < 2; i++)
            {
                // 2) turn the controller so the claws aim straight ahead
                if (!MeasureKnuckles(s, out ka)) { foreach (var c in paused) if (c != null) c.enabled = true; yield break; }
                // Premultiplying by FromToRotation turns the controller in world space by the
                // angle between the measured claw direction and flat forward.
                ctrl.rotation = Quaternion.FromToRotation(ka.Dir, fwd) * ctrl.rotation;
                for (int t = 0; t < 30; t++) yield return new WaitForFixedUpdate();
            }
            if (!MeasureKnuckles(s, out ka)) { foreach (var c in paused) if (c != null) c.enabled = true; yield break; }
            var dir = ka.Dir;
            // The world position of the middle blade's tip is the reference for placing the body.
            Vector3 tipw = b1.TransformPoint(ClawVisuals.TipLocal(L));
            {
                // With WC_FREEZE, every rigidbody in the body is stopped and made kinematic. The
                // same step is repeated after the move.
                if (freeze)
                    foreach (var r in body.GetComponentsInChildren<Rigidbody>())
                    {
                        r.velocity = Vector3.zero;
                        r.angularVelocity = Vector3.zero;
                        r.isKinematic = true;
                    }
            }
            // 3) move the body so the chest's near face sits 3 cm past the tip
            Bounds cb = col.bounds;
            // Depth is the bounds' half-size projected onto dir. For example, extents (0.10, 0.15,
            // 0.12) with dir (0, 0, 1) give 0.12.
            float depth = Vector3.Dot(cb.extents, new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z)));
            // Moves the body so the bounds centre lands depth + 3 cm past the tip, which puts the
            // near face 3 cm ahead. With depth 0.12 the centre ends up 15 cm beyond the tip.
            body.position += ((tipw + (dir * (depth + 0.03f))) - cb.center);
            // SyncTransforms pushes the moved transforms into physics before the later bounds
            // reads and raycasts.
            UnityEngine.Physics.SyncTransforms();
            if (freeze)
                foreach (var r in body.GetComponentsInChildren<Rigidbody>())
                {
                    r.velocity = Vector3.zero;
                    r.angularVelocity = Vector3.zero;
                    r.isKinematic = true;
                }
            for (int i = 0; i < 20; i++) yield return new WaitForFixedUpdate();
            if (!MeasureKnuckles(s, out ka)) { foreach (var c in paused) if (c != null) c.enabled = true; yield break; }
            // chest face planes (front = nearest ray hit along +dir, back = farthest along -dir)
            Vector3 o = col.bounds.center;
            // Each ray starts 1 m behind or ahead of the bounds centre and reaches 2 m, hitting
            // the chest's front or back face. A miss leaves that plane as NaN, which carries into
            // every relative reading.
            bool fF = col.Raycast(new Ray(o - (dir * 1f), dir), out var hf, 2f);
            bool fB = col.Raycast(new Ray(o + (dir * 1f), -dir), out var hb, 2f);
            float front = fF ? Vector3.Dot(hf.point, dir) : float.NaN;
            float back = fB ? Vector3.Dot(hb.point, dir) : float.NaN;
            // fist0 is the knuckle centre's coordinate along dir, so front - fist0 is how far the
            // chest face lies ahead of the knuckles.
            float fist0 = Vector3.Dot(ka.Centre, dir);
            LoggerInstance.Msg($"DRIVE2 '{body.name}': chest front {(front - fist0) * 100f:F0} cm / back {(back - fist0) * 100f:F0} cm "
                               + $"ahead of the knuckles (chest {(back - front) * 100f:F0} cm deep), claws aim "
                               + $"{Vector3.Angle(dir, fwd):F0} deg off straight ahead; thrust {speed} m/s; {tag}");
            Vector3 p0 = ctrl.position;
            Quaternion r0 = ctrl.rotation;
            ClawSharpness.ResetCounters();
            // WC_DRIVEDIST sets how far the controller is pushed and defaults to 0.42 m.
            float dist = float.TryParse(Environment.GetEnvironmentVariable("WC_DRIVEDIST"), out var dd) ? dd : 0.42f;
            // The maxima start at -9 m so the first real reading replaces them.
            float travel = 0f, maxTip = -9f, maxKnuckle = -9f;
            int maxJ = 0, steps = 0;
            string trace = "";
            bool blockLogged = false;
            var blockOnce = new HashSet<string>();
            ClawSharpness.Impulses.Clear();
            ClawSharpness.Tracing = true;
            ContactProbe.Register();
            ContactProbe.Impulses.Clear();
            // Probes go on every rigidbody under the hand root, the claws and the pelvis root,
            // except the claws' own bodies and bodies that already have a probe.
            var own = new List<Transform> { s.Hand.transform.root, obj.transform };
            var ped = PlayerStaticReferences.playerHexaPelvisStatic;
            if (ped != null) own.Add(ped.transform.root);
            ContactProbe.Own = own.ToArray();
            var probes = new List<ContactProbe>();
            foreach (var root in own)
                foreach (var rb in root.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb.GetComponent<ContactProbe>() != null) continue;
                    if (rb.transform.IsChildOf(obj.transform)) continue;
                    probes.Add(rb.gameObject.AddComponent<ContactProbe>());
                }
            LoggerInstance.Msg($"PROBE on {probes.Count} player rigidbodies (roots: " +
                               string.Join(", ", own.ConvertAll(r => r.name)) + ")");
            // The controller stops at dist, but the loop keeps running until travel reaches dist +
            // speed * 0.5, which holds the push for another half second. At 2 m/s and 0.42 m, that
            // is about 0.21 s of motion plus 0.5 s of hold.
            while (travel < dist + speed * 0.5f)
            {
                yield return new WaitForFixedUpdate();
                // Each physics step adds speed * fixedDeltaTime, for example 4 cm per step at 2
                // m/s with a 0.02 s step.
                travel += speed * Time.fixedDeltaTime;
                ctrl.position = p0 + dir * Mathf.Min(travel, dist);
                // The rotation is reapplied every step so only the position changes during the
                // thrust.
                ctrl.rotation = r0;
                if (b1 == null) break;
                // All depths are coordinates along dir measured from the chest's front plane, so
                // positive values are past the front face.
                float tipA = Vector3.Dot(b1.TransformPoint(ClawVisuals.TipLocal(L)), dir);
                float knuckA = MeasureKnuckles(s, out var kk) ? Vector3.Dot(kk.Centre, dir) : float.NaN;
                maxTip = Mathf.Max(maxTip, tipA - front);
                maxKnuckle = Mathf.Max(maxKnuckle, knuckA - front);
                if (swm != null && swm.slashInfos != null) maxJ = Math.Max(maxJ, swm.slashInfos.Count);
                var limbGo = PlayerStaticReferences.playerHexaPelvisStatic;
                float limbA = limbGo != null ? Vector3.Dot(limbGo.transform.position, dir) - front : float.NaN;
                float ctrlA = Vector3.Dot(ctrl.position, dir) - front;
                // Each step logs newly colliding pairs, deduplicated across the whole run by
                // blockOnce and tagged with the current tip depth.
                LogBlockers(obj, onlyColliding: true, once: blockOnce, when: $" @{(tipA - front) * 100f:F0}cm");
                // A single full dump is taken once travel reaches 0.45 m, which falls in the hold
                // phase when the default 0.42 m distance is used.
                if (!blockLogged && travel >= 0.45f)
                {
                    blockLogged = true;
                    LoggerInstance.Msg($"BLOCK mid-stab: tip {(tipA - front) * 100f:F0} cm, ctrl {(Vector3.Dot(ctrl.position, dir) - front) * 100f:F0} cm, joints {swm?.slashInfos?.Count ?? -1}");
                    LogBlockers(obj);
                }
                // A trace sample is added on steps 0, 6, 12 and so on, which keeps the trace line
                // short.
                if (steps++ % 6 == 0)
                    trace += $" [{Mathf.Min(travel, dist) * 100f:F0}cm: ctrl {ctrlA * 100f:F0} tip {(tipA - front) * 100f:F0} fist {(knuckA - front) * 100f:F0} pelvis {limbA * 100f:F0} j{swm?.slashInfos?.Count ?? -1}]";
            }
            LoggerInstance.Msg("DRIVE2 trace (cm relative to the chest front):" + trace);
            ClawSharpness.Tracing = false;
            // The thresholds drop small impulses: 0.01 N*s on the claws and 0.5 N*s on the
            // player's bodies.
            foreach (var kv in ClawSharpness.Impulses)
                if (kv.Value > 0.01f) LoggerInstance.Msg($"IMPULSE {kv.Value:F2} N*s on {kv.Key}");
            foreach (var kv in ContactProbe.Impulses)
                if (kv.Value > 0.5f) LoggerInstance.Msg($"PLAYER IMPULSE {kv.Value:F1} N*s on {kv.Key}");
            // The probes added for this run are destroyed, and a final full overlap and joint dump
            // follows.
            foreach (var pr in probes) if (pr != null) UnityEngine.Object.Destroy(pr);
            LogBlockers(obj);
            // The tip counts as having gone through when its deepest reading in centimetres is
            // greater than the chest's depth.
            float chestCm = (back - front) * 100f;
            LoggerInstance.Msg($"DRIVE2 RESULT: deepest tip {maxTip * 100f:F1} cm into the chest (chest is {chestCm:F0} cm deep -> "
                               + $"{(maxTip * 100f > chestCm ? "WENT THROUGH" : "did not go through")}), fist got to {maxKnuckle * 100f:F1} cm, "
                               + $"cut joints max {maxJ}, slashes={ClawSharpness.Slashes} slices={ClawSharpness.Slices}, "
                               + $"lock skipped {s.SkippedInCut}; {tag}");
            _shotW = 1280; _shotH = 960;
            // The side camera sits 0.9 m out perpendicular to the thrust and 15 cm up, looking at
            // the chest centre. The file name records the sharpness mode.
            Vector3 bside = Vector3.Cross(dir, Vector3.up).normalized;
            Shot(o + (bside * 0.9f) + (Vector3.up * 0.15f), o, ShotDir + "\\drive2_" + (ClawSharpness.Disabled ? "old" : "new") + ".png", Vector3.up, 55f);
            // Restores the controller pose taken before the thrust and turns the paused tracking
            // behaviours back on.
            ctrl.position = p0;
            ctrl.rotation = r0;
            foreach (var c in paused)
                if (c != null) c.enabled = true;
            LoggerInstance.Msg("DRIVE test done");
        }
    }
}
