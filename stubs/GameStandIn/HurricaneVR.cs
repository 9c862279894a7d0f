// Stand-in for the game's HurricaneVR framework types (Il2CppHurricaneVR.Framework.*): a plain stand-in written from
// the mod's calls. Fields are properties, as Il2CppInterop generates them. A hand grabs by holding the grabbable
// at the pose it had against the hand when grabbed; the stand-in game moves both every physics step.
using System.Collections.Generic;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType { None, Oculus, WMR, Vive, Knuckles, Cosmos, ReverbG2 }
    public enum HVRGrabTrigger { Active, Toggle, ManualRelease }

    public struct HVRButtonState
    {
        public bool Active { get; set; }
    }

    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType { get; set; }
        public bool PrimaryButton { get; set; }
        public bool SecondaryButton { get; set; }
        public bool MenuButton { get; set; }
        public bool TrackPadClicked { get; set; }
        public bool JoystickClicked { get; set; }
        public float Grip { get; set; }
        public float Trigger { get; set; }
        public HVRButtonState PrimaryButtonState { get; set; }
        public HVRButtonState SecondaryButtonState { get; set; }
        public HVRButtonState MenuButtonState { get; set; }
        public HVRButtonState TrackpadButtonState { get; set; }
        public HVRButtonState JoystickButtonState { get; set; }
        public HVRButtonState GripButtonState { get; set; }
        public HVRButtonState TriggerButtonState { get; set; }
    }
}

namespace Il2CppHurricaneVR.Framework.ControllerInput
{
    public class HVRInputManager : MonoBehaviour
    {
        public static HVRInputManager Instance { get; set; }
        public HVRController LeftController { get; set; }
        public HVRController RightController { get; set; }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Sockets
{
    public class HVRSocket : MonoBehaviour
    {
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        public Sockets.HVRSocket StartingSocket { get; set; }
        public bool LinkStartingSocket { get; set; }
        public bool OverrideGrabTrigger { get; set; }
        public HVRGrabTrigger GrabTrigger { get; set; }
        public bool ForceGrabbable { get; set; } = true;
    }

    public class HVRManager : MonoBehaviour
    {
        public static HVRManager Instance { get; set; }
        // the player's colliders that grabbed things must not push against
        public Transform PlayerRoot { get; set; }

        public void IgnorePlayerCollision(Il2CppSystem.Collections.Generic.IEnumerable<Collider> colliders)
        {
            if (PlayerRoot == null) return;
            foreach (var c in (IEnumerable<Collider>)colliders)
                foreach (var pc in PlayerRoot.GetComponentsInChildren<Collider>(true))
                    if (c != null) Physics.IgnoreCollision(c, pc, true);
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public bool IsLeftHand { get; set; }
        public HVRController Controller { get; set; }
        public Transform TrackedController { get; set; }
        public Transform Palm { get; set; }
        public HVRHandAnimator HandAnimator { get; set; }
        public HVRGrabbable GrabbedTarget { get; private set; }
        public bool IsGrabbing => GrabbedTarget != null;

        // the grabbed object's pose in the hand's frame, kept while it is held
        internal Vector3 HeldPosition;
        internal Quaternion HeldRotation;

        /// <summary>
        /// ignoreConditions is ignored in this stub: it grabs any grabbable active in the
        /// hierarchy, where the real grabber checks its grab conditions unless told to ignore them.
        /// </summary>
        public bool TryGrab(HVRGrabbable grabbable, bool ignoreConditions)
        {
            if (grabbable == null || !grabbable.gameObject.activeInHierarchy) return false;
            foreach (var other in FindObjectsByType<HVRHandGrabber>(FindObjectsSortMode.None))
                if (other.GrabbedTarget == grabbable) other.ForceRelease();
            ForceRelease();
            GrabbedTarget = grabbable;
            HeldPosition = transform.InverseTransformPoint(grabbable.transform.position);
            HeldRotation = Quaternion.Inverse(transform.rotation) * grabbable.transform.rotation;
            return true;
        }

        public void ForceRelease() => GrabbedTarget = null;

        // a held object follows the hand
        internal void CarryHeld(float dt)
        {
            // a destroyed target only compares == null: let go of the reference too
            if (GrabbedTarget == null) { GrabbedTarget = null; return; }
            var p = transform.TransformPoint(HeldPosition);
            var r = transform.rotation * HeldRotation;
            var rb = GrabbedTarget.GetComponent<Rigidbody>();
            if (rb != null) rb.DriveTo(p, r, dt);
            else GrabbedTarget.transform.SetPositionAndRotation(p, r);
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.HandPoser
{
    public class HVRPosableBone : Il2CppSystem.Object
    {
        public Transform Transform { get; set; }
    }

    public class HVRPosableFinger : Il2CppSystem.Object
    {
        public Transform Root { get; set; }
        public Il2CppSystem.Collections.Generic.List<HVRPosableBone> Bones { get; set; } = new Il2CppSystem.Collections.Generic.List<HVRPosableBone>();
    }

    public class HVRPosableHand : MonoBehaviour
    {
        public HVRPosableFinger Index { get; set; }
        public HVRPosableFinger Middle { get; set; }
        public HVRPosableFinger Ring { get; set; }
        public HVRPosableFinger Pinky { get; set; }
    }

    public class HVRHandAnimator : MonoBehaviour
    {
        public HVRPosableHand Hand { get; set; }
    }

    public class HVRPosableGrabPoint : MonoBehaviour
    {
        public bool LineCanRotate { get; set; } = true;
        public bool LineInitialCanRotate { get; set; } = true;
        public bool LineFreeRotation { get; set; }
        public bool LineCanReposition { get; set; } = true;
        public bool LineInitialCanReposition { get; set; } = true;
        public bool CanLineFlip { get; set; } = true;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Stabbing
{
    public class HVRStabberSettings : ScriptableObject
    {
    }

    public class HVRStabbableSettings : ScriptableObject
    {
        public float Damper { get; set; } = 100f;
    }

    public class HVRStabber : MonoBehaviour
    {
        public bool StabAnything { get; set; }
        public bool IgnoreVelocityCheck { get; set; }
        public bool CanRunThrough { get; set; }
        public bool IsDualStabber { get; set; }
        public float ProjectionDistance { get; set; } = 0.05f;
        public float ProjectionAngle { get; set; } = 30f;
        public float ContactOffset { get; set; }
        public float Length { get; set; }
        public Il2CppReferenceArray<Collider> StabbingColliders { get; set; }
        public Transform Tip { get; set; }
        public Transform Base { get; set; }
        public HVRStabberSettings Settings { get; set; }
        public HVRStabberSettings FallbackSettings { get; set; }
    }

    public class HVRStabbable : MonoBehaviour
    {
        public HVRStabbableSettings Settings { get; set; }
    }
}
