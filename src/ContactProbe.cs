using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace WolverineClaws
{
    // Contact reporting for the claws: sums up, per claw collider and hit collider, the impulse of the
    // contacts, so you can see what the game registers as a hit.
    public class ContactProbe : UnityEngine.MonoBehaviour
    {
        public readonly static Dictionary<string, float> Impulses = new Dictionary<string, float>();
        public static Transform[] Own = new Transform[0];
        private static bool _registered;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap instances of an injected type.
        /// </summary>
        public ContactProbe(System.IntPtr ptr) : base(ptr) { }

        public static void Register()
        {
            if (_registered) return;
            // Must run before the component is added. The flag keeps it to one registration.
            ClassInjector.RegisterTypeInIl2Cpp<ContactProbe>();
            _registered = true;
        }

        /// <summary>
        /// Stay fires on every physics step while in contact, so totals grow with contact time as
        /// well as with hit strength.
        /// </summary>
        private void OnCollisionStay(Collision c) => Add(c);

        void OnCollisionEnter(Collision c) => Add(c);

        private void Add(Collision c)
        {
            if (c == null || c.collider == null) return;
            foreach (var o in Own) if (o != null && c.collider.transform.IsChildOf(o)) return; // ignore the claws' own colliders
            // The first contact's own collider stands for the whole collision. With no contacts,
            // this object's name is used.
            string mine = c.contactCount > 0 && c.GetContact(0).thisCollider != null ? c.GetContact(0).thisCollider.name : name;
            string key = $"{transform.root.name}/{name}:{mine} x '{c.collider.transform.root.name}/{c.collider.name}'";
            // Running totals that are only added to here.
            Impulses[key] = (Impulses.TryGetValue(key, out float v) ? v : 0f) + c.impulse.magnitude;
        }
    }
}
