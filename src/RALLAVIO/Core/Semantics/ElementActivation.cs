namespace RALLAVIO.Core.Semantics;

/// <summary>
/// The ways an element can be activated, as found by its accessibility patterns.
/// </summary>
[Flags]
public enum ElementActivation
{
    None = 0,
    Invoke = 1,
    Toggle = 2,
    Select = 4,
    ExpandCollapse = 8,
    DefaultAction = 16
}

public static class ElementActivationNames
{
    /// <summary>
    /// The action names a scene element lists, one per flag set, in flag order.
    /// </summary>
    public static IEnumerable<string> Describe(ElementActivation activation)
    {
        if (activation.HasFlag(ElementActivation.Invoke)) yield return "invoke";
        if (activation.HasFlag(ElementActivation.Toggle)) yield return "toggle";
        if (activation.HasFlag(ElementActivation.Select)) yield return "select";
        if (activation.HasFlag(ElementActivation.ExpandCollapse)) yield return "expandCollapse";
        if (activation.HasFlag(ElementActivation.DefaultAction)) yield return "defaultAction";
    }
}

/// <summary>
/// A live element that a scene id resolves to, for acting on it later.
/// </summary>
public interface IResolvedElement
{
    RALLAVIO.Protocol.RectPx CurrentRect { get; }
    bool CanInvoke { get; }
    ValueTask<bool> InvokeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// How a tree walk went: the nodes visited, the subtrees skipped for provider errors, and whether
/// the time budget or node cap cut it short.
/// </summary>
public sealed record SceneTraversalResult(int VisitedNodes, int ProviderErrors, bool Truncated);
