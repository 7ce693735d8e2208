using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PlayerRadio
{
    /// <summary>
    /// A hotkey backed by a BepInEx config path (e.g. &lt;Keyboard&gt;/f5), read
    /// through the new Input System.
    ///
    /// The control is re-resolved when the config value changes, so a rebind takes
    /// effect without restarting.
    /// </summary>
    public sealed class Hotkey
    {
        public readonly string Name;
        private readonly ConfigEntry<string> _entry;
        private string _resolvedPath;
        private UnityEngine.InputSystem.Controls.ButtonControl _control;
        private float _nextResolve;
        private bool _warned;

        public Hotkey(string name, ConfigEntry<string> entry)
        {
            Name = name;
            _entry = entry;
        }

        public string Path { get { return _entry.Value; } }

        /// <summary>The bound key's label as Unity knows it (e.g. "G"), falling
        /// back to the path's key name while the binding has not resolved.</summary>
        public string Display
        {
            get
            {
                Resolve();
                if (_control != null && !string.IsNullOrEmpty(_control.displayName))
                    return _control.displayName;
                // For "<Keyboard>/f5" this fallback shows "F5".
                var p = _entry.Value ?? "";
                var i = p.LastIndexOf('/');
                var key = i >= 0 ? p.Substring(i + 1) : p;
                return key.ToUpperInvariant();
            }
        }

        private void Resolve()
        {
            // Resolution is redone on a config change, on the device being removed, or every 5 s
            // while unresolved, so a device plugged in later is picked up.
            bool changed = _entry.Value != _resolvedPath;
            bool deviceLost = _control != null && (_control.device == null || !_control.device.added);
            if (changed || deviceLost || (_control == null && Time.unscaledTime >= _nextResolve))
            {
                _resolvedPath = _entry.Value;
                _nextResolve = Time.unscaledTime + 5f;
                // An empty path unbinds the key; FindControl results that are not buttons also
                // leave it unbound.
                _control = string.IsNullOrWhiteSpace(_resolvedPath)
                    ? null
                    : InputSystem.FindControl(_resolvedPath) as UnityEngine.InputSystem.Controls.ButtonControl;

                // The missing-path warning is printed once until a resolve succeeds, so the 5 s
                // retry does not spam the log.
                if (_control == null && !_warned && !string.IsNullOrWhiteSpace(_resolvedPath))
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Hotkey " + Name + ": control path '" + _resolvedPath + "' not found (no such key/device yet). Example: <Keyboard>/f5");
                }
                else if (_control != null)
                {
                    _warned = false;
                    Plugin.Verbose("Hotkey " + Name + " -> " + _control.path);
                }
            }
        }

        public bool Pressed()
        {
            Resolve();
            return _control != null && _control.wasPressedThisFrame;
        }
    }
}
