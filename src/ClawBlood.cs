using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace WolverineClaws;

// The claws wear a metal material until the game paints blood onto their slice meshes. Each registered
// PaintTarget keeps its own paintable material as the blood one; the renderer shows the metal one until
// any paint call hits that target, and gets the metal back when the paint is cleared.
internal static class ClawBlood
{
    // one entry per registered paint target: the mesh renderer, its paint target, the two materials it
    // can wear, and whether it currently shows blood
    private class Entry
    {
        public Renderer Rend;
        public PaintTarget Target;
        public Material Blood, Metal;
        public bool Bloody;
    }

    /// <summary>
    /// Keyed by the paint target's native pointer, so registering the same target again replaces
    /// its entry rather than adding a second.
    /// </summary>
    private static readonly Dictionary<IntPtr, Entry> Targets = new();

    // Register the PaintTarget on a claw's slice mesh, so whatever surface it holds gets bloody and washes
    public static bool Register(PaintTarget pt, Renderer rend, Material metal, MelonLogger.Instance log)
    {
        // Entries whose renderer was destroyed are dropped first, so a new registration never sits
        // beside stale ones.
        Prune();
        if (pt == null || rend == null) return false;
        if (!pt.validTarget)
        {
            log.Warning(rend.name + ": blood target not valid (material '" + rend.sharedMaterial?.shader?.name + "')");
            return false;
        }
        if (!pt.setupComplete) pt.SetupPaint(); // one-time setup; normally already done

        // Read before the metal is applied below; swapping these two steps would store the metal
        // as the blood material.
        var blood = rend.sharedMaterial;

        Targets[pt.Pointer] = new Entry { Rend = rend, Target = pt, Blood = blood, Metal = metal };
        // With no metal given, the renderer keeps its paintable material and the entry simply
        // starts unbloody.
        if (metal != null) rend.sharedMaterial = metal;
        return true;
    }

    // A fresh set of claws has no interest in the old ones' paint targets
    public static void Release(GameObject claws)
    {
        if (claws == null) return;
        var root = claws.transform;
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var kv in Targets.ToList())
        {
            var e = kv.Value;
            if (e.Rend == null || !e.Rend.transform.IsChildOf(root)) continue;
            try { if (e.Target != null) e.Target.ReleaseRenderTextures(); } catch { }
            // The blood material is destroyed only when it differs from the metal, so a shared
            // metal material stays intact.
            if (e.Blood != null && e.Blood != e.Metal) UnityEngine.Object.Destroy(e.Blood);
            Targets.Remove(kv.Key);
        }
    }

    // true while any of our registered surfaces on this renderer shows blood
    public static bool IsBloody(Renderer rend) =>
        Targets.Values.Any(e => e.Rend != null && e.Rend == rend && e.Bloody);

    private static void Prune()
    {
        foreach (var key in Targets.Where(kv => kv.Value.Rend == null).Select(kv => kv.Key).ToList())
            Targets.Remove(key);
    }

    // Switch a registered target to its blood material before the game paints it.
    private static void Mark(PaintTarget t)
    {
        if (t == null) return;
        // Already-bloody entries are skipped, so repeated paint calls do not reassign the material
        // every time.
        if (!Targets.TryGetValue(t.Pointer, out var e) || e.Bloody || e.Rend == null) return;
        e.Rend.sharedMaterial = e.Blood;
        e.Bloody = true;
    }

    [HarmonyPatch(typeof(PaintTarget), nameof(PaintTarget.PaintObject))]
    private static class PaintObjectPatch
    {
        /// <summary>
        /// A prefix, so the blood material is in place before the game writes paint into it.
        /// </summary>
        private static void Prefix(PaintTarget target) => Mark(target);
    }

    [HarmonyPatch(typeof(PaintTarget), nameof(PaintTarget.ForcePaintObject))]
    private static class ForcePaintObjectPatch
    {
        private static void Prefix(PaintTarget target) => Mark(target);
    }

    [HarmonyPatch(typeof(PaintTarget), nameof(PaintTarget.ForcePaintObjectMultiple))]
    private static class ForcePaintObjectMultiplePatch
    {
        private static void Prefix(PaintTarget target) => Mark(target);
    }

    // once paint is cleared, put the metal back on every target we turned bloody
    [HarmonyPatch(typeof(PaintTarget), nameof(PaintTarget.ClearAllPaint))]
    private static class ClearAllPaintPatch
    {
        /// <summary>
        /// Runs after any target clears its paint and resets every bloody entry, not only the one
        /// cleared.
        /// </summary>
        private static void Postfix()
        {
            foreach (var e in Targets.Values)
            {
                if (e.Rend != null && e.Bloody && e.Metal != null)
                {
                    e.Rend.sharedMaterial = e.Metal;
                    e.Bloody = false;
                }
            }
        }
    }
}
