using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core.Stabbing;
using MelonLoader;
using UnityEngine;

namespace WolverineClaws;

// Lets the claws run through flesh. The game's sharpness switches on the claws are set so that they slash and run
// through instead of stopping, and every physics step the sticky joint of each open slash is softened so that it no
// longer holds the blade in the part. The game's own cut events are counted for the test modes.
internal static class ClawSharpness
{
    private static readonly List<GameObject> Claws = new();
    private static readonly HashSet<IntPtr> Softened = new();
    private static readonly Dictionary<int, int> BoneFlips = new();
    private static MelonLogger.Instance Log;

    // WC_OLDSHARP=1 keeps the game's old sharpness system: nothing here touches the claws
    public static bool Disabled => Environment.GetEnvironmentVariable("WC_OLDSHARP") == "1";
    public static bool Tracing;
    public static int Slashes, Slices, SoftenedCount;
    // per blade and part, the sticky joints' force over time while Tracing
    public static readonly Dictionary<string, float> Impulses = new();

    // The game resets these switches after spawning, so this runs more than once on the same claws.
    public static void Apply(GameObject claws, MelonLogger.Instance log)
    {
        Log ??= log;
        if (Disabled || claws == null) return;
        var sharp = claws.GetComponent<SharpWeaponManager>();
        if (sharp != null)
        {
            sharp.canSlash = true;
            sharp.canRunThrough = true;
            sharp.slashVelocityThreshold = 0f;
            sharp.stabVelocityThreshold = 0f;
        }
        int stabbers = 0;
        foreach (var st in claws.GetComponentsInChildren<HVRStabber>(true))
        {
            st.CanRunThrough = true;
            st.IgnoreVelocityCheck = true;
            stabbers++;
        }
        Claws.RemoveAll(c => c == null);
        foreach (var c in Claws) if (c.Pointer == claws.Pointer) return;
        Claws.Add(claws);
        log.Msg($"Claws sharpened: slash and run through on, velocity thresholds off (sharp manager={sharp != null}, stabbers={stabbers})");
    }

    public static void Tick()
    {
        Claws.RemoveAll(c => c == null);
        foreach (var claws in Claws)
        {
            var sharp = claws.GetComponent<SharpWeaponManager>();
            if (sharp?.slashInfos == null) continue;
            for (int i = 0; i < sharp.slashInfos.Count; i++)
            {
                var j = sharp.slashInfos[i]?.slashStickyJoint;
                if (j == null) continue;
                if (Tracing)
                {
                    string key = $"{sharp.slashInfos[i].slashCollider?.name} x '{(j.connectedBody != null ? j.connectedBody.name : "world")}'";
                    Impulses[key] = (Impulses.TryGetValue(key, out float v) ? v : 0f) + j.currentForce.magnitude * Time.fixedDeltaTime;
                }
                // still locking the blade in the part: free the linear motions and zero the drives
                if (j.xMotion == ConfigurableJointMotion.Free && j.yMotion == ConfigurableJointMotion.Free
                    && j.zMotion == ConfigurableJointMotion.Free && j.xDrive.positionSpring == 0f) continue;
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Free;
                j.xDrive = j.yDrive = j.zDrive = new JointDrive();
                if (j.connectedBody != null && Softened.Add(j.connectedBody.Pointer)) SoftenedCount++;
            }
        }
    }

    public static void ResetCounters()
    {
        Slashes = Slices = SoftenedCount = 0;
        Softened.Clear();
    }

    // every slash the game opens, by any weapon
    [HarmonyPatch(typeof(SharpWeaponManager), nameof(SharpWeaponManager.StartSlash))]
    private static class StartSlashPatch
    {
        private static void Postfix() => Slashes++;
    }

    // every part the game flips to sliced
    [HarmonyPatch(typeof(SliceableObject), nameof(SliceableObject.setSliced), MethodType.Setter)]
    private static class SetSlicedPatch
    {
        private static void Prefix(SliceableObject __instance, bool value)
        {
            if (!value || __instance.setSliced) return;
            Slices++;
            if (!Tracing) return;
            int bone = __instance.TryCast<SliceableBodyPart>()?.boneIndex ?? -1;
            BoneFlips[bone] = (BoneFlips.TryGetValue(bone, out int n) ? n : 0) + 1;
            Log?.Msg($"SLICED '{__instance.name}' bone {bone} (flipped {BoneFlips[bone]}x)");
        }
    }
}
