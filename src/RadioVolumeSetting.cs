/*
 * Shows a float config entry as an in-game settings slider clamped to 0–1; ApplyValue writes
 * slider changes to the entry and SyncFromConfig pulls outside edits back.
 */
using BepInEx.Configuration;
using UnityEngine;
using Unity.Mathematics;
using Zorro.Settings;

namespace PlayerRadio;

/// <summary>
/// Native in-game "Settings" tab slider. Backed directly by BepInEx config entry.
/// </summary>
internal sealed class RadioVolumeSetting : FloatSetting
{
    private readonly ConfigEntry<float> _entry;

    public RadioVolumeSetting(ConfigEntry<float> entry)
    {
        _entry = entry;
        MinValue = 0f;
        MaxValue = 1f;
        Value = Mathf.Clamp01(entry.Value);
    }

    /// <summary>
    /// Left empty so the game's settings storage never saves or loads this value.
    /// </summary>
    public override void Load(ISettingsSaveLoad loader) { }
    public override void Save(ISettingsSaveLoad saver) { }

    public override void ApplyValue()
    {
        var v = Mathf.Clamp01(Value);
        // Writes only on a difference above 0.0001, so re-applying an unchanged value leaves the
        // entry untouched.
        if (Mathf.Abs(_entry.Value - v) > 0.0001f)
            _entry.Value = v;
    }

    protected override float GetDefaultValue() => (float)_entry.DefaultValue;
    protected override float2 GetMinMaxValue() => new(0f, 1f);

    public void SyncFromConfig()
    {
        var v = Mathf.Clamp01(_entry.Value);
        if (Mathf.Abs(v - Value) <= 0.0001f) return;
        Value = v;
        OnSettingChangedExternal();
    }
}
