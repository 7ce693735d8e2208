// Stand-in for Unity's Input System (UnityEngine.InputSystem): devices with button controls found
// by control path, a press the host makes for exactly one frame, and the game's action asset.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices built here keep their buttons in a list, and FindControl finds a button by the
    /// device part of a path, matched against each added device's layout, and the name after the
    /// last slash. Press marks that button with the next Time.frameCount, so it reads as pressed
    /// for that one frame only.
    /// </summary>
    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => "/" + device?.name + "/" + name;
    }

    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> controls = new List<ButtonControl>();
        public bool added { get; internal set; }
        internal string layout;

        protected void Add(string control, string display) =>
            controls.Add(new ButtonControl { name = control, displayName = display, device = this });
        /// <summary>
        /// An unknown name gives null here, unlike Unity, where the control indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ButtonControl this[string control] => controls.FirstOrDefault(c => string.Equals(c.name, control, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Keyboard : InputDevice
    {
        public Keyboard()
        {
            name = layout = "Keyboard"; displayName = "Keyboard";
            for (char c = 'a'; c <= 'z'; c++) Add(c.ToString(), char.ToUpperInvariant(c).ToString());
            for (int i = 0; i <= 9; i++) { Add("digit" + i, i.ToString()); Add("numpad" + i, "Num " + i); }
            for (int i = 1; i <= 12; i++) Add("f" + i, "F" + i);
            foreach (var k in new[] { "space", "enter", "escape", "tab", "backspace", "leftShift", "leftCtrl", "leftAlt", "upArrow", "downArrow", "leftArrow", "rightArrow" })
                Add(k, char.ToUpperInvariant(k[0]) + k.Substring(1));
        }
    }

    public sealed class Mouse : InputDevice
    {
        public Mouse()
        {
            name = layout = "Mouse"; displayName = "Mouse";
            Add("leftButton", "Left Button"); Add("rightButton", "Right Button"); Add("middleButton", "Middle Button");
            Add("forwardButton", "Forward"); Add("backButton", "Back");
        }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> _devices = new List<InputDevice>();
        public static IReadOnlyList<InputDevice> devices => _devices;
        public static InputActionAsset actions { get; set; }

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T { added = true };
            _devices.Add(d);
            return d;
        }

        /// <summary>"&lt;Layout&gt;/control" or "/Device/control"; null when no added device has it.</summary>
        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            int slash = path.LastIndexOf('/');
            if (slash <= 0) return null;
            string dev = path.Substring(0, slash).Trim('/', '<', '>'), control = path.Substring(slash + 1);
            return _devices.Where(d => string.Equals(d.layout, dev, StringComparison.OrdinalIgnoreCase))
                           .Select(d => d[control]).FirstOrDefault(c => c != null);
        }

        /// <summary>Stand-in for a key press: the control reads as pressed during the next frame only.</summary>
        public static bool Press(string path)
        {
            if (!(FindControl(path) is ButtonControl b)) return false;
            b.pressedFrame = Time.frameCount + 1;
            return true;
        }
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;
    }

    public sealed class InputAction
    {
        public string name { get; }
        public List<InputBinding> bindings { get; } = new List<InputBinding>();
        public InputAction(string name) { this.name = name; }
    }

    public sealed class InputActionMap
    {
        public string name { get; }
        public List<InputAction> actions { get; } = new List<InputAction>();
        public InputActionMap(string name) { this.name = name; }
    }

    public sealed class InputActionAsset : Object
    {
        public List<InputActionMap> actionMaps { get; } = new List<InputActionMap>();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl : InputControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>
        /// Here this is true only on the frame of a Press, unlike Unity, where isPressed stays true
        /// for as long as the button is held.
        /// </summary>
        public bool isPressed => wasPressedThisFrame;
    }
}
