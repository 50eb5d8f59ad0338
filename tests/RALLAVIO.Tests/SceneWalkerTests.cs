/*
 * Tests SceneTreeWalker on a fixed six-node tree and ElementResolver lifetimes on a manual clock.
 * Walk records each visit as node plus depth. It treats only InvalidOperationException from the
 * children provider as recoverable, with a 25 ms budget. Its clock never advances unless a test
 * supplies one.
 */
using RALLAVIO.Core.Semantics;
using RALLAVIO.Protocol;

namespace RALLAVIO.Tests;

public sealed class SceneWalkerTests
{
    // a ─ b ─ d ─ f
    //   └ c ─ e
    private static readonly Dictionary<string, string[]> Tree = new()
    {
        ["a"] = ["b", "c"], ["b"] = ["d"], ["c"] = ["e"], ["d"] = ["f"], ["e"] = [], ["f"] = [],
    };

    private static (SceneTraversalResult Result, string Visits) Walk(int maximumDepth = 64, int maximumNodes = 100, Func<string, IEnumerable<string>>? children = null, Func<TimeSpan>? elapsed = null)
    {
        var visits = new List<string>();
        var result = SceneTreeWalker.Walk(["a"], children ?? (node => Tree[node]), (node, depth) => visits.Add($"{node}{depth}"),
            error => error is InvalidOperationException, TimeSpan.FromMilliseconds(25), maximumDepth, maximumNodes, elapsed ?? (() => TimeSpan.Zero));
        return (result, string.Join(" ", visits));
    }

    /// <summary>
    /// A depth limit of 1 visits b and c but expands neither and is not truncated. A node cap of 3
    /// stops after a, b and d and reports truncation, while a cap of 6 visits all six, depth first,
    /// untruncated.
    /// </summary>
    [Theory]
    [InlineData(1, 100, "a0 b1 c1", 3, false)]
    [InlineData(64, 3, "a0 b1 d2", 3, true)]
    [InlineData(64, 6, "a0 b1 d2 f3 c1 e2", 6, false)]
    public void WalkHonoursDepthLimitAndNodeCap(int maximumDepth, int maximumNodes, string visits, int visited, bool truncated)
    {
        var walk = Walk(maximumDepth, maximumNodes);
        Assert.Equal(visits, walk.Visits);
        Assert.Equal(new SceneTraversalResult(visited, 0, truncated), walk.Result);
    }

    [Fact]
    public void WalkStopsOnceTheBudgetIsSpent()
    {
        var clock = TimeSpan.Zero;
        // Every check advances 10 ms, so the third node finds 30 ms spent of a 25 ms budget.
        var walk = Walk(elapsed: () => clock += TimeSpan.FromMilliseconds(10));
        Assert.Equal("a0 b1", walk.Visits);
        // Two nodes were visited, no errors occurred, and the walk counts as truncated.
        Assert.Equal(new SceneTraversalResult(2, 0, true), walk.Result);
    }

    [Fact]
    public void ProviderErrorSkipsOnlyThatSubtree()
    {
        // b is still visited, but its subtree d and f is lost, giving 4 visits and 1 error.
        var walk = Walk(children: node => node == "b" ? throw new InvalidOperationException("gone") : Tree[node]);
        Assert.Equal("a0 b1 c1 e2", walk.Visits);
        Assert.Equal(new SceneTraversalResult(4, 1, false), walk.Result);
    }

    [Fact]
    public void OtherExceptionsPropagate()
    {
        // An ArgumentException fails the filter and leaves Walk.
        Assert.Throws<ArgumentException>(() => Walk(children: node => node == "c" ? throw new ArgumentException("bug") : Tree[node]));
    }

    /// <summary>
    /// Re-registering a key replaces the element and starts a new 5-second lifetime. At 8.9 s the
    /// second element resolves although the first would have lapsed at 5 s. At exactly 5 s after
    /// the second registration it no longer resolves.
    /// </summary>
    [Fact]
    public void ResolverFindsTheLatestRegistrationUntilItsLifetimeEnds()
    {
        var time = new SecurityTests.ManualTime();
        var resolver = new ElementResolver(time);
        var first = new Handle();
        var second = new Handle();
        resolver.Register("el:1", first, 1, TimeSpan.FromSeconds(5));
        time.Now += TimeSpan.FromSeconds(4);
        Assert.True(resolver.TryResolve("el:1", out var found));
        Assert.Same(first, found);
        resolver.Register("el:1", second, 2, TimeSpan.FromSeconds(5));
        time.Now += TimeSpan.FromSeconds(4.9);
        Assert.True(resolver.TryResolve("el:1", out found));
        Assert.Same(second, found);
        time.Now += TimeSpan.FromSeconds(0.1);
        Assert.False(resolver.TryResolve("el:1", out _));
        Assert.False(resolver.TryResolve("el:2", out _));
    }

    /// <summary>
    /// Serves only as an identity for Assert.Same; its members return fixed values.
    /// </summary>
    private sealed class Handle : IResolvedElement
    {
        public RectPx CurrentRect => new(0, 0, 1, 1);
        public bool CanInvoke => false;
        public ValueTask<bool> InvokeAsync(CancellationToken cancellationToken) => ValueTask.FromResult(false);
    }
}
