// Stand-in for the game's own types (the Il2Cpp and Il2CppActiveRagdoll namespaces that Il2CppInterop generates from
// the game): a plain stand-in written from the mod's calls. Fields are properties, as Il2CppInterop generates them.
// What the game does that the mod rests on is done plainly: the loader makes a melee weapon, a sharp weapon opens a
// slash (a sticky joint to the part) when its blade overlaps a sliceable part and closes it when they part, paint
// targets take and lose paint, and SliceObject cuts a part off its body. Methods the mod patches with Harmony keep
// the parameter names its patches bind and are not inlined.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using List = Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject>;

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
    }
}

namespace Il2Cpp
{
    public enum MeleeWeaponType { Blunt, Sharp }
    public enum HitSoundsType { BluntWood, BluntMetal, SharpMetal }
    public enum TextureResolution { x128 = 128, x256 = 256, x512 = 512, x1024 = 1024 }
    public enum StabberSharpness { Blunt, Sharp, VerySharp, ExtremelySharp }

    public class MeleeScriptableObject : ScriptableObject
    {
        public string weaponName { get; set; }
        public MeleeWeaponType meleeWeaponType { get; set; }
        public HitSoundsType hitSoundsType { get; set; }
        public string firstColliderAudioTag { get; set; }
        public Il2CppReferenceArray<AudioClip> firstColliderTagAudioClips { get; set; }
        public Il2CppReferenceArray<AudioClip> secondColliderTagAudioClips { get; set; }
        public float damageThreshold { get; set; }
        public float bluntHitForceMultiplier { get; set; }
        public float minVelocityForBluntForceMultiplier { get; set; }
        public float sliceThreshold { get; set; }
        public TextureResolution bloodTextureResolution { get; set; } = TextureResolution.x256;
        public Vector3 grabHandAngleOffset { get; set; }
        public bool shouldScaleInSocket { get; set; }
        public StabberSharpness stabberSharpness { get; set; }
        public bool canStabberRunThrough { get; set; }
        public ulong yourSteamId { get; set; }
        public bool useNewSharpnessSettings { get; set; }
        public float slicePower { get; set; }
        public float slashingDamage { get; set; }
        public float frictionCoefficient { get; set; }
        public float flatStabFrictionMultiplier { get; set; }
        public bool tipAndBaseCanStab { get; set; }
        public float areaForMaximumChop { get; set; }
        public float stabDepthForMaxStabMultiplier { get; set; }
        public float areaForMaximumStab { get; set; }
        public float chopLockVelocityThreshold { get; set; }
        public float chopUnlockForceThreshold { get; set; }
        public float chopInstantUnlockForceThreshold { get; set; }
        public float stabLockVelocityThreshold { get; set; }
        public float stabUnlockForceThreshold { get; set; }
        public float stabInstantUnlockForceThreshold { get; set; }
        public bool useStabOutsideLockForces { get; set; }
        public float stabUnlockOutsideForceThreshold { get; set; }
        public float stabInstantUnlockOutsideForceThreshold { get; set; }
    }

    public class MeleeWeaponWrapper : MonoBehaviour
    {
        public class SlashLineInfo : Il2CppSystem.Object
        {
            public Transform slashBottom { get; set; }
            public Transform slashTop { get; set; }
            public Transform slashForward { get; set; }
            public Il2CppReferenceArray<Collider> allowedColliders { get; set; }
        }

        public class MeleeGrabpoint : Il2CppSystem.Object
        {
        }

        public MeleeScriptableObject meleeWeaponSO { get; set; }
        public Il2CppReferenceArray<GameObject> collidersForDetectingGrab { get; set; }
        public Il2CppReferenceArray<Collider> stabbingColliders { get; set; }
        public bool multipleStabLines { get; set; }
        public Il2CppReferenceArray<Collider> stabColliders { get; set; }
        public Il2CppReferenceArray<GameObject> stabLines { get; set; }
        public Il2CppReferenceArray<GameObject> grabPointObjects { get; set; }
        public Il2CppReferenceArray<GameObject> grabTopAndBottomObjects { get; set; }
        public Il2CppReferenceArray<GameObject> bladeColliders { get; set; }
        public Il2CppReferenceArray<SlashLineInfo> slashLines { get; set; }
        public Il2CppReferenceArray<MeleeGrabpoint> customGrabPoints { get; set; }
        public bool useNewSharpnessSettings { get; set; }
        public float bladeThickness { get; set; }
        public bool isSlashDualSided { get; set; }
        public Vector2 slashForwardAngleRange { get; set; }
        public Vector2 slashUpAngleRange { get; set; }
        public Vector2 stabAngleRange { get; set; }
    }

    public class SharpnessData : ScriptableObject
    {
        public float sharpness { get; set; } = 1f;
    }

    public class SlicerWeaponController : MonoBehaviour
    {
    }

    // one open slash: the part a blade is in, and the joint that keeps the blade there
    public class SlashInfo : Il2CppSystem.Object
    {
        public ConfigurableJoint slashStickyJoint { get; set; }
        public SliceableObject slashedObject { get; set; }
        public Collider slashCollider { get; set; }
        public bool hasBeenStabDetected { get; set; }
        public bool hasBeenFullStabbed { get; set; }
    }

    public class SharpWeaponManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<SlashInfo> slashInfos { get; set; } = new Il2CppSystem.Collections.Generic.List<SlashInfo>();
        public SharpnessData slashingSharpnessData { get; set; }
        public bool canSlash { get; set; } = true;
        public bool canRunThrough { get; set; }
        public float slashVelocityThreshold { get; set; } = 1.5f;
        public float stabVelocityThreshold { get; set; } = 1.5f;

        // After the bodies have moved: close the slashes whose part no blade touches, open one for each newly
        // touched part when the blade moves fast enough against it.
        internal void Step()
        {
            var wrapper = GetComponent<MeleeWeaponWrapper>();
            if (wrapper == null || wrapper.bladeColliders == null) return;
            var rb = GetComponent<Rigidbody>();
            var touched = new System.Collections.Generic.Dictionary<SliceableObject, (Collider blade, Vector3 point)>();
            foreach (var go in wrapper.bladeColliders)
            {
                if (go == null) continue;
                foreach (var blade in go.GetComponents<Collider>())
                {
                    if (!blade.enabled || blade.isTrigger) continue;
                    var b = blade.bounds;
                    foreach (var other in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (other.transform.IsChildOf(transform)) continue;
                        var part = other.GetComponentInParent<SliceableObject>();
                        if (part == null || !part.canBeSlashed || part.setSliced || touched.ContainsKey(part)) continue;
                        touched[part] = (blade, other.bounds.ClosestPoint(b.center));
                    }
                }
            }
            foreach (var info in slashInfos.ToList())
                if (info.slashedObject == null || !touched.ContainsKey(info.slashedObject)) EndSlash(info);
            foreach (var kv in touched)
            {
                if (!canSlash || slashInfos.Any(i => i.slashedObject == kv.Key)) continue;
                var partRb = kv.Key.GetComponent<Rigidbody>();
                var speed = ((rb != null ? rb.GetPointVelocity(kv.Value.point) : Vector3.zero)
                             - (partRb != null ? partRb.GetPointVelocity(kv.Value.point) : Vector3.zero)).magnitude;
                bool stab = wrapper.stabbingColliders != null && wrapper.stabbingColliders.Contains(kv.Value.blade);
                if (speed >= (stab ? stabVelocityThreshold : slashVelocityThreshold)) StartSlash(kv.Key, kv.Value.blade, kv.Value.point);
            }
        }

        // The blade enters the part: a sticky joint holds it there (locked, or limited for a weapon that runs
        // through), and the weapon's paint targets take blood.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSlash(SliceableObject target, Collider blade, Vector3 point)
        {
            var joint = gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = target.GetComponent<Rigidbody>();
            var motion = canRunThrough ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            joint.xMotion = joint.yMotion = joint.zMotion = motion;
            var drive = new JointDrive { positionSpring = 2000f, positionDamper = 50f, maximumForce = 10000f };
            joint.xDrive = joint.yDrive = joint.zDrive = drive;
            var wrapper = GetComponent<MeleeWeaponWrapper>();
            slashInfos.Add(new SlashInfo { slashStickyJoint = joint, slashedObject = target, slashCollider = blade,
                hasBeenStabDetected = wrapper?.stabbingColliders != null && wrapper.stabbingColliders.Contains(blade) });
            PaintTarget.Bleed(gameObject, point);
        }

        private void EndSlash(SlashInfo info)
        {
            if (info.slashStickyJoint != null) Destroy(info.slashStickyJoint);
            slashInfos.Remove(info);
        }
    }

    public class Brush : Il2CppSystem.Object
    {
        public Texture2D splatTexture { get; set; }
        public float splatScale { get; set; } = 0.1f;
        public int splatChannel { get; set; }
    }

    public class WoundPainter : MonoBehaviour
    {
        public Brush brush { get; set; }
    }

    public class PaintTarget : MonoBehaviour
    {
        public bool validTarget { get; set; }
        public int validMaterialCount { get; set; }
        public bool setupComplete { get; set; }
        public int paintTextureSize { get; set; } = 256;
        public RenderTexture splatTex { get; set; }
        public RenderTexture worldPosTex { get; set; }
        public bool bHasMeshCollider { get; set; }

        // Materials on a paint shader can take paint; the renderer gets its own copy of each, as Renderer.material gives.
        public void SetupPaint()
        {
            var r = GetComponent<Renderer>();
            static bool Paintable(Material m) => m != null && m.shader != null && m.shader.name.StartsWith("Shader Graphs/PaintCel");
            if (r != null) r.sharedMaterials = r.sharedMaterials.Select(m => Paintable(m) ? new Material(m) : m).ToArray();
            validMaterialCount = r == null ? 0 : r.sharedMaterials.Count(Paintable);
            validTarget = validMaterialCount > 0;
            splatTex = new RenderTexture(paintTextureSize, paintTextureSize, 0) { name = "SplatTex" };
            worldPosTex = new RenderTexture(paintTextureSize, paintTextureSize, 0) { name = "WorldPosTex" };
            setupComplete = true;
        }

        public void ReleaseRenderTextures()
        {
            if (splatTex != null) Destroy(splatTex);
            if (worldPosTex != null) Destroy(worldPosTex);
            splatTex = worldPosTex = null;
        }

        private static void Paint(PaintTarget target)
        {
            if (target == null) return;
            if (!target.setupComplete) target.SetupPaint();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PaintObject(PaintTarget target, Vector3 point, Vector3 normal, Brush brush) => Paint(target);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ForcePaintObject(PaintTarget target, Vector3 point, Vector3 normal, Brush brush) => Paint(target);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ForcePaintObjectMultiple(PaintTarget target, Vector3 point, Vector3 normal, Brush brush, int count)
        {
            for (int i = 0; i < count; i++) Paint(target);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearAllPaint() { }

        // The game paints a weapon's paint targets when it cuts flesh.
        internal static void Bleed(GameObject weapon, Vector3 point)
        {
            var brush = weapon.GetComponent<WoundPainter>()?.brush;
            foreach (var t in weapon.GetComponentsInChildren<PaintTarget>(true))
                PaintObject(t, point, (point - t.transform.position).normalized, brush);
        }
    }

    public class SliceableObjectSettings : ScriptableObject
    {
        public float minimumSliceForce { get; set; } = 10f;
    }

    public class SliceableObject : MonoBehaviour
    {
        public bool canBeSliced { get; set; } = true;
        public bool canBeSlashed { get; set; } = true;
        public float sliceCoverageToProcSlice { get; set; } = 0.6f;
        public SliceableObjectSettings sliceableObjectSettings { get; set; }
        public UnityEvent sliceOnInputCustom { get; set; }
        public Collider mainCollider { get; set; }
        public Rigidbody directlyConnectedRb { get; set; }
        public bool setSliced { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        // parts cut this step, which leave their body at the start of the next one
        private static readonly System.Collections.Generic.List<SliceableObject> Cut = new System.Collections.Generic.List<SliceableObject>();

        // Cuts the part off: its joint goes, it can be cut no more, the cutter bleeds, and at the next physics step it
        // leaves the body with what hangs on it.
        public void SliceObject(Plane plane, Vector3 point, Vector3 velocity, Rigidbody cutterRb,
            Il2CppReferenceArray<Collider> cutterColliders, Rigidbody connectedRb, float force)
        {
            if (setSliced || !canBeSliced) return;
            foreach (var j in GetComponents<Joint>()) Destroy(j);
            canBeSliced = false;
            setSliced = true;
            sliceOnInputCustom?.Invoke();
            if (cutterRb != null) PaintTarget.Bleed(cutterRb.gameObject, point);
            var rb = GetComponent<Rigidbody>();
            if (rb != null) rb.velocity += plane.normal * force;
            Cut.Add(this);
        }

        internal static void LeaveBodies()
        {
            foreach (var part in Cut) if (part != null) part.transform.SetParent(null, true);
            Cut.Clear();
        }
    }

    public class SliceableBodyPart : SliceableObject
    {
        public int boneIndex { get; set; }
    }

    public static class PlayerStaticReferences
    {
        public static GameObject playerHexaPelvisStatic { get; set; }
    }

    public static class ConvertURPMatToPaintCel
    {
        // puts the material on the game's paint shader, keeping its textures
        public static void ConvertToPaintCel(Material mat)
        {
            var paint = Shader.Find("Shader Graphs/PaintCel2");
            if (paint != null) mat.shader = paint;
        }
    }

    public class ModLoaderMelee : MonoBehaviour
    {
        public static ModLoaderMelee instanceOfThis { get; set; }
        public static List unSocketedPrefabs { get; set; } = new List();
        public List loadedPrefabs { get; set; } = new List();

        // Makes raw a melee weapon as the loader makes a downloaded one, and returns its socketed copy.
        public GameObject CreateMeleePrefab(GameObject raw, MeleeScriptableObject so, Il2CppReferenceArray<GameObject> grabObjects,
            Il2CppReferenceArray<Collider> stabColliders, MeleeWeaponWrapper wrapper)
        {
            if (raw.GetComponent<HVRGrabbable>() == null) raw.AddComponent<HVRGrabbable>();
            var grabPoint = new GameObject("HVRGrabPoint");
            grabPoint.transform.SetParent(raw.transform, false);
            grabPoint.AddComponent<HVRPosableGrabPoint>();
            var sharp = raw.AddComponent<SharpWeaponManager>();
            sharp.slashingSharpnessData = Resources.FindObjectsOfTypeAll<SharpnessData>().FirstOrDefault();
            var painter = raw.AddComponent<WoundPainter>();
            painter.brush = new Brush { splatTexture = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(t => t.name == "BloodSplat") };
            foreach (var r in raw.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.gameObject.tag != "Sharp") continue;
                var pt = r.gameObject.AddComponent<PaintTarget>();
                pt.paintTextureSize = (int)so.bloodTextureResolution;
                pt.SetupPaint();
            }
            var socketed = new GameObject(raw.name + " (Socketed)");
            socketed.transform.SetParent(transform, false);
            loadedPrefabs.Add(raw);
            loadedPrefabs.Add(socketed);
            unSocketedPrefabs.Add(raw);
            return socketed;
        }
    }
}
