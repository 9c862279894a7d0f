// Stand-in for Il2CppInterop's runtime types (object base, arrays, class injection, Il2CppType) and for the
// Il2CppSystem (Il2Cpp mscorlib) types the mod uses: Object, Type, reflection FieldInfo, List and IEnumerable.
// A plain stand-in written from the mod's calls; IL2CPP fields show as C# properties, as Il2CppInterop makes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    // Base of every wrapped IL2CPP object; Pointer is its stable, unique native id.
    public abstract class Il2CppObjectBase
    {
        private static long _lastId;

        public IntPtr Pointer { get; }

        protected Il2CppObjectBase()
            : this(IntPtr.Zero)
        {
        }

        // The host passes IntPtr.Zero (as AddComponent does); that takes a fresh id.
        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Increment(ref _lastId));
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            return this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to {typeof(T).FullName}");
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(IntPtr pointer)
            : base(pointer)
        {
        }

        public Type GetIl2CppType()
        {
            return Type.Of(GetType());
        }
    }

    // The IL2CPP type of a class: one per wrapped System.Type, so its Pointer stays the same.
    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Known = new Dictionary<System.Type, Type>();
        private readonly System.Type _type;

        private Type(System.Type type)
        {
            _type = type;
        }

        internal static Type Of(System.Type type)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(type, out var t)) Known[type] = t = new Type(type);
                return t;
            }
        }

        public string Name => _type.Name;

        // Instance properties (IL2CPP fields) and plain fields, from this type up to, not including,
        // Il2CppSystem.Object; a base type's private members are left out, as in .NET reflection.
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Reflection.FieldInfo> GetFields(Reflection.BindingFlags bindingAttr)
        {
            var flags = (System.Reflection.BindingFlags)(int)bindingAttr | System.Reflection.BindingFlags.DeclaredOnly;
            var found = new List<Reflection.FieldInfo>();
            var seen = new HashSet<string>();
            for (var t = _type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool inherited = t != _type;
                foreach (var p in t.GetProperties(flags))
                {
                    var get = p.GetGetMethod(true);
                    if (get == null || p.GetIndexParameters().Length > 0 || (inherited && get.IsPrivate)) continue;
                    if (seen.Add(p.Name)) found.Add(new Reflection.FieldInfo(p, p.PropertyType));
                }
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsDefined(typeof(CompilerGeneratedAttribute), false) || (inherited && f.IsPrivate)) continue;
                    if (seen.Add(f.Name)) found.Add(new Reflection.FieldInfo(f, f.FieldType));
                }
                if ((bindingAttr & Reflection.BindingFlags.DeclaredOnly) != 0) break;
            }
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Reflection.FieldInfo>(found.ToArray());
        }
    }
}

namespace Il2CppSystem.Reflection
{
    [Flags]
    public enum BindingFlags
    {
        Default = 0,
        IgnoreCase = 1,
        DeclaredOnly = 2,
        Instance = 4,
        Static = 8,
        Public = 16,
        NonPublic = 32,
        FlattenHierarchy = 64,
    }

    // An IL2CPP field: a generated property or a plain field of the wrapped class.
    public class FieldInfo : Il2CppSystem.Object
    {
        private readonly MemberInfo _member;

        internal FieldInfo(MemberInfo member, System.Type fieldType)
        {
            _member = member;
            FieldType = Il2CppSystem.Type.Of(fieldType);
        }

        public string Name => _member.Name;

        public Il2CppSystem.Type FieldType { get; }

        public Il2CppSystem.Object GetValue(Il2CppSystem.Object obj)
        {
            object value = _member is PropertyInfo p ? p.GetValue(obj) : ((System.Reflection.FieldInfo)_member).GetValue(obj);
            return value as Il2CppSystem.Object;
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    // Il2CppInterop makes IL2CPP interfaces classes.
    public class IEnumerable<T> : Il2CppSystem.Object
    {
    }

    public class List<T> : IEnumerable<T>, System.Collections.Generic.IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item)
        {
            _items.Add(item);
        }

        public bool Remove(T item)
        {
            return _items.Remove(item);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // An IL2CPP array, wrapping a managed one.
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] arr)
            : base(arr)
        {
        }

        public Il2CppReferenceArray(long size)
            : base(new T[size])
        {
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] arr)
            : base(arr)
        {
        }

        public Il2CppStructArray(long size)
            : base(new T[size])
        {
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Registering a managed class with the IL2CPP runtime; the stand-in only records it.
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }
    }
}

