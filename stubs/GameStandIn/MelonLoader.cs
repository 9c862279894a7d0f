// Stand-in for MelonLoader, the mod loader: the melon attribute and base classes with the loading of a mod,
// the logger, the preferences file, the coroutine runner and the UserData folder; plus Unity's WaitForFixedUpdate.
// A plain stand-in written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }

        private static readonly HashSet<Assembly> Patched = new HashSet<Assembly>();

        // The loader's part: find the assembly's melon, create it, and apply the assembly's Harmony patches (once per
        // process, as MelonLoader loads a mod file once).
        public static MelonMod Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{asm.GetName().Name} has no [assembly: MelonInfo]; it is not a melon");
            if (info.SystemType == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType) || info.SystemType.IsAbstract)
                throw new InvalidOperationException($"{asm.GetName().Name}: MelonInfo names {info.SystemType?.FullName ?? "no type"}, which is not a MelonMod");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            if (Patched.Add(asm)) new HarmonyLib.Harmony("melon." + info.Name).PatchAll(asm);
            return mod;
        }
    }

    public static class MelonLogger
    {
        private static readonly object WriteLock = new object();

        // One entry as MelonLoader prints it: [HH:mm:ss.fff] [Name] [MARK] text.
        internal static void Write(string name, string mark, string text)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] [" + name + "] "
                + (mark != null ? "[" + mark + "] " : "") + text;
            lock (WriteLock) Console.Out.WriteLine(line);
        }

        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string txt)
            {
                Write(_name, null, txt);
            }

            public void Warning(string txt)
            {
                Write(_name, "WARNING", txt);
            }

            public void Error(string txt)
            {
                Write(_name, "ERROR", txt);
            }
        }
    }

    public static class MelonPreferences
    {
        // Reads the category's Key = value lines from UserData/MelonPreferences.cfg, fresh on each call.
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var values = new Dictionary<string, string>();
            string path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (File.Exists(path))
            {
                string category = null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { category = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (category != identifier || eq <= 0) continue;
                    string value = line.Substring(eq + 1).Trim();
                    int end = value.StartsWith("\"") ? value.IndexOf('"', 1) : -1;
                    if (end > 0) value = value.Substring(1, end - 1);   // quoted; a # comment may follow
                    else if (value.IndexOf('#') >= 0) value = value.Substring(0, value.IndexOf('#')).Trim();
                    values[line.Substring(0, eq).Trim()] = value;
                }
            }
            return new MelonPreferences_Category(values);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _values;

        internal MelonPreferences_Category(Dictionary<string, string> values)
        {
            _values = values;
        }

        // The file's value for the entry when there is one that parses as T, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
            if (_values.TryGetValue(identifier, out var text) && TryParse(text, typeof(T), out var parsed)) entry.Value = (T)parsed;
            return entry;
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type.IsEnum)
            {
                string name = Enum.GetNames(type).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
                if (name != null) value = Enum.Parse(type, name);
            }
            return value != null;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue, string description)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }
    }

    // MelonLoader's coroutine runner, run as Unity runs coroutines. A routine waits either for a frame's coroutine
    // pass (yield null or anything else) or for the pass after a physics step (WaitForFixedUpdate); a yielded
    // IEnumerator runs nested in place of its parent. A yield null resumes in the pass of a later frame than the
    // one it was made in; a frame starts with the first pass after a frame pass.
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public bool OnFixed;
            public long WaitStamp;
            public bool Done;
        }

        private static readonly List<Routine> Routines = new List<Routine>();
        private static long _frame, _fixedPass;
        private static bool _frameEnded = true;

        public static object Start(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var r = new Routine();
            r.Stack.Push(routine);
            Step(r);
            if (!r.Done) Routines.Add(r);
            return r;
        }

        // For the host: right after the physics step.
        public static void RunFixedUpdate()
        {
            BeginPass();
            _fixedPass++;
            Run(true, _fixedPass);
        }

        // For the host: the frame's coroutine pass, after OnUpdate.
        public static void RunFrame()
        {
            BeginPass();
            Run(false, _frame);
            _frameEnded = true;
        }

        // For the host, between runs and tests.
        public static void Clear()
        {
            foreach (var r in Routines) r.Done = true;
            Routines.Clear();
            _frameEnded = true;
        }

        private static void BeginPass()
        {
            if (!_frameEnded) return;
            _frameEnded = false;
            _frame++;
        }

        // Resumes the routines that wait for this pass and began waiting before it.
        private static void Run(bool onFixed, long pass)
        {
            foreach (var r in Routines.ToArray())
                if (!r.Done && r.OnFixed == onFixed && r.WaitStamp < pass) Step(r);
            Routines.RemoveAll(r => r.Done);
        }

        // Runs the routine to its next yield, descending into yielded IEnumerators and back up out of ended ones.
        private static void Step(Routine r)
        {
            while (!r.Done)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    MelonLogger.Write("MelonCoroutines", "ERROR", $"Coroutine {top.GetType().Name} ended by {e.GetType().FullName}: {e.Message}");
                    r.Done = true;
                    return;
                }
                if (r.Done) return;   // stopped from inside itself
                if (!more)
                {
                    r.Stack.Pop();
                    if (r.Stack.Count == 0) r.Done = true;
                    continue;
                }
                if (top.Current is IEnumerator nested) { r.Stack.Push(nested); continue; }
                r.OnFixed = top.Current is UnityEngine.WaitForFixedUpdate;
                r.WaitStamp = r.OnFixed ? _fixedPass : _frame;
                return;
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}

namespace UnityEngine
{
    // Unity's: a coroutine that yields one resumes right after the next physics step.
    public sealed class WaitForFixedUpdate
    {
    }
}
