/*
 * Tests the scene wire format and geometry rules. A diff between two element lists must produce
 * exact JSON. Canonical JSON must order keys, and merging must respect a monitor. Selection must
 * apply priority and a cap, and rectangles must shift to monitor-local coordinates. E makes an
 * enabled element with confidence 0.9 that offers "invoke" only when it is a button.
 */
using System.Text;
using RALLAVIO.Core.Semantics;
using RALLAVIO.Protocol;

namespace RALLAVIO.Tests;

public sealed class SceneTests
{
    static SceneElement E(string id, string role, RectPx rect, double importance = 0, bool focused = false, string text = "t", string? parent = null) =>
        new(id, role, text, rect, new ElementState(true, focused), 0.9, role == "button" ? ["invoke"] : [], importance, parent);

    [Fact]
    public void DiffKeepsWireNamesAndRoundTrips()
    {
        var a = E("a", "button", new(10, 20, 30, 40));
        // a changed its text and counts as an update, c and d are adds, and b, absent from the new
        // list, is a removal. The diff is sequence 7 built on base 6.
        var diff = SceneDiffEngine.Build("s1", 7, 6, [a, E("b", "text", new(0, 0, 5, 5))],
            [a with { Text = "Go" }, E("c", "button", new(1, 2, 3, 4), 0.5, parent: "a"), E("d", "text", new(1, 2, 3, 4))],
            DateTimeOffset.FromUnixTimeMilliseconds(1234));
        var json = ProtocolJson.Serialize(diff);

        Assert.StartsWith("""{"type":"scene.diff","protoVersion":"1.0","ts":1234,"sessionId":"s1","seq":7,"base":6,""", json);
        Assert.Contains("""{"id":"c","role":"button","text":"t","rect":{"x":1,"y":2,"w":3,"h":4},"state":{"enabled":true,"focused":false},"confidence":0.9,"actions":["invoke"],"importance":0.5,"parentId":"a"}""", json);
        // Without a parent the parentId key is omitted, yet an importance of 0 is still written.
        Assert.Contains("""{"id":"d","role":"text","text":"t","rect":{"x":1,"y":2,"w":3,"h":4},"state":{"enabled":true,"focused":false},"confidence":0.9,"actions":[],"importance":0}""", json);
        Assert.Contains("""update":[{"id":"a","role":"button","text":"Go",""", json);
        Assert.EndsWith("""],"remove":["b"]}""", json);
        // Parsing and serializing again must give the identical string.
        Assert.Equal(json, ProtocolJson.Serialize(ProtocolJson.Deserialize<SceneDiff>(Encoding.UTF8.GetBytes(json))));
    }

    [Fact]
    public void CanonicalizeSortsKeysAtEveryDepthAndKeepsArrayOrder() =>
        Assert.Equal("""{"B":0,"a":true,"b":{"c":[3,{"y":2,"z":1},1],"d":null}}""",
            ProtocolJson.Canonicalize("""{"b":{"d":null,"c":[3,{"z":1,"y":2},1]},"a":true,"B":0}"""));

    [Fact]
    public void MergeDropsCoveredTextAndOffMonitorItems()
    {
        // The button "ok" spans columns 100 to 300, so at70 (230 to 330) is 70% covered and at69
        // is 69% covered. "far" starts at x 1920 and "below" at y 1080, just past the monitor.
        var monitor = new RectPx(0, 0, 1920, 1080);
        var merged = new SceneBuilder().Merge(
            [E("ok", "button", new(100, 100, 200, 50), 1), E("far", "button", new(1920, 0, 50, 50), 1)],
            [
                E("inside", "text", new(110, 110, 50, 20)),
                E("at70", "text", new(230, 100, 100, 20)),   // 70 of 100 columns covered: dropped
                E("at69", "text", new(231, 100, 100, 20)),   // 69 columns: kept
                E("below", "text", new(0, 1080, 50, 20)),
            ],
            monitor);

        Assert.Equal(["ok", "at69"], merged.Select(item => item.Id));
    }

    [Fact]
    public void SelectPutsFocusFirstThenActionableAndCaps()
    {
        var selected = SceneElementPolicy.Select(
        [
            E("label", "text", new(0, 0, 9, 9), 0.9),
            E("low", "button", new(0, 50, 9, 9), 0.1),
            E("high", "button", new(0, 60, 9, 9), 0.5),
            E("focus", "text", new(0, 90, 9, 9), 0, focused: true),
        ], maximum: 3);

        // The focused element leads despite importance 0. Buttons follow by importance, and the
        // cap of 3 cuts the 0.9 text label.
        Assert.Equal(["focus", "high", "low"], selected.Select(item => item.Id));
    }

    [Fact]
    public void ToMonitorLocalShiftsOnlyTheOrigin()
    {
        Assert.Equal(new RectPx(80, 50, 30, 40), SceneCoordinates.ToMonitorLocal(E("a", "text", new(2000, 50, 30, 40)), new(1920, 0, 1280, 1024)).Rect);
        // Only the monitor origin is subtracted: 2000-1920=80 and 50-0=50; -1000-(-1280)=280 and
        // -90-(-100)=10. Width and height are unchanged.
        Assert.Equal(new RectPx(280, 10, 30, 40), SceneCoordinates.ToMonitorLocal(new RectPx(-1000, -90, 30, 40), new(-1280, -100, 1280, 1024)));
    }
}
