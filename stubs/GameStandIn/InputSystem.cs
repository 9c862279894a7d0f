// Stand-in for Unity's Input System package (keys, controls, devices, the keyboard) and for UnityEvents.
// A plain stand-in written from the mod's calls; the host presses keys and ends the frame's input through Keyboard.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, End, Home, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public string path { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class InputDevice : InputControl
    {
        private readonly List<InputControl> _controls = new List<InputControl>();

        public InputDevice(string name, params string[] buttonNames)
        {
            this.name = name;
            path = "/" + name;
            foreach (var b in buttonNames) Attach(new ButtonControl { name = b });
        }

        public IReadOnlyList<InputControl> allControls => _controls;

        // Makes the control one of this device's, at /<device name>/<control name>.
        internal T Attach<T>(T control) where T : InputControl
        {
            control.path = path + "/" + control.name;
            _controls.Add(control);
            return control;
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
            : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = Attach(new KeyControl { name = k.ToString().ToLowerInvariant() });
        }

        public static Keyboard current { get; internal set; }

        public KeyControl this[Key key] =>
            _keys.TryGetValue(key, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key on the keyboard");

        // For the host: the key is down for the current frame.
        public void Press(Key key)
        {
            this[key].wasPressedThisFrame = true;
        }

        // For the host, at the end of a frame: the keys pressed this frame are released.
        public void EndFrame()
        {
            foreach (var c in _keys.Values) c.wasPressedThisFrame = false;
        }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> Devices = new List<InputDevice>();

        public static IReadOnlyList<InputDevice> devices => Devices;

        public static T AddDevice<T>(T device) where T : InputDevice
        {
            Devices.Add(device);
            if (device is Keyboard kb) Keyboard.current = kb;
            return device;
        }

        // For the host, between runs.
        public static void RemoveAllDevices()
        {
            Devices.Clear();
            Keyboard.current = null;
        }
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        // Listeners set up in the editor (here by the scene): a target and the name of its method to call.
        private protected readonly List<(UnityEngine.Object Target, string Method)> Persistent = new List<(UnityEngine.Object, string)>();

        public int GetPersistentEventCount()
        {
            return Persistent.Count;
        }

        public UnityEngine.Object GetPersistentTarget(int index)
        {
            return Persistent[index].Target;
        }

        public string GetPersistentMethodName(int index)
        {
            return Persistent[index].Method;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        // Each persistent listener: its target's public parameterless method, when the target lives.
        public void Invoke()
        {
            foreach (var (target, method) in Persistent.ToArray())
                if (target != null)
                    target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, null, System.Type.EmptyTypes, null)?.Invoke(target, null);
        }

        // For the scene: a listener as the editor would set it up.
        public void AddPersistentListener(UnityEngine.Object target, string methodName)
        {
            Persistent.Add((target, methodName));
        }
    }
}
