/*
 * Decides which UI Automation elements may enter a scene and how a scan's elements are ranked and
 * trimmed.
 */
using RALLAVIO.Protocol;

namespace RALLAVIO.Core.Semantics;

public static class SceneElementPolicy {
    public static bool IsControl(string role) => role is "button" or "slider" or "link" or "textfield" or "checkbox" or "combobox" or "listitem" or "treeitem" or "menuitem" or "radio" or "tab";

    /// <summary>
    /// An element is included if it is a control, has any activation, or is "text" with non-blank
    /// text.
    /// </summary>
    public static bool Include(string role, string text, ElementActivation activation) => IsControl(role) || activation != ElementActivation.None || role == "text" && !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Keeps the first element per ID. It then ranks focused elements first, then actionable
    /// elements or controls, then by importance, then top and left, and keeps at most maximum.
    /// </summary>
    public static IReadOnlyList<SceneElement> Select(IEnumerable<SceneElement> elements, int maximum = 200) {
        return elements.GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderByDescending(item => item.State.Focused)
            .ThenByDescending(item => item.Actions.Count > 0 || IsControl(item.Role))
            .ThenByDescending(item => item.Importance)
            .ThenBy(item => item.Rect.Y)
            .ThenBy(item => item.Rect.X)
            .Take(maximum)
            .ToArray();
    }
}
