namespace RALLAVIO.Core.Semantics;

public static class SceneTreeWalker {
    /// <summary>
    /// Visits the roots at depth 0 and their descendants depth-first in child order, fetching the
    /// children of nodes above <paramref name="maximumDepth"/> only. The walk stops, marked
    /// truncated, when a further node is due after <paramref name="elapsed"/> has passed
    /// <paramref name="budget"/> or <paramref name="maximumNodes"/> nodes were visited. An exception
    /// that <paramref name="isProviderError"/> accepts, from <paramref name="children"/> or
    /// <paramref name="visit"/>, skips that node's subtree and is counted; any other propagates.
    /// </summary>
    public static SceneTraversalResult Walk<T>(IEnumerable<T> roots, Func<T, IEnumerable<T>> children, Action<T, int> visit, Func<Exception, bool> isProviderError, TimeSpan budget, int maximumDepth, int maximumNodes, Func<TimeSpan> elapsed) {
        var visited = 0;
        var providerErrors = 0;
        // Each stack entry holds one level's remaining siblings, so children are fetched only when
        // their parent is reached and siblings keep their order.
        var stack = new Stack<(IEnumerator<T> Siblings, int Depth)>();
        stack.Push((roots.GetEnumerator(), 0));
        try {
            while (stack.Count > 0) {
                var (siblings, depth) = stack.Peek();
                T node;
                try {
                    if (!siblings.MoveNext()) {
                        stack.Pop().Siblings.Dispose();
                        continue;
                    }
                    node = siblings.Current;
                } catch (Exception error) when (isProviderError(error)) {
                    // A lazily enumerated child list that fails part way loses its remaining
                    // siblings, since the provider cannot be asked where it stopped.
                    providerErrors++;
                    stack.Pop().Siblings.Dispose();
                    continue;
                }
                if (visited >= maximumNodes || elapsed() > budget) return new SceneTraversalResult(visited, providerErrors, true);
                visited++;
                try {
                    visit(node, depth);
                    if (depth < maximumDepth) stack.Push((children(node).GetEnumerator(), depth + 1));
                } catch (Exception error) when (isProviderError(error)) {
                    providerErrors++;
                }
            }
        } finally {
            while (stack.Count > 0) stack.Pop().Siblings.Dispose();
        }
        return new SceneTraversalResult(visited, providerErrors, false);
    }
}
