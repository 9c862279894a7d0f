/*
 * Builds a three-blade melee weapon for one hand and manages it from spawn to removal. BuildRaw
 * assembles an inactive root with a rigidbody, grab handle, blade meshes, edge, tip and trigger
 * colliders, slash lines and a stab rail. It wires these into a MeleeWeaponWrapper whose weapon
 * asset comes from GetSo, which builds it once and caches it. After spawning, coroutines fit the
 * claws to the knuckles (SnapToKnuckles) and re-run sharpness, sever and blood setup a few frames
 * later. SnapToKnuckles and SetupBloodSoon stop when the object is destroyed, and SnapToKnuckles
 * also stops once the Side no longer points at it. Retract clears that Side state, and
 * SampleRendered, PhotoSet and DescribePaint are diagnostics.
 */
using System;
using System.Linq;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WolverineClaws
{
    public partial class ClawsMod : MelonMod
    {
        /// <summary>
        /// Keeps running maxima of how far the middle blade's base sits from the middle knuckle
        /// base point (centimetres, so a 3 mm gap adds 0.3) and how far its up axis tilts from the
        /// knuckle direction (degrees). This method never lowers them.
        /// </summary>
        private void SampleRendered()
        {
            // Only the right hand is sampled, and only while a swing is active.
            if (!_swingActive || _right.Claws == null) return;
            if (!MeasureKnuckles(_right, out var a, false)) return;
            var b = _right.Claws.transform.Find("Colliders/Blade1");
            if (b == null) return;
            _renderedWorstD = Mathf.Max(_renderedWorstD, Vector3.Distance(b.position, a.Base[1]) * 100f);
            _renderedWorstA = Mathf.Max(_renderedWorstA, Vector3.Angle(b.up, a.Dir));
            _renderedSamples++;
        }

        // Deferred phase 2: the knuckle frame is only right once the fingers have closed around it, which
        // can take several frames.
        private System.Collections.IEnumerator SnapToKnuckles(Side s, GameObject obj)
        {
            // The first knuckle measurement is taken only after 0.15 s of game time, so the grab
            // has settled first.
            var until = Time.time + 0.15f;  // let the grab land first
            while (Time.time < until) yield return null;
            // A retract or a newer spawn replaces s.Claws, so this coroutine stops rather than
            // moving claws it no longer owns.
            if (obj == null || s.Claws != obj) yield break;
            // Prefer the moment of peak flex: once the fist opens the knuckle line straightens and smears.
            var deadline = Time.time + 0.6f;
            // Polls for up to 0.6 s until the curl reaches 40% of the span, for example |Curl| of
            // at least 0.032 when Span is 0.08. On timeout the loop just ends and the snap below
            // is measured anyway.
            while (Time.time < deadline)
            {
                if (obj == null || s.Claws != obj) yield break;
                if (MeasureKnuckles(s, out var probe, false) && Mathf.Abs(probe.Curl) >= probe.Span * 0.4f) break;
                yield return null;
            }
            // The final measure passes true, unlike the probes. If it fails, the blades are still
            // shown so the claws never stay hidden, but no anchor is stored.
            if (!MeasureKnuckles(s, out var snap, true))
            {
                SetBladesVisible(obj, true);
                yield break;
            }

            if (!_noLock)
            {
                // Adopt the snap as the grip: from here the claw's pose is the lock, less whatever the slide
                // leaves out.
                StoreHandAnchor(s, in snap);
                var cRb = obj.GetComponent<Rigidbody>();
                // The claw starts pushed out by half its length, capped at 1.3 times the knuckle
                // span. Claw length 0.3 with span 0.08 gives min(0.15, 0.104) = 0.104.
                s.Slide = Mathf.Min(_clawLength.Value * 0.5f, snap.Span * 1.3f);
                LockToKnuckles(s);
                // Assigning centerOfMass, even to its current value, stops Unity recomputing it
                // from the colliders, so the mass centre stays where it is now.
                if (cRb != null) cRb.centerOfMass = cRb.centerOfMass;
                // Blades appear only after the lock pose is in place, so the pre-snap pose is
                // never seen.
                SetBladesVisible(obj, true);

                // Slide retract: ease the claw back to the knuckles over 0.07s.
                var full = s.Slide;
                var slideStart = Time.time;
                // The loop runs a frame-rate dependent number of times and may end before u
                // reaches 1, which is why Slide is set to zero afterwards.
                while (Time.time - slideStart < 0.07f)
                {
                    if (obj == null || s.Claws != obj) yield break;
                    var u = (Time.time - slideStart) / 0.07f;
                    // Quadratic ease-in: at u = 0.5 three quarters of the slide remain, and the
                    // remaining quarter goes in the second half.
                    s.Slide = full * (1f - u * u);
                    yield return null;
                }
                s.Slide = 0f;
                // Waits half a second before re-measuring the open fist.
                until = Time.time + 0.5f;
                while (Time.time < until) yield return null;
                if (obj == null || s.Claws != obj) yield break;
                // Re-anchor from this clean open-fist window: grabs knock the dorsal forward and it no
                // longer matches the retained one.
                if (MeasureKnuckles(s, out var clean, false)) StoreHandAnchor(s, in clean);
                yield break;
            }

            // ------- free-floating fallback (WC_NOLOCK=1) -------
            var anchor = ToLocal(obj, in snap);
            var slide = Mathf.Min(_clawLength.Value * 0.5f, anchor.Span * 1.3f);
            // The first placement uses the full slide, then the same 0.07 s quadratic ease as the
            // lock path brings it to zero.
            ApplyAnchor(obj, in anchor, slide);
            SetBladesVisible(obj, true);
            var t0 = Time.time;
            while (Time.time - t0 < 0.07f)
            {
                if (obj == null || s.Claws != obj) yield break;
                var u = (Time.time - t0) / 0.07f;
                ApplyAnchor(obj, in anchor, slide * (1f - u * u));
                yield return null;
            }

            if (obj == null || s.Claws != obj) yield break;
            // An explicit zero-slide placement, because the easing loop can stop short of u = 1.
            ApplyAnchor(obj, in anchor, 0f);
            until = Time.time + 0.5f;
            while (Time.time < until) yield return null;
            if (obj == null || s.Claws != obj) yield break;
            // Settle measure: if the fist held through it, that same position is the grip. Otherwise the
            // current anchor stays.
            if (MeasureKnuckles(s, out var settle, false))
            {
                // A successful settle measure replaces the anchor; if the measure fails, the
                // zero-slide anchor above stays.
                var settled = ToLocal(obj, in settle);
                ApplyAnchor(obj, in settled, 0f);
            }
        }

        private System.Collections.IEnumerator ReapplySharpness(GameObject obj)
        {
            // Waits five frames before the first application, then repeats both calls once more
            // after another 0.5 s.
            for (var i = 0; i < 5; i++) yield return null;
            ClawSharpness.Apply(obj, LoggerInstance);
            ClawSever.Add(obj, LoggerInstance);
            // Some game-side reset re-runs on deform/spawn beyond the first frames; once more a beat later.
            var until = Time.time + 0.5f;
            while (Time.time < until) yield return null;
            ClawSharpness.Apply(obj, LoggerInstance);
            ClawSever.Add(obj, LoggerInstance);
        }

        private System.Collections.IEnumerator SetupBloodSoon(GameObject obj)
        {
            // Colliders are named (Blade0..2) at build time; wait a few frames so the hooks land on final
            // instances.
            for (var i = 0; i < 3; i++) yield return null;
            // The object may have been destroyed during the wait.
            if (obj == null) yield break;
            var ok = 0;
            // Each blade gets its own try, so one failed registration does not stop the others. ok
            // counts only registrations that returned true.
            for (var i = 0; i < 3; i++)
            {
                var tr = obj.transform.Find($"Colliders/Blade{i}");
                if (tr == null) continue;
                try
                {
                    if (ClawBlood.Register(tr.GetComponent<PaintTarget>(), tr.GetComponent<Renderer>(), ClawVisuals.MetalMaterial, LoggerInstance)) ok++;
                }
                catch (Exception e) { LoggerInstance.Warning($"Blood setup on Blade{i}: {e.Message}"); }
            }
            // A shortfall is always warned about, but a full success is logged only in auto-test
            // mode.
            if (ok < 3) LoggerInstance.Warning($"Blood ready on {ok}/3 claws");
            else if (_autoTest) LoggerInstance.Msg("Blood ready on 3/3 claws");
        }

        private void Retract(Side s)
        {
            try
            {
                // Releases only if this hand is currently holding this claw's grabbable. Any
                // exception is caught so the cleanup below still runs.
                if (s.Hand != null && s.Grabbable != null && s.Hand.GrabbedTarget == s.Grabbable)
                    s.Hand.ForceRelease();
            }
            catch (Exception e) { LoggerInstance.Warning("Release: " + e.Message); }
            // Blood data is released before the object is destroyed.
            if (s.Claws != null) { ClawBlood.Release(s.Claws); Object.Destroy(s.Claws); }
            // Nulling Claws makes any running SnapToKnuckles see s.Claws != obj and stop on its
            // next check.
            s.Claws = null;
            s.Grabbable = null;
            s.Anchored = false;
            s.AnchorRef = null;
            s.Slide = 0f;
            LoggerInstance.Msg($"Claws retracted ({Name(s)})");
        }

        /// <summary>
        /// Short side tag used in log lines.
        /// </summary>
        private static string Name(Side s) => s.Left ? "L" : "R";

        // ---------- build ----------

        // Melee weapon assets expose a blood texture resolution, so: a copy of a built-in sharp weapon
        // (katana preferred) with fine blood. The clone is inert elsewhere and no other mod can touch it.
        private MeleeScriptableObject GetSo()
        {
            // Built once and shared by every claw build afterwards.
            if (_baseSo != null) return _baseSo;
            // FindObjectsOfTypeAll also finds loaded assets that are not in a scene.
            var all = Resources.FindObjectsOfTypeAll<MeleeScriptableObject>();
            LoggerInstance.Msg("Melee SOs: " + string.Join(", ", all.Select(a => $"{a.name}({a.meleeWeaponType})")));
            MeleeScriptableObject baseV = null;
            // Preference order, first match wins. The name test is case-insensitive through
            // ToLower, and only Sharp-typed assets qualify.
            foreach (var pref in new[] { "katana", "machete", "knife", "dagger", "sword" })
            {
                baseV = all.FirstOrDefault(a => a.meleeWeaponType == MeleeWeaponType.Sharp && a.name.ToLower().Contains(pref));
                if (baseV != null) break;
            }
            // With no keyword match, any Sharp asset is used.
            if (baseV == null)
                baseV = all.FirstOrDefault(a => a.meleeWeaponType == MeleeWeaponType.Sharp);
            MeleeScriptableObject so;
            if (baseV != null)
            {
                // A copy is edited so the source weapon's asset keeps its own values.
                so = UnityEngine.Object.Instantiate(baseV);
                LoggerInstance.Msg("Claw stats cloned from " + baseV.name);
            }
            else
            {
                // With no sharp asset at all, a fresh instance gets hand-set baseline values.
                so = ScriptableObject.CreateInstance<MeleeScriptableObject>();
                so.hitSoundsType = HitSoundsType.SharpMetal;
                so.firstColliderAudioTag = "Sharp";
                so.firstColliderTagAudioClips = new Il2CppReferenceArray<AudioClip>(0);
                so.secondColliderTagAudioClips = new Il2CppReferenceArray<AudioClip>(0);
                so.damageThreshold = 8;
                so.bluntHitForceMultiplier = 2f;
                so.minVelocityForBluntForceMultiplier = 1.5f;
                so.sliceThreshold = 20;
                LoggerInstance.Msg("No built-in sharp SO found; using LongDagger defaults");
            }
            // These overrides apply to both the cloned and the fresh asset.
            so.name = "AdamantiumClaws";
            so.weaponName = "Adamantium Claws";
            so.meleeWeaponType = MeleeWeaponType.Sharp;
            so.bloodTextureResolution = TextureResolution.x512;
            so.grabHandAngleOffset = Vector3.zero;
            so.shouldScaleInSocket = false;
            so.stabberSharpness = StabberSharpness.ExtremelySharp;
            so.canStabberRunThrough = true;
            so.yourSteamId = 0;
            // New sharpness-system parameters unless WC_OLDSHARP=1; the old system keeps the cloned thresholds.
            if (!_oldSharp)
            {
                so.useNewSharpnessSettings = true;
                so.damageThreshold = 0;
                so.sliceThreshold = 0;
                so.slicePower = 3;
                so.slashingDamage = 300;
                so.frictionCoefficient = 0.02f;
                so.flatStabFrictionMultiplier = 0.05f;
                so.tipAndBaseCanStab = false;
                so.areaForMaximumChop = 0.075f;
                so.stabDepthForMaxStabMultiplier = 0.02f;
                so.areaForMaximumStab = 0.05f;
                so.chopLockVelocityThreshold = 0.3f;
                so.chopUnlockForceThreshold = 25;
                so.chopInstantUnlockForceThreshold = 50;
                so.stabLockVelocityThreshold = 0.5f;
                so.stabUnlockForceThreshold = 25;
                so.stabInstantUnlockForceThreshold = 50;
                so.useStabOutsideLockForces = true;
                so.stabUnlockOutsideForceThreshold = 25;
                so.stabInstantUnlockOutsideForceThreshold = 50;
            }
            // Keeps the cached asset alive across scene loads so _baseSo stays valid.
            Object.DontDestroyOnLoad(so);
            _baseSo = so;
            return so;
        }

        /// <summary>
        /// Returns the root inactive. The out arrays are the same instances assigned to the
        /// wrapper, and the caller activates the root.
        /// </summary>
        private GameObject BuildRaw(Side s, out MeleeScriptableObject so, out Il2CppReferenceArray<GameObject> grabObjs, out Il2CppReferenceArray<Collider> stabCols, out MeleeWeaponWrapper wrapper)
        {
            so = GetSo();
            // Three parallel, narrow, forward-pointing claws: dual-sided slash edges per claw, stab points,
            // slice triggers along each blade.
            var length = _clawLength.Value;
            var spacing = _clawSpacing.Value;

            var claws = new GameObject("WolverineClawsRaw");
            // Deactivated first so components added below do not run Awake or OnEnable until the
            // wrapper is fully configured.
            claws.SetActive(false);
            var body = claws.AddComponent<Rigidbody>();
            body.mass = 1.2f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Blade plane: blade direction = hand back (along the knuckles) plus extend + yaw + pitch.
            var q = Quaternion.Euler(_clawPitch.Value, _clawYaw.Value, 0f) * Quaternion.LookRotation(Vector3.right, Vector3.forward);
            var forward = q * Vector3.up;
            var knuckleOff = forward * _knuckleOffset.Value;

            var colRoot = new GameObject("Colliders");
            colRoot.transform.SetParent(claws.transform, false);

            // Grab handle: a capsule at the collider root.
            var handle = new GameObject("Handle") { tag = "Handle" };
            handle.transform.SetParent(colRoot.transform, false);
            var handleCap = handle.AddComponent<CapsuleCollider>();
            handleCap.radius = 0.015f;
            handleCap.height = 0.1f;
            handleCap.direction = 1;

            var claw = ClawVisuals.GetMaterial(LoggerInstance);
            var bladeCols = new Collider[3];
            var slash = new MeleeWeaponWrapper.SlashLineInfo[3];
            var bladeObjs = new GameObject[6];  // Il2Cpp copies a managed array handed to a setter, so the lists
                                                // below get the RETURNED Il2Cpp arrays assigned in place.
            var ap = q * Vector3.forward;
            for (var i = 0; i < 3; i++)
            {
                // Claws sit along local up at -spacing, 0 and +spacing. The middle one is full
                // length and the outer ones are 94%, so length 0.3 gives 0.282.
                var off = knuckleOff + Vector3.up * ((i - 1) * spacing);
                var cl = i == 1 ? length : length * 0.94f;
                // Splay: outer claws toe outward, the sign picked per claw from its offset.
                var rot = q;
                if (i != 1 && _clawSplay.Value != 0f)
                {
                    var qa = Quaternion.AngleAxis(_clawSplay.Value, ap);
                    var qb = Quaternion.AngleAxis(-_clawSplay.Value, ap);
                    // Of the two splay rotations, keeps the one whose tipped direction leans
                    // toward the same side as the claw's offset, so each outer claw fans away from
                    // the middle.
                    rot = ((Vector3.Dot(qa * forward, Vector3.up) * (i - 1) > 0f) ? qa : qb) * q;
                }

                var blade = new GameObject($"Blade{i}") { tag = "Sharp" };
                blade.transform.SetParent(colRoot.transform, false);
                blade.transform.localPosition = off;
                blade.transform.localRotation = rot;
                blade.AddComponent<MeshFilter>().sharedMesh = ClawVisuals.ClawMesh(cl);
                var mr = blade.AddComponent<MeshRenderer>();
                if (claw != null) mr.sharedMaterial = claw;
                var edge = blade.AddComponent<BoxCollider>();
                // The edge box covers 92% of the blade, and its centre at 46% makes it run from
                // the base to 92%. For cl = 0.3 its z offset is -0.003375.
                edge.size = new Vector3(0.0052f, cl * 0.92f, 0.0171f);
                edge.center = new Vector3(0f, cl * 0.46f, -0.045f * cl * 0.25f);

                var tipCol = new GameObject($"Stabber{i}") { tag = "Sharp" };
                tipCol.transform.SetParent(blade.transform, false);
                tipCol.transform.localPosition = ClawVisuals.TipLocal(cl);
                var stab = tipCol.AddComponent<SphereCollider>();
                stab.radius = 0.0075f;
                // The tip spheres, not the edge boxes, become the wrapper's stabbing colliders.
                bladeCols[i] = stab;

                // Dual-sided slash plane per claw at full claw length.
                var b0 = ClawVisuals.MidLocal(0.05f, cl);
                var f = ClawVisuals.TipLocal(cl);
                var slashUp = Vector3.back;
                // The slash forward marker is Vector3.back made perpendicular to the base-to-tip
                // line and placed 3 cm from the bottom point.
                var slashForward = Vector3.ProjectOnPlane(slashUp, (f - b0).normalized).normalized;
                var pts = Child(blade, "SlashPoints", Vector3.zero);
                var mw = new MeleeWeaponWrapper.SlashLineInfo
                {
                    slashBottom = Child(pts, "Bottom", b0).transform,
                    slashTop = Child(pts, "Top", f).transform,
                    slashForward = Child(pts, "Forward", b0 + slashForward * 0.03f).transform,
                    // Edge box only under WC_OLDSTAB=1; otherwise the tip sphere may slice too.
                    allowedColliders = new Il2CppReferenceArray<Collider>(_oldStab ? new Collider[] { edge } : new Collider[] { edge, stab })
                };
                slash[i] = mw;
                bladeObjs[i] = blade;
                // Blades fill slots 0 to 2 and tips fill slots 3 to 5. The WC_OLDSTAB branch
                // relies on this layout when it takes only the first three.
                bladeObjs[3 + i] = tipCol;

                // Two trigger capsules per blade, at sgn = -1 and +1, sit 2 cm either side of the
                // edge box centre in z and span 90% of the blade.
                for (var sgn = -1; sgn <= 1; sgn += 2)
                {
                    var trig = new GameObject("SliceTrigger");
                    trig.transform.SetParent(blade.transform, false);
                    trig.transform.localPosition = new Vector3(0f, cl * 0.5f, -0.045f * cl * 0.25f + sgn * 0.02f);
                    var tc = trig.AddComponent<CapsuleCollider>();
                    tc.isTrigger = true;
                    tc.radius = 0.01f;
                    tc.height = cl * 0.9f;
                    tc.direction = 1;
                }
            }

            // Midpoint of the middle claw's line: the knuckle offset plus half the length along
            // the blade direction.
            var midP = knuckleOff + forward * (length * 0.5f);
            var slicePlane = GameObject.CreatePrimitive(PrimitiveType.Quad);
            slicePlane.name = "SlicePlane";
            // DestroyImmediate removes the quad's collider at once so it never touches physics.
            // The renderer is disabled too, leaving only its transform.
            Object.DestroyImmediate(slicePlane.GetComponent<Collider>());
            slicePlane.GetComponent<MeshRenderer>().enabled = false;
            slicePlane.transform.SetParent(claws.transform, false);
            slicePlane.transform.localPosition = midP;
            slicePlane.transform.localRotation = q * Quaternion.Euler(0f, 0f, 90f);

            // One stab rail through the claws' midpoint, spanning the full claw length.
            var stabLine = new GameObject("StabLine");
            stabLine.transform.SetParent(claws.transform, false);
            stabLine.transform.localPosition = midP;
            stabLine.transform.localRotation = q;
            // The tip and base markers sit half a length either side of the midpoint, so the rail
            // spans the full claw length.
            Child(stabLine, "StabTip", new Vector3(0f, length * 0.5f, 0f));
            Child(stabLine, "StabBase", new Vector3(0f, -length * 0.5f, 0f));

            var gpRoot = Child(claws, "GrabPoints", Vector3.zero);
            Child(gpRoot, "GrabPoint", Vector3.zero).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            var tb = Child(claws, "GrabTopAndBottom", Vector3.zero);
            // Top and bottom 5cm either side of the origin.
            Child(tb, "Top", new Vector3(0f, 0.05f, 0f));
            Child(tb, "Bottom", new Vector3(0f, -0.05f, 0f));

            // An orient marker 5 cm up the root's local y.
            Child(claws, "orient", Vector3.up * 0.05f);

            wrapper = claws.AddComponent<MeleeWeaponWrapper>();
            wrapper.meleeWeaponSO = so;
            // Only the handle capsule's object counts for grab detection.
            grabObjs = new Il2CppReferenceArray<GameObject>(new[] { handle });
            stabCols = new Il2CppReferenceArray<Collider>(bladeCols);
            wrapper.collidersForDetectingGrab = grabObjs;
            wrapper.stabbingColliders = stabCols;
            // Empty arrays, not null, for the unused lists.
            wrapper.multipleStabLines = false;
            wrapper.stabColliders = new Il2CppReferenceArray<Collider>(0);
            wrapper.stabLines = new Il2CppReferenceArray<GameObject>(0);
            wrapper.grabPointObjects = new Il2CppReferenceArray<GameObject>(0);
            wrapper.grabTopAndBottomObjects = new Il2CppReferenceArray<GameObject>(0);
            // The old-sharpness build returns here, before useNewSharpnessSettings and the blade
            // and slash data below.
            if (_oldSharp)
            {
                // Old sharpness config: no blade colliders or slash lines; kept for A/B.
                wrapper.bladeColliders = new Il2CppReferenceArray<GameObject>(0);
                wrapper.slashLines = new Il2CppReferenceArray<MeleeWeaponWrapper.SlashLineInfo>(0);
                wrapper.customGrabPoints = new Il2CppReferenceArray<MeleeWeaponWrapper.MeleeGrabpoint>(0);
                return claws;
            }
            wrapper.useNewSharpnessSettings = true;
            // Only the new sharpness system enables the slice path. Angle windows made explicit.
            wrapper.bladeColliders = new Il2CppReferenceArray<GameObject>(_oldStab ? new[] { bladeObjs[0], bladeObjs[1], bladeObjs[2] } : bladeObjs);
            wrapper.bladeThickness = 0.0052f;
            wrapper.slashLines = new Il2CppReferenceArray<MeleeWeaponWrapper.SlashLineInfo>(slash);
            wrapper.isSlashDualSided = true;
            // Forward, up and stab angle windows are each 85 to 89.9 degrees.
            wrapper.slashForwardAngleRange = new Vector2(85f, 89.9f);
            wrapper.slashUpAngleRange = new Vector2(85f, 89.9f);
            wrapper.stabAngleRange = new Vector2(85f, 89.9f);
            wrapper.customGrabPoints = new Il2CppReferenceArray<MeleeWeaponWrapper.MeleeGrabpoint>(0);
            return claws;
        }

        /// <summary>
        /// Parents with worldPositionStays false, so pos is read as local to the parent.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 pos)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            return g;
        }

        private void PhotoSet(Side s, GameObject obj)
        {
            // Framing: offsets along the blade's own axes are the reliable framing.
            var blade = obj.transform.Find("Colliders/Blade1");
            // The outer blade is Blade2, with Blade0 as a fallback.
            var outer = obj.transform.Find("Colliders/Blade2") ?? obj.transform.Find("Colliders/Blade0");
            // These local functions capture blade and outer. P runs only after the null check
            // below, and Q only inside the outer != null block.
            Vector3 P(Vector3 local) => blade.TransformPoint(local);
            Vector3 Q(Vector3 local) => outer.TransformPoint(local);
            if (blade == null) { LoggerInstance.Warning("PHOTO: no middle blade"); return; }
            float L = _clawLength.Value;

            // Named still shots of the claw.
            var bx = blade.right; var by = blade.up; var bz = blade.forward;
            // Names in the shot directory get a photo_ prefix, separated by a backslash.
            var dir = ShotDir + "\\photo_";
            // One 1280 by 960 size for every shot in the set.
            _shotW = 1280; _shotH = 960;
            {
                var mid = P(ClawVisuals.MidLocal(0.5f, L));
                // Each shot is placed from a point on the blade plus offsets along the blade's own
                // right and forward axes, and aims at that point.
                Shot(mid + bx * 0.42f + bz * 0.02f, mid, dir + "01_full_claw.png", bz, 42f);
            }
            {
                var tip = P(ClawVisuals.MidLocal(0.93f, L));
                Shot(tip + bx * 0.075f + bz * 0.01f, tip, dir + "02_tip_side.png", bz, 32f);
            }
            if (outer != null)
            {
                var oy = outer.up; var oz = outer.forward;
                // Takes outer.right or its opposite, whichever points away from the middle blade,
                // so outer-blade shots frame it from the open side.
                var side = outer.right * (Vector3.Dot(outer.position - blade.position, outer.right) >= 0f ? 1f : -1f);
                var otip = Q(ClawVisuals.MidLocal(0.92f, L));
                Shot(otip + side * 0.09f + oz * 0.05f + oy * 0.02f, otip, dir + "03_tip_three_quarter.png", oz, 30f);
                var oe = Q(ClawVisuals.EdgeLocal(0.5f, L));
                Shot(oe + side * 0.1f - oz * 0.05f, oe, dir + "04_cutting_edge.png", oz, 22f);
                var oe2 = Q(ClawVisuals.EdgeLocal(0.55f, L));
                Shot(oe2 + side * 0.05f - oz * 0.025f, oe2, dir + "05_cutting_edge_macro.png", oz, 20f);
                var og = Q(ClawVisuals.GrindLocal(0.45f, L));
                Shot(og + side * 0.1f + oz * 0.015f, og, dir + "06_grind_line_and_flat.png", oz, 20f);
                var os = Q(ClawVisuals.MidLocal(0.4f, L));
                Shot(os + side * 0.12f, os, dir + "07_brushed_flat.png", oz, 18f);
                var on = Q(ClawVisuals.SpineLocal(0.4f, L));
                Shot(on + oz * 0.1f + side * 0.04f, on, dir + "08_spine.png", side, 22f);
                Shot(Q(ClawVisuals.MidLocal(1f, L)) + oy * 0.1f + side * 0.03f + oz * 0.01f, Q(ClawVisuals.MidLocal(0.6f, L)), dir + "09_profile_down_the_blade.png", oz, 25f);
            }
            // Knuckle exit and three-claw views.
            {
                var ke = P(ClawVisuals.MidLocal(0.04f, L));
                Shot(ke + bx * 0.13f + bz * 0.07f - by * 0.02f, ke + by * 0.02f, dir + "10_knuckle_exit_side.png", bz, 40f);
            }
            // The three-claw views are framed from a live knuckle measurement and are skipped if
            // none is available.
            if (MeasureKnuckles(s, out var a, false))
            {
                Shot(a.Centre + a.Dir * 0.48f + a.Dorsal * 0.07f, a.Centre + a.Dir * 0.08f, dir + "11_three_claws_front.png", a.Dorsal, 40f);
                Shot(a.Centre + a.Dorsal * 0.22f + a.Dir * 0.32f, a.Centre + a.Dir * 0.12f, dir + "12_three_claws_top.png", a.Dorsal, 50f);
                Shot(a.Centre - a.Axis * 0.4f + a.Dir * 0.15f + a.Dorsal * 0.1f, a.Centre + a.Dir * 0.15f, dir + "13_three_claws_angle.png", a.Dorsal, 45f);
            }
            LoggerInstance.Msg("PHOTO set done");
        }

        // Diagnostic description of a renderer's materials, mesh UVs and paint target.
        private string DescribePaint(Renderer r)
        {
            // Returns a single log line: material and shader names, UV and vertex counts when a
            // mesh filter exists, and PaintTarget state or "none".
            var pt = r.GetComponent<PaintTarget>();
            var mf = r.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            var mats = r.sharedMaterials;
            var sb = new System.Text.StringBuilder();
            sb.Append($"'{r.name}' mats={mats.Length}");
            // Null material slots are counted in mats but not described.
            foreach (var m in mats) if (m != null) sb.Append($" [{m.name} | {m.shader.name}]");
            if (mesh != null) sb.Append($" uv0={mesh.uv.Length} uv1={mesh.uv2.Length} verts={mesh.vertexCount}");
            if (pt == null) sb.Append(" PaintTarget=none");
            else sb.Append($" PaintTarget(valid={pt.validTarget} validMats={pt.validMaterialCount} setup={pt.setupComplete} size={pt.paintTextureSize} splatTex={(pt.splatTex != null ? pt.splatTex.width + "x" + pt.splatTex.height : "null")} worldPos={(pt.worldPosTex != null ? "yes" : "no")} meshCol={pt.bHasMeshCollider})");
            return sb.ToString();
        }
    }
}
