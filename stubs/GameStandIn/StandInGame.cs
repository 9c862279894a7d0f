// The stand-in game: the one function that builds a scene (the player rig, the game's managers, its melee assets, a
// Sabre and a HatterDummy), used by the start and the tests alike, and the game's part of each physics step. It is a
// plain stand-in for the game, not the game: only what the mod finds, reads and calls is there.
using System.Linq;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppHurricaneVR.Framework.Core.Stabbing;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem.XR;
using UnityEngine.SceneManagement;

namespace UnityEngine.InputSystem.XR
{
    // Stand-in for the Input System's tracked-pose behaviour: while enabled it puts its transform where the
    // tracked device is (in the rig's space) at each physics step.
    public class TrackedPoseDriver : MonoBehaviour
    {
        public Vector3 DevicePosition { get; set; }
        public Quaternion DeviceRotation { get; set; } = Quaternion.identity;
    }
}

namespace Il2Cpp
{
    // the game's wrist menu: its buttons hold persistent UnityEvent listeners
    public class WristMenuButtonEvents : MonoBehaviour
    {
        public UnityEvent onToggleMenu { get; set; } = new UnityEvent();
    }
}

namespace GameStandIn
{
    public static class StandInGame
    {
        public const string FirstScene = "Sandbox";
        private const int PlayerLayer = 8, EnemyLayer = 9;
        private static readonly string[] Scenes = { "Assets/Scenes/Sandbox.unity", "Assets/Scenes/Arena.unity", "Assets/Scenes/Rooftop.unity" };

        public static HVRController Controller(bool left) => left ? HVRInputManager.Instance.LeftController : HVRInputManager.Instance.RightController;
        public static HVRHandGrabber Hand(bool left) => Object.FindObjectsByType<HVRHandGrabber>(FindObjectsSortMode.None).First(h => h.IsLeftHand == left);
        public static TrackedPoseDriver Tracker(bool left) => Hand(left).TrackedController.GetComponent<TrackedPoseDriver>();
        public static void ClearAllPaint() => PaintTarget.ClearAllPaint();

        /// <summary>
        /// Unity takes the build's scene list from the build settings; here the list is filled when
        /// this class is first used, so scene lookups by build index depend on that having
        /// happened.
        /// </summary>
        static StandInGame() => SceneManager.BuildScenes.AddRange(Scenes);

        public static void Reset()
        {
            HVRInputManager.Instance = null; HVRManager.Instance = null; ModLoaderMelee.instanceOfThis = null;
            ModLoaderMelee.unSocketedPrefabs.Clear();
            PlayerStaticReferences.playerHexaPelvisStatic = null;
        }

        // The game's part of a physics step: trackers, then what the hands hold (held by a joint, it trails its hand by
        // a step), then the hands, then the bodies, then the blades.
        public static void FixedStep(float dt)
        {
            SliceableObject.LeaveBodies();
            foreach (var t in Object.FindObjectsByType<TrackedPoseDriver>(FindObjectsSortMode.None))
                if (t.enabled) { t.transform.localPosition = t.DevicePosition; t.transform.localRotation = t.DeviceRotation; }
            var hands = Object.FindObjectsByType<HVRHandGrabber>(FindObjectsSortMode.None);
            foreach (var h in hands) h.CarryHeld(dt);
            foreach (var h in hands)
                h.GetComponent<Rigidbody>().DriveTo(h.TrackedController.position, h.TrackedController.rotation, dt);
            Physics.Simulate(dt);
            foreach (var m in Object.FindObjectsByType<SharpWeaponManager>(FindObjectsSortMode.None)) m.Step();
        }

        private static GameObject Make(string name, Transform parent, Vector3 localPosition)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPosition;
            return g;
        }

        private static BoxCollider Box(GameObject g, Vector3 size, Vector3 center = default)
        {
            var b = g.AddComponent<BoxCollider>();
            b.size = size; b.center = center;
            return b;
        }

        // Assets live across scenes: made once per process run, found again afterwards.
        private static void EnsureAssets()
        {
            if (Resources.FindObjectsOfTypeAll<MeleeScriptableObject>().Any(s => s.name == "Katana")) return;
            LayerMask.Names[PlayerLayer] = "Player";
            LayerMask.Names[EnemyLayer] = "Enemy";
            // the game's collision matrix keeps the player's own parts apart
            Physics.IgnoreLayerCollision(PlayerLayer, PlayerLayer);
            // Unity has no public Shader constructor and finds shaders with Shader.Find; here each
            // shader is created with the list of property names it exposes.
            var lit = new Shader("Universal Render Pipeline/Lit", "_BaseMap", "_MainTex", "_BaseColor", "_Color", "_MetallicGlossMap",
                "_Metallic", "_Smoothness", "_GlossMapScale", "_SmoothnessTextureChannel", "_BumpMap", "_BumpScale", "_OcclusionMap",
                "_OcclusionStrength", "_EmissionColor", "_DetailAlbedoMapScale", "_DetailNormalMapScale", "_SpecularHighlights", "_EnvironmentReflections");
            new Shader("Shader Graphs/PaintCel2", "_BaseMap", "_BaseColor", "_BumpMap", "_MetallicGlossMap", "_SplatTex", "_WorldPosTex");
            var spec = new Shader("Shader Graphs/PaintCel2Specular", "_BaseMap", "_BaseMap_ST", "_BumpMap", "_BumpMap_ST", "_BumpScale",
                "_MetallicGlossMap", "_MatallicMap_ST", "_EmissionMap", "_EmissionColor", "_HeightMap", "_HeightMapScale", "_OcclusionMap",
                "_AmbientOcclusion", "_CustomTile", "_BaseColor", "_GoreTexture", "_GoreNormalTexture", "_Metallic", "_Glossiness",
                "_Specular", "_CelSmoothness", "_ReflectionStrength", "_ReflectionRoughness", "_DarkestBlack", "_SplatSmoothness",
                "_SplatMetallic", "_SplatTex", "_WorldPosTex");
            var steel = new Material(lit) { name = "Steel" };
            steel.EnableKeyword("_NORMALMAP");
            new Material(spec) { name = "SwordBlade_Paint" };
            new Texture2D(64, 64) { name = "BloodSplat" };
            new SharpnessData { name = "BladeSharpness" };
            new MeleeScriptableObject { name = "Katana", weaponName = "Katana", meleeWeaponType = MeleeWeaponType.Sharp, hitSoundsType = HitSoundsType.SharpMetal,
                firstColliderAudioTag = "Sharp", damageThreshold = 6f, sliceThreshold = 15f, bluntHitForceMultiplier = 1f, stabberSharpness = StabberSharpness.VerySharp };
            new MeleeScriptableObject { name = "Sabre", weaponName = "Sabre", meleeWeaponType = MeleeWeaponType.Blunt, hitSoundsType = HitSoundsType.BluntWood,
                firstColliderAudioTag = "Blunt", damageThreshold = 10f, bluntHitForceMultiplier = 2f, stabberSharpness = StabberSharpness.Blunt };
            new SliceableObjectSettings { name = "FleshSettings" };
            new HVRStabbableSettings { name = "FleshStabbable" };
        }

        public static void BuildScene(string sceneName)
        {
            EnsureAssets();
            var managers = new GameObject("GameManagers");
            var input = managers.AddComponent<HVRInputManager>();
            HVRInputManager.Instance = input;
            var man = managers.AddComponent<HVRManager>();
            HVRManager.Instance = man;
            ModLoaderMelee.instanceOfThis = managers.AddComponent<ModLoaderMelee>();

            // the player: camera at 1.6 m, two tracked controllers, two physics hands following them, a pelvis
            var rig = new GameObject("PlayerRig");
            man.PlayerRoot = rig.transform;
            var cam = Make("Main Camera", rig.transform, new Vector3(0f, 1.6f, 0f));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            input.LeftController = BuildHand(rig.transform, true);
            input.RightController = BuildHand(rig.transform, false);
            var pelvis = Make("HexaPelvis", rig.transform, new Vector3(0f, 1f, 0f));
            pelvis.layer = PlayerLayer;
            pelvis.AddComponent<Rigidbody>().isKinematic = true;
            var pc = pelvis.AddComponent<CapsuleCollider>();
            pc.radius = 0.15f; pc.height = 0.4f;
            PlayerStaticReferences.playerHexaPelvisStatic = pelvis;

            var menu = Make("WristMenu", rig.transform, new Vector3(-0.2f, 1.2f, 0.3f));
            menu.AddComponent<WristMenuButtonEvents>().onToggleMenu.AddPersistentListener(menu, "SetActive");

            BuildSabre();
            BuildDummy();
        }

        private static HVRController BuildHand(Transform rig, bool left)
        {
            string side = left ? "Left" : "Right";
            float mirror = left ? -1f : 1f;
            var start = new Vector3(0.2f * mirror, 1.2f, 0.35f);
            var ctrlGo = Make(side + "Controller", rig, start);
            ctrlGo.AddComponent<TrackedPoseDriver>().DevicePosition = start;
            var ctrl = ctrlGo.AddComponent<HVRController>();
            ctrl.ControllerType = HVRControllerType.Oculus;

            var handGo = Make(side + "Hand", rig, start);
            handGo.layer = PlayerLayer;
            var hand = handGo.AddComponent<HVRHandGrabber>();
            hand.IsLeftHand = left;
            hand.Controller = ctrl;
            hand.TrackedController = ctrlGo.transform;
            handGo.AddComponent<Rigidbody>().useGravity = false;
            Box(handGo, new Vector3(0.09f, 0.04f, 0.1f), new Vector3(0f, 0f, 0.04f));
            // palm down, fingers along +Z; the palm is on the palm side, behind the knuckles
            hand.Palm = Make("Palm", handGo.transform, new Vector3(0f, -0.035f, 0.04f)).transform;
            var model = Make(side + "HandModel", handGo.transform, Vector3.zero);
            hand.HandAnimator = model.AddComponent<HVRHandAnimator>();
            var skin = Make(side + "HandMesh", model.transform, Vector3.zero);
            skin.layer = PlayerLayer;
            skin.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "HandMesh" };
            skin.AddComponent<MeshRenderer>();
            var posable = Make(side + "PosableHand", model.transform, Vector3.zero).AddComponent<HVRPosableHand>();
            hand.HandAnimator.Hand = posable;
            // a closed fist: knuckles 8 cm across, index on the thumb side
            posable.Index = Finger(posable.transform, "index", -0.04f * mirror);
            posable.Middle = Finger(posable.transform, "middle", -0.0133f * mirror);
            posable.Ring = Finger(posable.transform, "ring", 0.0133f * mirror);
            posable.Pinky = Finger(posable.transform, "pinky", 0.04f * mirror);
            return ctrl;
        }

        private static HVRPosableFinger Finger(Transform hand, string name, float across)
        {
            var finger = new HVRPosableFinger();
            var offsets = new[] { new Vector3(across * 0.6f, 0f, 0.01f), new Vector3(across * 0.4f, 0f, 0.07f), new Vector3(0f, -0.04f, 0.01f), new Vector3(0f, -0.01f, -0.025f) };
            var names = new[] { "metacarpal", "proximal", "middle", "distal" };
            Transform parent = hand;
            for (int i = 0; i < 4; i++)
            {
                parent = Make(name + "_" + names[i], parent, offsets[i]).transform;
                finger.Bones.Add(new HVRPosableBone { Transform = parent });
            }
            finger.Root = finger.Bones[0].Transform;
            var cap = finger.Bones[1].Transform.gameObject.AddComponent<CapsuleCollider>();
            cap.radius = 0.009f; cap.height = 0.04f;
            return finger;
        }

        // the game's own sabre: a grabbable melee weapon with a slash line and a sharp manager, resting on a stand
        private static void BuildSabre()
        {
            var sabre = new GameObject("Sabre");
            sabre.transform.position = new Vector3(0.6f, 1f, 0.5f);
            sabre.AddComponent<Rigidbody>().isKinematic = true;
            sabre.AddComponent<HVRGrabbable>();
            Make("GrabPoint", sabre.transform, Vector3.zero).AddComponent<HVRPosableGrabPoint>();
            var blade = Make("Blade", sabre.transform, new Vector3(0f, 0f, 0.45f));
            blade.tag = "Sharp";
            var edge = Box(blade, new Vector3(0.01f, 0.03f, 0.7f));
            blade.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "SabreBlade" };
            blade.AddComponent<MeshRenderer>().sharedMaterial = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "SwordBlade_Paint");
            blade.AddComponent<PaintTarget>().SetupPaint();
            var w = sabre.AddComponent<MeleeWeaponWrapper>();
            w.meleeWeaponSO = Resources.FindObjectsOfTypeAll<MeleeScriptableObject>().First(s => s.name == "Sabre");
            w.bladeColliders = new Il2CppReferenceArray<GameObject>(new[] { blade });
            w.stabbingColliders = new Il2CppReferenceArray<Collider>(new Collider[] { edge });
            w.slashLines = new Il2CppReferenceArray<MeleeWeaponWrapper.SlashLineInfo>(new[] { new MeleeWeaponWrapper.SlashLineInfo {
                slashBottom = Make("SlashBottom", sabre.transform, new Vector3(0f, 0f, 0.1f)).transform,
                slashTop = Make("SlashTop", sabre.transform, new Vector3(0f, 0f, 0.8f)).transform,
                slashForward = Make("SlashForward", sabre.transform, new Vector3(0f, 0.03f, 0.1f)).transform,
                allowedColliders = new Il2CppReferenceArray<Collider>(new Collider[] { edge }) } });
            var sharp = sabre.AddComponent<SharpWeaponManager>();
            sharp.slashingSharpnessData = Resources.FindObjectsOfTypeAll<SharpnessData>().First();
            sharp.slashVelocityThreshold = sharp.stabVelocityThreshold = 0.5f;
            sabre.AddComponent<WoundPainter>().brush = new Brush { splatTexture = Resources.FindObjectsOfTypeAll<Texture2D>().First(t => t.name == "BloodSplat") };
        }

        // HatterDummy -> Ragdoll -> StickHealth -> its body parts, each jointed to the part above; the pelvis hangs on a stand
        private static void BuildDummy()
        {
            var dummy = new GameObject("HatterDummy");
            dummy.transform.position = new Vector3(0f, 0f, 0.9f);
            dummy.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            var health = Make("StickHealth", Make("Ragdoll", dummy.transform, Vector3.zero).transform, Vector3.zero);
            health.AddComponent<StickHealth>();
            var settings = Resources.FindObjectsOfTypeAll<SliceableObjectSettings>().First();
            var stabbable = Resources.FindObjectsOfTypeAll<HVRStabbableSettings>().First();
            int bone = 0;
            SliceableBodyPart Part(string name, Transform parent, Vector3 at, Vector3 size, SliceableBodyPart above)
            {
                var g = Make(name, parent, at);
                g.layer = EnemyLayer;
                var col = Box(g, size);
                var rb = g.AddComponent<Rigidbody>();
                rb.mass = size.x * size.y * size.z * 1000f;
                if (above == null) rb.isKinematic = true;
                else
                {
                    var j = g.AddComponent<ConfigurableJoint>();
                    j.connectedBody = above.GetComponent<Rigidbody>();
                    j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                    j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                }
                var p = g.AddComponent<SliceableBodyPart>();
                p.canBeSliced = above != null;
                p.boneIndex = bone++;
                p.mainCollider = col;
                p.directlyConnectedRb = above?.GetComponent<Rigidbody>();
                p.sliceableObjectSettings = settings;
                p.sliceOnInputCustom = new UnityEvent();
                g.AddComponent<HVRStabbable>().Settings = stabbable;
                return p;
            }
            var pelvisPart = Part("pelvis", health.transform, new Vector3(0f, 0.95f, 0f), new Vector3(0.3f, 0.2f, 0.2f), null);
            var chest = Part("middlechest", pelvisPart.transform, new Vector3(0f, 0.3f, 0f), new Vector3(0.36f, 0.4f, 0.22f), pelvisPart);
            var neck = Part("neck", chest.transform, new Vector3(0f, 0.25f, 0f), new Vector3(0.1f, 0.1f, 0.1f), chest);
            Part("head", neck.transform, new Vector3(0f, 0.16f, 0f), new Vector3(0.2f, 0.22f, 0.2f), neck);
            Part("LeftArm", chest.transform, new Vector3(-0.25f, -0.05f, 0f), new Vector3(0.1f, 0.5f, 0.1f), chest);
            Part("RightArm", chest.transform, new Vector3(0.25f, -0.05f, 0f), new Vector3(0.1f, 0.5f, 0.1f), chest);
        }
    }
}
