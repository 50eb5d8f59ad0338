/*
 * Describes an application profile as ProfileEngine reads it from YAML. It holds the match rules
 * that pick the profile for a window, a default interaction mode, panels, hotkeys, gestures and a
 * button palette. Load sets Origin and ContentHash after parsing, so any values for them in the
 * file are overwritten. JsonIgnore keeps both out of JSON output.
 */
using System.Text.Json.Serialization;

namespace RALLAVIO.Core.Profiles;

public sealed class AppProfile
{
    public required string Id { get; init; }
    public required string Version { get; init; }
    public bool Builtin { get; init; }
    /// <summary>
    /// Validate reads this to decide whether shell actions are allowed, so Load sets it before
    /// validating.
    /// </summary>
    [JsonIgnore] public ProfileOrigin Origin { get; set; }
    public required ProfileMatch Match { get; init; }
    public required ProfileModes Modes { get; init; }
    public List<ProfilePanel> Panels { get; init; } = [];
    public List<ProfileHotkey> Hotkeys { get; init; } = [];
    /// <summary>
    /// Gesture values are free-form, and the shell scan walks them at any depth.
    /// </summary>
    public Dictionary<string, object?> Gestures { get; init; } = new(StringComparer.Ordinal);
    public List<ProfileButton> Palette { get; init; } = [];
    /// <summary>
    /// Holds "sha256:" followed by the lowercase hex hash of the raw file bytes, so any byte change
    /// gives a new value.
    /// </summary>
    [JsonIgnore] public string ContentHash { get; set; } = string.Empty;
}
/// <summary>
/// An empty Process list and a null Class or Title each impose no rule. Class and Title are regex
/// patterns, and Priority is the base score.
/// </summary>
public sealed class ProfileMatch { public List<string> Process { get; init; } = []; public string? Class { get; init; } public string? Title { get; init; } public int Priority { get; init; } }
public sealed class ProfilePanel { public required string Id { get; init; } public string Type { get; init; } = "buttons"; public string Placement { get; init; } = "bottom"; public int Priority { get; init; } public List<ProfileButton> Buttons { get; init; } = []; public List<ProfileButton> Extra { get; init; } = []; public string? Source { get; init; } public Dictionary<string, object?>? Query { get; init; } public Dictionary<string, object?>? ItemAction { get; init; } }
/// <summary>
/// Action is a free-form map, and user profiles are rejected if any key in it, at any depth, is
/// "shell".
/// </summary>
public sealed class ProfileButton { public required string Label { get; init; } public string? Icon { get; init; } public required Dictionary<string, object?> Action { get; init; } public string Style { get; init; } = "normal"; }
public sealed class ProfileHotkey { public required string Label { get; init; } public required string Key { get; init; } }
public sealed class ProfileModes { public string Default { get; init; } = "smart_touch"; }
