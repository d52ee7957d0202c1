using Brarovia.Core.Operations;

namespace Brarovia.Core.Settings;

/// <summary>
/// System is the default value.
/// </summary>
public enum ThemePreference { System, Light, Dark }

[Flags]
public enum HotkeyModifiers : uint
{
    /// <summary>
    /// Values are single bits so modifiers combine with bitwise OR, e.g. Ctrl | Shift is 6.
    /// </summary>
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8
}

/// <summary>Advanced video options saved under a name; each shows as a Compress leaf.</summary>
public sealed record SavedVideoPreset(string Name, AdvancedVideoOptions Options);
