/*
 * Compares two element snapshots by ID. New IDs are reported as added elements, missing IDs as
 * removed IDs only, and IDs present in both snapshots as full patches when any compared field
 * differs.
 */
using RALLAVIO.Protocol;

namespace RALLAVIO.Core.Semantics;

public static class SceneDiffEngine {
    public static SceneDiff Build(string sessionId, long sequence, long baseSequence, IReadOnlyCollection<SceneElement> previous, IReadOnlyCollection<SceneElement> current, DateTimeOffset now) {
        var oldById = IndexById(previous);
        var newById = IndexById(current);
        var added = newById.Values.Where(item => !oldById.ContainsKey(item.Id)).ToArray();
        var removed = oldById.Keys.Where(id => !newById.ContainsKey(id)).ToArray();
        var modified = newById.Values
            .Where(item => oldById.TryGetValue(item.Id, out var old) && !Equivalent(old, item))
            .Select(ToPatch)
            .ToArray();
        // The timestamp is in Unix milliseconds, taken from the supplied clock value.
        return new("scene.diff", "1.0", now.ToUnixTimeMilliseconds(), sessionId, sequence, baseSequence, added, modified, removed);
    }

    /// <summary>
    /// When an ID repeats, the last element with that ID wins.
    /// </summary>
    private static Dictionary<string, SceneElement> IndexById(IEnumerable<SceneElement> elements) {
        return elements.GroupBy(item => item.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
    }

    private static SceneElementPatch ToPatch(SceneElement item) => new(item.Id, item.Role, item.Text, item.Rect, item.State, item.Confidence, item.Actions, item.Importance);
    /// <summary>
    /// Actions are compared in order, so the same actions in a different order count as a change.
    /// Confidence and importance must match exactly.
    /// </summary>
    private static bool Equivalent(SceneElement left, SceneElement right) => left.Role == right.Role && left.Text == right.Text && left.Rect == right.Rect && left.State == right.State && left.Confidence.Equals(right.Confidence) && left.Importance.Equals(right.Importance) && left.Actions.SequenceEqual(right.Actions, StringComparer.Ordinal);
}
