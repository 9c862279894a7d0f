// Stand-in for Unity's physics (Collider and its shapes, Rigidbody, Joint, ConfigurableJoint, Physics, Collision):
// a plain stand-in written from the mod's calls. A collider's world bounds are an axis-aligned box from its shape;
// the Overlap queries, Raycast and ComputePenetration work on those boxes; ignored pairs and layers are recorded.
// There is no contact solver: a step moves free bodies by their velocity (with gravity when on), a joint whose linear
// motions are all locked holds its body where it is, and overlapping pairs get OnCollisionEnter/Stay.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public bool hasModifiableContacts { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // the shape's corners or extreme points in this object's local space
        internal virtual IEnumerable<Vector3> LocalHull() { yield return Vector3.zero; }

        /// <summary>
        /// Unity gives an empty box for a disabled collider or an inactive object; this stub
        /// computes the box from the shape in every case.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                bool first = true; Vector3 lo = Vector3.zero, hi = Vector3.zero;
                foreach (var p in LocalHull())
                {
                    var w = t.TransformPoint(p);
                    lo = first ? w : Vector3.Min(lo, w); hi = first ? w : Vector3.Max(hi, w); first = false;
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        // Unity's Collider.Raycast: a ray that starts inside the collider does not hit it.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var b = bounds;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) return false;
            var p = ray.GetPoint(d);
            hitInfo = new RaycastHit { point = p, distance = d, collider = this };
            return true;
        }

        internal static IEnumerable<Vector3> Box(Vector3 c, Vector3 size)
        {
            var h = size * 0.5f;
            for (int i = 0; i < 8; i++)
                yield return c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override IEnumerable<Vector3> LocalHull() => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Rotating this cube widens the box. For example, a turn of 45° about Y makes it about
        /// 1.41 times as wide. Unity's sphere bounds ignore rotation.
        /// </summary>
        internal override IEnumerable<Vector3> LocalHull() => Box(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override IEnumerable<Vector3> LocalHull()
        {
            float r = radius, h = MathF.Max(height * 0.5f, r);
            var size = direction == 0 ? new Vector3(h * 2f, r * 2f, r * 2f) : direction == 1 ? new Vector3(r * 2f, h * 2f, r * 2f) : new Vector3(r * 2f, r * 2f, h * 2f);
            return Box(center, size);
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Unity computes the centre of mass from the colliders unless it is set; here it stays at
        /// the local origin until it is set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }

        // moved by the game this step (a held object follows its hand), so the step leaves it alone
        internal bool Driven;

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - transform.TransformPoint(centerOfMass));

        // Moves the body to a pose the game drives it to, taking the velocity that move implies.
        public void DriveTo(Vector3 p, Quaternion r, float dt)
        {
            velocity = dt > 0f ? (p - transform.position) / dt : Vector3.zero;
            transform.SetPositionAndRotation(p, r);
            Driven = true;
        }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 currentForce { get; internal set; }
        // where this body sat in the connected body's frame when the joint first held it
        internal Vector3? Rest;
        internal Rigidbody RestOf;
        internal virtual bool HoldsInPlace => connectedBody != null;
        internal virtual Vector3 ForceFor(Vector3 offset) => Vector3.zero;
    }

    public class ConfigurableJoint : Joint
    {
        // a locked axis is stiff as a plain spring of this many newtons per metre of drift
        private const float LockStiffness = 5000f;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }

        internal override bool HoldsInPlace => connectedBody != null && xMotion == ConfigurableJointMotion.Locked
            && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;

        internal override Vector3 ForceFor(Vector3 d)
        {
            float Axis(ConfigurableJointMotion m, JointDrive drive, float v) => m == ConfigurableJointMotion.Locked ? -v * LockStiffness
                : -Math.Clamp(v * drive.positionSpring, -drive.maximumForce, drive.maximumForce);
            return new Vector3(Axis(xMotion, xDrive, d.x), Axis(yMotion, yDrive, d.y), Axis(zMotion, zDrive, d.z));
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(IntPtr, IntPtr)> IgnoredPairs = new HashSet<(IntPtr, IntPtr)>();
        private static readonly HashSet<(int, int)> IgnoredLayers = new HashSet<(int, int)>();
        private static HashSet<(IntPtr, IntPtr)> _touching = new HashSet<(IntPtr, IntPtr)>();

        private static (IntPtr, IntPtr) Key(Collider a, Collider b) =>
            a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add(Key(a, b)); else IgnoredPairs.Remove(Key(a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => IgnoredPairs.Contains(Key(a, b));
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            var k = a < b ? (a, b) : (b, a);
            if (ignore) IgnoredLayers.Add(k); else IgnoredLayers.Remove(k);
        }
        public static bool GetIgnoreLayerCollision(int a, int b) => IgnoredLayers.Contains(a < b ? (a, b) : (b, a));

        // Transforms are read live here, so there is nothing to push into physics.
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.AllLive<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var pts = Collider.Box(Vector3.zero, halfExtents * 2f).Select(p => center + orientation * p).ToList();
            Vector3 lo = pts.Aggregate(Vector3.Min), hi = pts.Aggregate(Vector3.Max);
            var box = new Bounds((lo + hi) * 0.5f, hi - lo);
            return Candidates(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        // the capsule between p0 and p1 against each collider's box, sampled along its axis
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            // Unity tests the exact capsule; here the capsule is reduced to points spaced at most
            // a radius apart. For example, length 1 and radius 0.5 give 3 points.
            int n = Math.Max(2, (int)MathF.Ceiling((p1 - p0).magnitude / MathF.Max(radius, 0.002f)) + 1);
            return Candidates(layerMask, q).Where(c =>
            {
                var b = c.bounds;
                for (int i = 0; i < n; i++)
                {
                    var p = Vector3.Lerp(p0, p1, i / (float)(n - 1));
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
                }
                return false;
            }).ToArray();
        }

        // Overlap of the two boxes: the axis of least overlap, pointing from b to a, and its depth.
        public static bool ComputePenetration(Collider a, Vector3 posA, Quaternion rotA, Collider b, Vector3 posB, Quaternion rotB,
            out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            // The four pose arguments are ignored: both boxes come from the colliders' current
            // transforms, whereas Unity tests the colliders at the given poses.
            Bounds ba = a.bounds, bb = b.bounds;
            if (!ba.Intersects(bb)) return false;
            float[] over = { MathF.Min(ba.max.x, bb.max.x) - MathF.Max(ba.min.x, bb.min.x),
                             MathF.Min(ba.max.y, bb.max.y) - MathF.Max(ba.min.y, bb.min.y),
                             MathF.Min(ba.max.z, bb.max.z) - MathF.Max(ba.min.z, bb.min.z) };
            int axis = over[0] <= over[1] && over[0] <= over[2] ? 0 : over[1] <= over[2] ? 1 : 2;
            var d = ba.center - bb.center;
            float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) >= 0f ? 1f : -1f;
            direction = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            distance = over[axis];
            return distance > 0f;
        }

        // One physics step, after the game has driven what it holds.
        public static void Simulate(float dt)
        {
            var bodies = Object.AllLive<Rigidbody>().Where(r => r.gameObject.activeInHierarchy).ToList();
            var joints = Object.AllLive<Joint>().Where(j => j.gameObject.activeInHierarchy).ToList();
            var held = new HashSet<Rigidbody>();
            foreach (var j in joints)
            {
                var rb = j.GetComponent<Rigidbody>();
                if (rb == null || j.connectedBody == null) { j.currentForce = Vector3.zero; continue; }
                var other = j.connectedBody.transform;
                if (j.Rest == null || j.RestOf != j.connectedBody) { j.Rest = other.InverseTransformPoint(rb.transform.position); j.RestOf = j.connectedBody; }
                var drift = rb.transform.position - other.TransformPoint(j.Rest.Value);
                // Unlike Unity, the force is only reported and never applied to the body. For
                // example, 0.01 m of drift on a locked axis reads as -50 N.
                j.currentForce = j.ForceFor(Quaternion.Inverse(other.rotation) * drift);
                if (j.HoldsInPlace) held.Add(rb);
            }
            foreach (var rb in bodies)
            {
                if (rb.Driven) { rb.Driven = false; continue; }
                if (rb.isKinematic || held.Contains(rb)) { rb.velocity = Vector3.zero; continue; }
                if (rb.useGravity) rb.velocity += gravity * dt;
                var t = rb.transform;
                t.position += rb.velocity * dt;
                float w = rb.angularVelocity.magnitude;
                if (w > 1e-6f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, rb.angularVelocity) * t.rotation;
            }
            SendCollisions();
        }

        private static readonly Dictionary<Type, (MethodInfo enter, MethodInfo stay)> Receivers = new Dictionary<Type, (MethodInfo, MethodInfo)>();

        private static (MethodInfo enter, MethodInfo stay) ReceiverOf(Type t)
        {
            if (Receivers.TryGetValue(t, out var r)) return r;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return Receivers[t] = (t.GetMethod("OnCollisionEnter", f, null, new[] { typeof(Collision) }, null),
                                   t.GetMethod("OnCollisionStay", f, null, new[] { typeof(Collision) }, null));
        }

        // OnCollisionEnter/Stay reach the behaviours on each body of an overlapping, not-ignored solid pair.
        private static void SendCollisions()
        {
            var listening = Object.AllLive<MonoBehaviour>().Any(m => m.enabled && m.gameObject.activeInHierarchy
                && (ReceiverOf(m.GetType()).enter != null || ReceiverOf(m.GetType()).stay != null));
            if (!listening) { _touching.Clear(); return; }
            var cols = Candidates(~0, QueryTriggerInteraction.Ignore).Select(c => (c, b: c.bounds, rb: c.attachedRigidbody)).ToList();
            var now = new HashSet<(IntPtr, IntPtr)>();
            for (int i = 0; i < cols.Count; i++)
                for (int k = i + 1; k < cols.Count; k++)
                {
                    var (a, ba, ra) = cols[i]; var (b, bb, rbB) = cols[k];
                    // Unity sends no collision messages between two kinematic bodies; here any
                    // pair counts if a rigidbody is on at least one side and the two sides do not
                    // share it.
                    if ((ra == null && rbB == null) || ra == rbB || !ba.Intersects(bb)) continue;
                    if (GetIgnoreCollision(a, b) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
                    var key = Key(a, b);
                    now.Add(key);
                    // A pair that stops overlapping just drops out of the set; no OnCollisionExit
                    // is sent, as Unity would send.
                    bool enter = !_touching.Contains(key);
                    var point = (Vector3.Max(ba.min, bb.min) + Vector3.Min(ba.max, bb.max)) * 0.5f;
                    float ma = ra != null && !ra.isKinematic ? ra.mass : 0f, mb = rbB != null && !rbB.isKinematic ? rbB.mass : 0f;
                    // This is not Unity's solver impulse: it is the relative velocity times the
                    // reduced mass, with a kinematic side counting as zero mass. For example,
                    // masses 1 and 3 give 0.75, so a relative speed of 2 m/s gives 1.5.
                    float m = ma > 0f && mb > 0f ? ma * mb / (ma + mb) : MathF.Max(ma, mb);
                    var rel = (ra != null ? ra.velocity : Vector3.zero) - (rbB != null ? rbB.velocity : Vector3.zero);
                    Deliver(ra, a, b, point, rel * m, enter);
                    Deliver(rbB, b, a, point, -rel * m, enter);
                }
            _touching = now;
        }

        private static void Deliver(Rigidbody body, Collider mine, Collider other, Vector3 point, Vector3 impulse, bool enter)
        {
            // Only behaviours on the rigidbody's own object are reached; Unity also messages the
            // collider's GameObject, including a static collider with no rigidbody.
            if (body == null) return;
            var c = new Collision { collider = other, impulse = impulse,
                Contacts = new[] { new ContactPoint { point = point, thisCollider = mine, otherCollider = other } } };
            foreach (var mb in body.GetComponents<MonoBehaviour>())
            {
                // Unity delivers collision messages to disabled behaviours too; this stub skips
                // them.
                if (!mb.enabled) continue;
                var r = ReceiverOf(mb.GetType());
                (enter ? r.enter : r.stay)?.Invoke(mb, new object[] { c });
            }
        }
    }
}
