using HarmonyLib;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using MelonLoader;
using UnityEngine;

namespace WolverineClaws;

public partial class ClawsMod : MelonMod
{
    /// <summary>Reference test: a tip-edge thrust at the dummy's chest, but with the game's own
    /// MeleeWeaponWrapper in hand. It carries its own slicer and its own line setup: measured, not assumed.</summary>
    private System.Collections.IEnumerator RefWeaponTest(ClawsMod.Side s, UnityEngine.GameObject claws)
    {
        // Which weapon to drive at the body: Sabre (a plain non-sharp stick) or Sabre_Sharp, so this
        // shows whether a weapon MADE sharp cuts in this game, not merely whether the claw does.
        var wname = System.Environment.GetEnvironmentVariable("WC_DRIVEWEAPON") ?? "Sabre";
        float speed = float.TryParse(System.Environment.GetEnvironmentVariable("WC_DRIVESPEED"), out float parsedSpeed) ? parsedSpeed : 1f;
        // Give the hand back its own grab first (HVR access is main-thread-only).
        s.Claws = null; s.Grabbable = null; s.Anchored = false;
        try { s.Hand.ForceRelease(); } catch { }
        // Must run before Destroy, while the claws object still exists.
        ClawBlood.Release(claws);   // the next test.obj load is a new clone; free the shared-material pin
        Object.Destroy(claws);
        // Ten fixed steps pass before the weapon is searched for, so the old claws are gone and
        // the hand is free.
        for (int i = 0; i < 10; i++) yield return new WaitForFixedUpdate();   // let Update's retarget run so it does not put the claws back
        Il2Cpp.MeleeWeaponWrapper weapon = null;
        // The shortest name holding wname wins, so "Sabre" never drives Sabre_Sharp.
        foreach (var mw in Object.FindObjectsByType<Il2Cpp.MeleeWeaponWrapper>(FindObjectsSortMode.None))
            if (mw != null && mw.name.Contains(wname) && (weapon == null || mw.name.Length < weapon.name.Length)) weapon = mw;
        if (weapon == null) { LoggerInstance.Msg("REF no weapon '" + wname + "'"); yield break; }
        var wHvr = weapon.GetComponent<HVRGrabbable>();
        bool ok = false;
        try { ok = s.Hand.TryGrab(wHvr, true); } catch (System.Exception e) { LoggerInstance.Msg("REF grab: " + e.Message); }
        // Sixty fixed steps let the grab settle before the stab line is read from the weapon's
        // transforms.
        for (int i = 0; i < 60; i++) yield return new WaitForFixedUpdate();
        // The weapon's stab line: its slasher boxes first, raw debug transforms as a fallback.
        Transform top = null, bottom = null;
        if (weapon.slashLines != null && weapon.slashLines.Length > 0 && weapon.slashLines[0] != null)
        {
            top = weapon.slashLines[0].slashTop; bottom = weapon.slashLines[0].slashBottom;
        }
        // The debug-transform search runs only when no slash line gave a top; it can still leave
        // bottom unset, which the next check catches.
        if (top == null)
            foreach (var t in weapon.GetComponentsInChildren<Transform>(true))
            { if (t.name == "StabTip") top = t; if (t.name == "StabBase") bottom = t; }
        if (top == null || bottom == null) { LoggerInstance.Msg("REF weapon has no stab line"); yield break; }
        // Orient the blade's own edge at the chest, same as the claws.
        var ctrl = s.Hand.TrackedController;
        var paused = new System.Collections.Generic.List<UnityEngine.Behaviour>();
        // Pose and tracking behaviours would overwrite the controller transform each frame; they
        // are switched off here and re-enabled at the end, only those that were enabled.
        foreach (var b in ctrl.GetComponents<UnityEngine.Behaviour>())
        { var tn = b.GetIl2CppType().Name; if (b.enabled && (tn.Contains("Pose") || tn.Contains("Track"))) { b.enabled = false; paused.Add(b); } }

        Vector3 towardChest = Vector3.ProjectOnPlane(s.Hand.transform.position - UnityEngine.Camera.main.transform.position, Vector3.up).normalized;
        Vector3 bladeDir = (top.position - bottom.position).normalized;
        // Rotates the controller so the blade's current bottom-to-top direction points
        // horizontally away from the camera through the hand.
        ctrl.rotation = Quaternion.FromToRotation(bladeDir, towardChest) * ctrl.rotation;
        for (int i = 0; i < 60; i++) yield return new WaitForFixedUpdate();
        Vector3 dir = (top.position - bottom.position).normalized;

        // Pin a chest collider and let the tip pass through it.
        Il2Cpp.SliceableBodyPart part = null; UnityEngine.Transform body = null;
        foreach (var sh in Object.FindObjectsByType<Il2CppActiveRagdoll.StickHealth>(FindObjectsSortMode.None))
        {
            if (sh == null || !sh.gameObject.activeInHierarchy) continue;
            // Only a StickHealth whose grandparent is named HatterDummy counts; body is set from
            // the first such one even if it has no middlechest.
            if (sh.transform.parent?.parent?.name != "HatterDummy") continue;
            foreach (var p in sh.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>())
                if (p.name.ToLower() == "middlechest") { part = p; break; }
            body = sh.transform.parent.parent; break;
        }
        if (part == null) { foreach (var b in paused) if (b != null) b.enabled = true; LoggerInstance.Msg("REF no dummy"); yield break; }
        // The whole dummy, not just the grabbed part: a real swing hits the arm too.
        foreach (var r in body.GetComponentsInChildren<UnityEngine.Rigidbody>()) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; r.isKinematic = true; }
        var col = part.GetComponentInChildren<UnityEngine.Collider>();
        // Put the collider just past the tip, entering from the tip's side.
        float halfExtent = Vector3.Dot(col.bounds.extents, new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z)));
        // Shifts the whole dummy so the collider's centre sits halfExtent + 8 cm past the blade
        // tip along the thrust; the tip therefore starts just outside the front face. halfExtent
        // is the box's extent projected on the thrust axis, e.g. extents (0.15, 0.2, 0.1) and a
        // thrust along x give 15 cm, so the centre lands 23 cm beyond the tip.
        body.position += top.position + dir * (halfExtent + 0.08f) - col.bounds.center;
        Physics.SyncTransforms();
        for (int i = 0; i < 20; i++) yield return new WaitForFixedUpdate();   // let a core flush shove it too

        // Measured, not assumed: which face is nearer the thrust direction. A ray from that face out
        // the other side finds THAT edge whatever the bounds' orientation.
        var centre = col.bounds.center;
        // Each ray starts one metre outside the centre and looks back in, so it hits the face
        // nearest its start; both stay within the 2 m range for any collider under a metre deep.
        col.Raycast(new Ray(centre - dir, dir), out var fRay, 2f);
        col.Raycast(new Ray(centre + dir, -dir), out var bRay, 2f);
        // frontT and backT are positions along the thrust axis, so backT - frontT is the chest's
        // depth along it, and the tip's depth is its own projection minus frontT.
        float frontT = Vector3.Dot(fRay.point, dir), backT = Vector3.Dot(bRay.point, dir);
        var swm = weapon.GetComponent<Il2Cpp.SharpWeaponManager>();
        ClawSharpness.ResetCounters();
        var p0 = ctrl.position; var r0 = ctrl.rotation;
        // The claws thrust well inside the body, so the drive must too: otherwise the tip never
        // crosses the measured border and "did not go through" says nothing about the cut.
        float dist = 0.6f;
        float travelled = 0f, maxTip = -9f; int maxJ = 0;
        // The hand stops at dist, but the loop runs another half second of frames (speed * 0.5 m
        // of notional travel) so late cuts and slash infos are still counted. At 1 m/s that is 1.1
        // m of count for 0.6 m of movement.
        while (travelled < dist + speed * 0.5f)
        {
            yield return new WaitForFixedUpdate();
            travelled += speed * Time.fixedDeltaTime;
            // Position drive is clamped at dist; past it the controller holds still while the loop
            // keeps sampling.
            ctrl.position = p0 + dir * Mathf.Min(travelled, dist);
            ctrl.rotation = r0;   // the tracked pose drifts with the segments; the measured drive must not
            // maxTip starts at -9 so any real projection replaces it; a result near -900 cm means
            // the loop never saw the tip.
            maxTip = Mathf.Max(maxTip, Vector3.Dot(top.position, dir) - frontT);
            // slashInfos.Count is taken as a high-water mark, since entries may be cleared later
            // in the stroke.
            if (swm != null && swm.slashInfos != null) maxJ = System.Math.Max(maxJ, swm.slashInfos.Count);
        }
        LoggerInstance.Msg($"REF RESULT '{weapon.name}' at {speed} m/s: deepest tip {maxTip * 100:F1} cm into the chest (chest {(backT - frontT) * 100:F0} cm deep -> {(maxTip > (backT - frontT) ? "WENT THROUGH" : "did not go through")}), cut joints max {maxJ}, slashes={ClawSharpness.Slashes} (grabbed={ok})");
        ctrl.position = p0; ctrl.rotation = r0;
        foreach (var b in paused) if (b != null) b.enabled = true;
        LoggerInstance.Msg("DRIVE test done");
    }

    /// <summary>Swipe test: a horizontal stroke of the claws across a dummy part, from the hand's own
    /// side of the body to the other, along the measured blade edge.</summary>
    private System.Collections.IEnumerator SwipeTest(ClawsMod.Side s, UnityEngine.GameObject obj)
    {
        float speed = float.TryParse(System.Environment.GetEnvironmentVariable("WC_DRIVESPEED"), out var parsedSpeed) ? parsedSpeed : 3f;
        string want = (System.Environment.GetEnvironmentVariable("WC_SWIPEPART") ?? "neck").ToLower();
        // Any dummy template may be chosen; unset is the historic behaviour.
        string bodyTpl = System.Environment.GetEnvironmentVariable("WC_DRIVEBODY") ?? "HatterDummy";
        // Pin the body during the cut so nothing can fly off.
        bool freeze = System.Environment.GetEnvironmentVariable("WC_FREEZE") == "1";
        Il2Cpp.SliceableBodyPart target = null; UnityEngine.Transform body = null;
        foreach (var sh in Object.FindObjectsByType<Il2CppActiveRagdoll.StickHealth>(FindObjectsSortMode.None))
        {
            if (sh == null || !sh.gameObject.activeInHierarchy) continue;
            if (sh.transform.parent?.parent?.name != bodyTpl) continue;
            foreach (var p in sh.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>())
                if (p.name.ToLower() == want) { target = p; break; }
            // Exact name first, then substring, so an exact match is never shadowed by an earlier
            // part that merely contains the word.
            if (target == null)   // "arm" must find "LeftArm"
                foreach (var p in sh.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>())
                    if (p.name.ToLower().Contains(want)) { target = p; break; }
            if (target != null) { body = sh.transform.parent.parent; break; }
        }
        if (target == null) { LoggerInstance.Msg("SWIPE no target"); yield break; }
        string targetName = target.name;   // logged before any flying-off destroys it
        var col = target.GetComponentInChildren<UnityEngine.Collider>();
        Transform b1 = obj.transform.Find("Colliders/Blade1");
        Transform slF = b1.Find("SlashPoints/Forward"), slB = b1.Find("SlashPoints/Bottom");
        // Same orientation logic as the real stroke: blade edge at the back of the hand, and the swipe
        // along the edge's horizontal.
        float L = _clawLength.Value;
        Transform ctrl = s.Hand.TrackedController;
        var paused = new System.Collections.Generic.List<UnityEngine.Behaviour>();
        foreach (var bb in ctrl.GetComponents<UnityEngine.Behaviour>())
        { var tn = bb.GetIl2CppType().Name; if (bb.enabled && (tn.Contains("Pose") || tn.Contains("Track"))) { bb.enabled = false; paused.Add(bb); } }
        var cam = UnityEngine.Camera.main.transform;
        Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);            // the camera's own right-hand direction
        Vector3 swipe = s.Left ? right : -right;                   // the player's swing: from its SIDE of the body to the other
        // Start beyond the body's side and settle: position drive does not track
        // while the hand is swinging.
        ctrl.position = cam.position + fwd * 0.3f - UnityEngine.Vector3.up * 0.15f - swipe * 0.28f;
        for (int i = 0; i < 30; i++) yield return new WaitForFixedUpdate();
        // Three passes because each rotation moves the knuckle measure and the slash points; first
        // aim the claw direction forward, then roll about forward until the edge lies along the
        // swipe. A failed measure ends the test, with the controller behaviours switched back on.
        for (int it = 0; it < 3; it++)
        {
            if (!MeasureKnuckles(s, out var ca, false)) { foreach (var bb in paused) if (bb != null) bb.enabled = true; yield break; }
            ctrl.rotation = UnityEngine.Quaternion.FromToRotation(ca.Dir, fwd) * ctrl.rotation;
            var bladeE = Vector3.ProjectOnPlane(slF.position - slB.position, fwd);
            var swipeE = Vector3.ProjectOnPlane(swipe, fwd);
            ctrl.rotation = UnityEngine.Quaternion.AngleAxis(Vector3.SignedAngle(bladeE, swipeE, fwd), fwd) * ctrl.rotation;
            for (int i = 0; i < 30; i++) yield return new WaitForFixedUpdate();
        }
        Vector3 edgeNow = (slF.position - slB.position).normalized;

        // The MEASURED edge line at the chosen strike depth: what the swipe rides, and where the body goes.
        Vector3 mid = b1.TransformPoint(ClawVisuals.MidLocal(0.65f, L));
        // Freezing before and again after the move keeps the teleport from handing the rigidbodies
        // a velocity.
        if (freeze) foreach (var r in body.GetComponentsInChildren<UnityEngine.Rigidbody>())
        { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; r.isKinematic = true; }
        float gap = float.TryParse(System.Environment.GetEnvironmentVariable("WC_SWIPEGAP"), out var parsedGap) ? parsedGap : 0.24f;
        // The target centre goes gap (default 24 cm) ahead of the strike point along the swipe, so
        // the blade reaches it after moving that far.
        body.position += mid + swipe * gap - col.bounds.center;
        Physics.SyncTransforms();
        if (freeze)
            foreach (var r in body.GetComponentsInChildren<UnityEngine.Rigidbody>()) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; r.isKinematic = true; }
        for (int i = 0; i < 20; i++) yield return new WaitForFixedUpdate();   // let the core flush first

        // The body may have settled: bring the hand's strike point back in front of the target.
        for (int it = 0; it < 3 && col != null; it++)
        {
            // Re-aim the hand onto the collider where it settled; col becoming null means the part
            // was destroyed, checked right after.
            ctrl.position += col.bounds.center - swipe * gap - b1.TransformPoint(ClawVisuals.MidLocal(0.65f, L));
            for (int i = 0; i < 8; i++) yield return new WaitForFixedUpdate();
        }
        if (col == null) { foreach (var bb in paused) if (bb != null) bb.enabled = true; LoggerInstance.Msg("SWIPE target gone before the swipe"); yield break; }
        mid = col.bounds.center - swipe * gap;
        int jointsBefore = body.GetComponentsInChildren<UnityEngine.Joint>().Length, partsBefore = body.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length;

        LoggerInstance.Msg($"SWIPE '{targetName}' of '{body.name}' at {speed} m/s, edge {UnityEngine.Vector3.Angle(edgeNow, swipe):F0} deg off the swipe, {(freeze ? "pinned" : "free")}; joints {jointsBefore}, parts {partsBefore}");

        ClawSharpness.ResetCounters();
        ClawSharpness.Tracing = true;   // log which setSliced flips, and how often each bone index flips

        Vector3 p0 = ctrl.position; var r0 = ctrl.rotation;
        float dist = 0.5f, travelled = 0f;
        // Moves 0.5 m, then keeps sampling for 0.4 s of notional travel at the same speed.
        while (travelled < dist + speed * 0.4f)
        {
            yield return new WaitForFixedUpdate();
            travelled += speed * Time.fixedDeltaTime;
            ctrl.position = p0 + swipe * Mathf.Min(travelled, dist);
            ctrl.rotation = r0;
        }
        // Forty more steps let severing and joint breaks finish before the counts are read.
        for (int i = 0; i < 40; i++) yield return new WaitForFixedUpdate();
        ClawSharpness.Tracing = false;
        // -1 marks a body destroyed during the cut.
        int jointsAfter = body != null ? body.GetComponentsInChildren<UnityEngine.Joint>().Length : -1;
        int partsAfter = body != null ? body.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length : -1;
        int bloody = 0;
        // Blades 0 to 2 are checked; a missing one just is not counted.
        for (int b = 0; b < 3; b++)
        {
            var blade = obj.transform.Find($"Colliders/Blade{b}");
            if (blade != null && ClawBlood.IsBloody(blade.GetComponent<UnityEngine.Renderer>())) bloody++;
        }
        LoggerInstance.Msg($"SWIPE RESULT '{targetName}': severed {ClawSharpness.Slices} (by the claws' own cut {ClawSever.Severed}), joints {jointsBefore} -> {jointsAfter}, parts {partsBefore} -> {partsAfter}, game cut events {ClawSharpness.Slashes}, bloody claws {bloody}/3");

        _shotW = 1280; _shotH = 960;
        // Rebuilds the target centre from the pre-stroke mid, so the camera frames where the part
        // was even if it flew off.
        Vector3 cut = mid + swipe * gap;
        Shot(cut - fwd * 0.2f + right * 0.6f + Vector3.up * 0.25f, cut, ShotDir + "\\swipe_" + want + ".png", Vector3.up, 60f);
        ctrl.position = p0; ctrl.rotation = r0;
        foreach (var bb in paused) if (bb != null) bb.enabled = true;
        LoggerInstance.Msg("DRIVE test done");
    }

    /// <summary>Slash test: throw the released claws at a dummy part and count what the game cuts.</summary>
    private System.Collections.IEnumerator SlashTest(ClawsMod.Side s, UnityEngine.GameObject obj)
    {
        var all = Object.FindObjectsByType<Il2Cpp.SliceableBodyPart>(FindObjectsSortMode.None);
        Il2Cpp.SliceableBodyPart target = null;
        string want = (System.Environment.GetEnvironmentVariable("WC_SLASHPART") ?? "neck").ToLower();
        foreach (var p in all)
            if (p.name.ToLower().Contains(want)) { target = p; break; }
        if (target == null)
            foreach (var p in all)
                if (p.name.ToLower().Contains("arm")) { target = p; break; }
        if (target == null) { LoggerInstance.Msg($"SLASH no target among {all.Length} parts"); yield break; }
        // Walks up while the parent holds more parts than the current node but fewer than 40,
        // ending at the smallest ancestor that looks like one whole dummy.
        var body = target.transform; while (body.parent != null && body.parent.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length < 40 && body.parent.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length > body.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length) body = body.parent;
        int jointsBefore = body.GetComponentsInChildren<UnityEngine.Joint>().Length, partsBefore = body.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length;
        var col = target.GetComponentInChildren<UnityEngine.Collider>();
        Vector3 tp = col != null ? col.bounds.center : target.transform.position;
        LoggerInstance.Msg($"SLASH target '{target.name}' in '{body.name}': joints={jointsBefore} parts={partsBefore} (sharp={(_oldSharp ? "old" : "new")})");

        // Let go of the claws so they fly free.
        var grabbable = s.Grabbable;
        s.Claws = null; s.Grabbable = null; s.Anchored = false;
        // Release only if this hand still holds the claws' own grabbable.
        try { if (grabbable != null && s.Hand.GrabbedTarget == grabbable) s.Hand.ForceRelease(); } catch { }
        yield return null;
        var rb = obj.GetComponent<UnityEngine.Rigidbody>();
        // Without gravity the claws fly straight along dir.
        rb.useGravity = false;
        Transform blade1 = obj.transform.Find("Colliders/Blade1");
        float L = _clawLength.Value;
        // Aim the blade along the throw and place its midpoint 60cm short of the target.
        Vector3 dir = -Vector3.Normalize(new Vector3(1f, 0.2f, 0.3f));
        Quaternion look = Quaternion.LookRotation(-dir, Vector3.up);
        // Sets the root so Blade1's forward points along the throw, taking its local rotation into
        // account.
        obj.transform.rotation = look * Quaternion.Inverse(blade1.localRotation);
        Vector3 mid = blade1.TransformPoint(ClawVisuals.MidLocal(0.5f, L));
        // Blade midpoint is placed 60 cm back from the target along the throw; at 12 m/s it
        // arrives in about 0.05 s, well inside the 1.5 s wait.
        obj.transform.position += tp - dir * 0.6f - mid;
        ClawSharpness.ResetCounters();
        rb.velocity = dir * 12f;
        rb.angularVelocity = Vector3.zero;
        float until = Time.time + 1.5f;
        while (Time.time < until) yield return null;

        int jointsAfter = body != null ? body.GetComponentsInChildren<UnityEngine.Joint>().Length : -1;
        int partsAfter = body != null ? body.GetComponentsInChildren<Il2Cpp.SliceableBodyPart>().Length : -1;
        int bloody = 0;
        for (int b = 0; b < 3; b++)
        {
            var blade = obj != null ? obj.transform.Find($"Colliders/Blade{b}") : null;
            if (blade != null && ClawBlood.IsBloody(blade.GetComponent<UnityEngine.Renderer>())) bloody++;
        }
        LoggerInstance.Msg($"SLASH result: joints {jointsBefore} -> {jointsAfter} (cut {jointsBefore - jointsAfter}), parts under body {partsBefore} -> {partsAfter}, bloody claws {bloody}/3 (sharp={(_oldSharp ? "old" : "new")})");
        _shotW = 1280; _shotH = 960;
        Shot(tp + Vector3.up * 0.4f + Vector3.right * 0.7f, tp, ShotDir + "\\slash_" + (_oldSharp ? "old" : "new") + ".png", Vector3.up, 55f);
        LoggerInstance.Msg($"SLASH game cut events: slashes={ClawSharpness.Slashes} slices={ClawSharpness.Slices}");
        LoggerInstance.Msg("SLASH test done");
    }
}
