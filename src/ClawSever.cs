using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace WolverineClaws;

// Cuts sliceable parts with the claws. Each blade's edge is swept from where it was last frame to where
// it is now; when the edge passes through a part's middle fast enough, the part is cut with the game's
// own SliceObject.
internal static class ClawSever
{
    private class Claw
    {
        public GameObject Obj;
        public Rigidbody Rb;
        // the claw's own solid colliders, passed to the game's slice call as the cutter's colliders
        public Il2CppReferenceArray<Collider> Solid;
        // Each claw has three blades. For each, its two slash point markers and where they were last
        // frame - we sweep the line between those positions.
        public Transform[] Bottom = new Transform[3];
        public Transform[] Top = new Transform[3];
        public Vector3[] PrevBottom = new Vector3[3];
        public Vector3[] PrevTop = new Vector3[3];
        public bool[] Near = new bool[3];      // span was within reach of a sliceable part on its last sweep
        public bool HasPrev;
        public int Idle;                         // frame counter used to throttle sweeps of a still claw
    }

    private static readonly List<Claw> Claws = new();
    public static MelonLogger.Instance Log;
    public static int Severed;

    // Cutting is off when the claws are disabled or WC_NOSEVER is set to 1.
    public static bool Disabled =>
        ClawSharpness.Disabled || Environment.GetEnvironmentVariable("WC_NOSEVER") == "1";

    // how fast the edge has to move sideways at the point of entry for a slash to open a part;
    // overridable with WC_SEVERSPEED
    private static readonly float MinSpeed =
        float.TryParse(Environment.GetEnvironmentVariable("WC_SEVERSPEED"), out var _s) ? _s : 0.75f;

    // one swing of one blade through one part: its entry direction, when it was last seen, the fastest
    // the edge moved sideways, and what became of it
    private class Track
    {
        public Vector3 Entry;
        public float Seen;
        public string Name;
        public float MaxSide, EntryMag, Half;
        public bool Tip, Cut, Valid;
        public int Steps;
        public float MinProg = 1f;       // lowest progress along the entry line, 0 = at the middle
    }
    private static readonly Dictionary<(IntPtr, IntPtr), Track> Tracks = new();

    public static void Add(GameObject obj, MelonLogger.Instance log)
    {
        Log ??= log;
        if (obj == null) return;
        // Adding the same claw object twice is ignored.
        foreach (var c in Claws) if (c.Obj != null && c.Obj.Pointer == obj.Pointer) return;
        var claw = new Claw { Obj = obj, Rb = obj.GetComponent<Rigidbody>() };
        var solid = new List<Collider>();
        foreach (var col in obj.GetComponentsInChildren<Collider>(true))
            if (col != null && !col.isTrigger) solid.Add(col);
        claw.Solid = new Il2CppReferenceArray<Collider>(solid.ToArray());
        for (int i = 0; i < 3; i++)
        {
            // Blades with no matching child leave null markers and are skipped in Tick.
            var blade = obj.transform.Find("Colliders/Blade" + i);
            claw.Bottom[i] = blade?.Find("SlashPoints/Bottom");
            claw.Top[i]    = blade?.Find("SlashPoints/Top");
        }
        Claws.Add(claw);
    }

    private static readonly HashSet<IntPtr> _seenThisStep = new();
    // which slice part a collider belongs to, remembered - resolving it costs a walk up the hierarchy
    private static readonly Dictionary<IntPtr, SliceableObject> _partOf = new();
    private static bool _anyNear;

    private static SliceableObject PartOf(Collider col, Rigidbody self)
    {
        if (_partOf.TryGetValue(col.Pointer, out var hit)) return hit;
        // The cache is emptied wholesale once past 4000 entries, keeping its size bounded without
        // tracking usage.
        if (_partOf.Count > 4000) _partOf.Clear();
        var rb = col.attachedRigidbody;
        // Colliders with no rigidbody, or on the claw's own body, are cached as null so they are
        // never reconsidered.
        hit = rb == null || rb == self ? null : col.GetComponentInParent<SliceableObject>();
        _partOf[col.Pointer] = hit;
        return hit;
    }

    // a new level brings new colliders, so the remembered answers must not be believed of the next
    public static void ForgetColliders() => _partOf.Clear();

    public static void Tick()
    {
        if (Claws.Count == 0) return;
        float now = Time.time;
        float dt = Time.fixedDeltaTime;
        for (int k = Claws.Count - 1; k >= 0; k--)
        {
            var claw = Claws[k];
            if (claw.Obj == null) { Claws.RemoveAt(k); continue; }
            for (int i = 0; i < 3; i++)
            {
                if (claw.Bottom[i] == null || claw.Top[i] == null) continue;
                Vector3 b0 = claw.Bottom[i].position, t0 = claw.Top[i].position;
                Vector3 p0 = claw.PrevBottom[i], q0 = claw.PrevTop[i];
                // Stored before any early exit, so the next frame always compares against this
                // frame's markers even when cutting is off.
                claw.PrevBottom[i] = b0; claw.PrevTop[i] = t0;
                if (!claw.HasPrev || Disabled) continue;        // nothing to compare against, or cutting is off

                float len = (t0 - b0).magnitude;
                if (len < 1e-4f) continue;
                Vector3 axis = (t0 - b0) / len;
                // how far the middle of the span moved since last frame
                Vector3 motion = (b0 + t0 - p0 - q0) * 0.5f;
                _seenThisStep.Clear();
                // A still blade that was not near a part is probed only on every fifth frame of
                // its claw's Idle counter.
                if (motion.magnitude < 0.005f && !claw.Near[i] && claw.Idle % 5 != 0) continue;

                // few probes when the claw is still, a dense sweep when it is not, so nothing between
                // two of them is missed
                int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / 0.015f), 1, 10);
                _anyNear = false;
                // Probed from the current position back toward the old one, each probe a capsule
                // between the interpolated markers.
                for (int s = steps; s >= 1; s--)
                {
                    float t = s / (float)steps;
                    foreach (var col in Physics.OverlapCapsule(
                        Vector3.Lerp(p0, b0, t), Vector3.Lerp(q0, t0, t),
                        0.006f, ~0, QueryTriggerInteraction.Ignore))
                        if (col != null) Consider(claw, i, col, b0, t0, p0, q0, len, axis, now, dt);
                }
                claw.Near[i] = _anyNear;      // set by Consider, and believed by the throttle next frame
            }
            // Set only after the first pass, so a newly added claw spends one frame recording
            // positions before sweeping.
            claw.HasPrev = true;
            claw.Idle++;
        }

        // A swing that has not been seen for a while is over; report the ones that did not cut.
        if (Tracks.Count > 0)
        {
            List<(IntPtr, IntPtr)> dead = null;
            // A track unseen for over 0.15 s is finished; removal waits until after the loop
            // because the dictionary cannot change while being enumerated.
            foreach (var kv in Tracks)
                if (now - kv.Value.Seen > 0.15f)
                {
                    (dead ??= new()).Add(kv.Key);
                    var tr = kv.Value;
                    if (ClawSharpness.Tracing && !tr.Cut) Log?.Msg(
                        $"SEVER no cut {tr.Name}: {tr.Steps} steps, came in {tr.EntryMag*100f:F1} cm from its middle " +
                        $"(surface at {tr.Half*100f:F1} cm" + (tr.Valid ? "" : ", too close to the middle to count") + $"), " +
                        $"got {(1f-tr.MinProg)*100f:F0}% of the way to/past it (100% = middle), " +
                        $"fastest sideways {tr.MaxSide:F1} m/s" + (tr.Tip ? ", tip/base only at times" : ""));
                }
            if (dead != null) foreach (var d in dead) Tracks.Remove(d);
        }
    }

    // the perpendicular from a point to the line a→b, where along it that is, and the line's length
    private static Vector3 Across(Vector3 centre, Vector3 a, Vector3 b, out float s, out float len)
    {
        len = (b - a).magnitude;
        var axis = len > 1e-5f ? (b - a) / len : Vector3.forward;
        s = Mathf.Clamp(Vector3.Dot(centre - a, axis), 0f, len);
        var gap = centre - (a + axis * s);
        // Removing the axial part keeps only the sideways offset, even when s was clamped to an
        // end of the line.
        return gap - axis * Vector3.Dot(gap, axis);
    }

    // One swept span against one collider: which slice part it belongs to, whether it has been
    // crossed, and whether it has been crossed by an edge that is actually moving.
    private static void Consider(Claw c, int i, Collider col, Vector3 p0, Vector3 p1,
        Vector3 q0, Vector3 q1, float len, Vector3 axis, float now, float dt)
    {
        var part = PartOf(col, c.Rb);
        if (part == null) return;
        _anyNear = true;
        // A part touched by several colliders or probes in one frame is handled once per blade per
        // frame.
        if (!_seenThisStep.Add(part.Pointer)) return;       // already counted this part this frame
        if (!part.canBeSliced || part.sliceOnInputCustom == null) return;

        var rb = col.attachedRigidbody;
        if (rb == null) return;

        var target = part.mainCollider != null ? part.mainCollider : col;

        var middle = target.bounds.center;

        // the edge's offset from the part's middle now; on the first contact of a swing, the offset
        // from where the edge was last frame becomes the entry direction
        var cross = Across(middle, p0, p1, out var pT, out _);
        var tkey = (c.Bottom[i].Pointer, part.Pointer);
        if (!Tracks.TryGetValue(tkey, out var tr))
        {
            // The entry offset comes from last frame's line (q0, q1), the edge's position before
            // it reached the part.
            var entry = Across(middle, q0, q1, out _, out _);
            // how far from the middle the collider's surface lies in the entry direction, found by
            // casting a ray at the collider itself
            float half = 0f;
            if (entry.sqrMagnitude > 1e-8f)
            {
                var d = entry.normalized;
                // The ray starts 1 m outside the middle and looks back in, so half = 1 - hit
                // distance; misses leave half at 0.
                if (target.Raycast(new Ray(middle - d * 1f, d), out var surf, 1f)) half = 1f - surf.distance;
            }
            // An entry closer than max(1.2 cm, 40% of half) starts too near the middle to judge a
            // crossing, so the track stays invalid.
            bool valid = entry.magnitude >= Mathf.Max(0.012f, half * 0.4f);
            tr = new Track { Entry = valid ? entry : Vector3.zero, Valid = valid, Name = $"Blade{i} x {part.name}",
                EntryMag = entry.magnitude, Half = half };
            Tracks[tkey] = tr;
        }
        tr.Seen = now; tr.Steps++;
        if (tr.Entry.sqrMagnitude < 1e-8f) return;
        // Projection onto the entry vector: 1 at entry, 0 at the middle, negative past it.
        var prog = Vector3.Dot(cross, tr.Entry) / tr.Entry.sqrMagnitude;   // negative once it is past the middle
        tr.MinProg = Mathf.Min(tr.MinProg, prog);

        // The edge is a line between the markers, so where it was last frame is the same fraction of
        // the way along the old line, and its speed there is measured relative to the part.
        var atP0 = p0 + axis * pT;
        // pT is scaled by this frame's span length to find the same fraction along last frame's
        // line.
        var atQ0 = q0 + (q1 - q0) * (pT / len);
        // Edge velocity minus the part's own point velocity, so a part moving along with the blade
        // is not counted as struck.
        var side = (atP0 - atQ0) / dt - rb.GetPointVelocity(atP0);
        // Motion along the blade is discarded; only the sideways slicing speed counts.
        side -= axis * Vector3.Dot(side, axis);
        tr.MaxSide = Mathf.Max(tr.MaxSide, side.magnitude);
        // Points within 5 mm of either end count as tip or base and cannot cut.
        bool tip = pT <= 0.005f || pT >= len - 0.005f;
        if (tip) tr.Tip = true;
        // A non-short-circuit OR, so both terms are always evaluated.
        if (Vector3.Dot(cross, tr.Entry) > 0f | tip) return;    // not yet through the middle, or only the tip/base
        // A slow crossing spends the track, so this swing cannot cut later by speeding up.
        if (side.magnitude < MinSpeed) { tr.Entry = Vector3.zero; return; }  // the swing itself was too slow to open it
        tr.Entry = Vector3.zero; tr.Cut = true;              // one cut per swing
        // rel is recomputed without the axial removal, so the game gets the full relative
        // velocity.
        Cut(c, part, atP0, axis, side, (atP0 - atQ0) / dt - rb.GetPointVelocity(atP0), rb);
    }

    // open a part through the plane the blade is swinging in, where it is, using the game's own code
    private static void Cut(Claw c, SliceableObject part, Vector3 at, Vector3 axis, Vector3 side,
        Vector3 rel, Rigidbody partRb)
    {
        // the plane holds the claw's edge and the direction it moves, through the contact point
        var n = Vector3.Cross(axis, side);
        // Edge and motion are parallel, so no plane can be defined.
        if (n.sqrMagnitude < 1e-8f) return;
        var plane = new Plane(n.normalized, at);
        string what = part.name;
        try
        {
            // body parts go through their own SliceObject
            var body = part.TryCast<SliceableBodyPart>();
            // TryCast returns null when the part is not a body part, so the call falls through to
            // the generic SliceObject.
            if (body != null) body.SliceObject(plane, at, rel, c.Rb, c.Solid, part.directlyConnectedRb, 0.3f);
            else part.SliceObject(plane, at, rel, c.Rb, c.Solid, part.directlyConnectedRb, 0.3f);
            Severed++;
            Log?.Msg($"CLAW cut off '{partRb.transform.root.name}/{what}' at {side.magnitude:F1} m/s");
        }
        catch (Exception e) { Log?.Warning("Cutting '" + what + "' failed: " + e.Message); }
    }
}
