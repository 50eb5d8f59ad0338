/*
 * Tests the profile engine on YAML files written under a temporary root that Dispose deletes. It
 * covers loading and hashing, rejecting invalid profiles, and reloading built-in and user folders
 * where user shell actions are refused. It also covers choosing a profile for a window by score
 * with a fallback, and collapsing bursts of saves into one hot reload. Write puts each file in a
 * named subfolder. Profile builds a minimal profile with an optional match clause and priority.
 */
using System.Security.Cryptography;
using RALLAVIO.Core.Profiles;
using RALLAVIO.Core.Semantics;

namespace RALLAVIO.Tests;

public sealed class ProfileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The sequence holds a shell step, which the reload test relies on being refused when it comes
    /// from the user folder.
    /// </summary>
    const string Shell = """
        id: tools
        version: "1.2"
        match: { process: [cmd.exe] }
        modes: { default: precision }
        panels:
          - id: main
            buttons:
              - label: Build
                action: { type: sequence, steps: [ { key: ctrl+b }, { shell: "make" } ] }
        """;

    string Write(string folder, string name, string yaml)
    {
        var directory = Directory.CreateDirectory(Path.Combine(_root, folder)).FullName;
        var path = Path.Combine(directory, name + ".yaml");
        File.WriteAllText(path, yaml);
        return path;
    }

    /// <summary>
    /// Profile("code", "process: [code.exe]", 45) yields "match: { process: [code.exe], priority:
    /// 45 }". An empty match yields "match: { priority: 0 }", which the invalid-profile rows edit.
    /// </summary>
    static string Profile(string id, string match, int priority = 0) =>
        $"id: {id}\nversion: 1.0.0\nmatch: {{ {match}{(match == "" ? "" : ", ")}priority: {priority} }}\nmodes: {{ default: smart_touch }}\n";

    [Fact]
    public void LoadReadsYamlAndHashesTheFileBytes()
    {
        var path = Write("builtin", "tools", Shell);
        var profile = new ProfileEngine().Load(path, ProfileOrigin.BuiltinVerified);

        Assert.Equal(("tools", "precision"), (profile.Id, profile.Modes.Default));
        Assert.Equal(["cmd.exe"], profile.Match.Process);
        Assert.Equal("Build", profile.Panels.Single().Buttons.Single().Label);
        // The hash covers the raw file bytes, written as "sha256:" plus lowercase hex.
        Assert.Equal("sha256:" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), profile.ContentHash);
    }

    [Fact]
    public void ReloadRejectsUserShellActionsButKeepsTheBuiltinOne()
    {
        Write("builtin", "tools", Shell);
        var userPath = Write("user", "tools", Shell);
        var rejected = new List<(string Path, Exception Error)>();
        var engine = new ProfileEngine();
        // An engine with no profiles has no _fallback to match.
        Assert.Throws<InvalidOperationException>(() => engine.Match(new TrackedWindow(1, "cmd.exe", "ConsoleWindowClass", "cmd")));
        // Both folders hold the same profile. Only the user copy is reported through the callback,
        // and the built-in copy stays as the sole profile.
        engine.Reload(Path.Combine(_root, "builtin"), Path.Combine(_root, "user"), (path, error) => rejected.Add((path, error)));

        var (path, error) = Assert.Single(rejected);
        Assert.Equal(userPath, path);
        Assert.IsType<InvalidDataException>(error);
        Assert.Equal(ProfileOrigin.BuiltinVerified, Assert.Single(engine.Profiles).Origin);
    }

    /// <summary>
    /// In order, the rows make an uppercase id, a non-numeric version, an unknown mode and
    /// duplicate panel ids. Then they drop id, version, modes or match, and finally add a class
    /// pattern "[" that is no valid regex. Each load must throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("id: tools", "id: Tools")]
    [InlineData("version: 1.0.0", "version: one")]
    [InlineData("smart_touch", "turbo")]
    [InlineData("modes:", "panels: [ { id: p }, { id: p } ]\nmodes:")]
    [InlineData("id: tools\n", "")]
    [InlineData("version: 1.0.0\n", "")]
    [InlineData("modes: { default: smart_touch }\n", "")]
    [InlineData("match: { priority: 0 }\n", "")]
    [InlineData("match: { ", "match: { class: \"[\", ")]
    public void LoadRejectsInvalidProfiles(string from, string to)
    {
        var path = Write("builtin", "p", Profile("tools", "").Replace(from, to));
        Assert.Throws<InvalidDataException>(() => new ProfileEngine().Load(path, ProfileOrigin.BuiltinVerified));
    }

    /// <summary>
    /// Process names match regardless of case. A code.exe window titled "Terminal - bash" gets
    /// code-terminal over code's priority 45, so the extra title match wins. "Notepad" matches
    /// ^notepad$, and other-notepad fails on its empty-title pattern. Windows matching nothing get
    /// _fallback at -1000.
    /// </summary>
    [Theory]
    [InlineData("Code.exe", "main.cs", "Chrome_WidgetWin_1", "code")]
    [InlineData("code.exe", "Terminal - bash", "Chrome_WidgetWin_1", "code-terminal")]
    [InlineData("notepad.exe", "x", "Notepad", "notepad")]
    [InlineData("calc.exe", "Calculator", "ApplicationFrameWindow", "_fallback")]
    [InlineData("calc.exe", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa!", "ApplicationFrameWindow", "_fallback")]
    public void MatchPicksTheBestScoreOrTheFallback(string process, string title, string className, string expected)
    {
        var engine = new ProfileEngine();
        Write("m", "a", Profile("_fallback", "", -1000));
        Write("m", "b", Profile("code", "process: [code.exe]", 45));
        Write("m", "c", Profile("code-terminal", "process: [code.exe], title: terminal"));
        Write("m", "d", Profile("notepad", "class: ^notepad$"));
        Write("m", "e", Profile("other-notepad", "process: [notepad.exe], title: ^$"));
        // A pattern that runs past its time limit on a title counts as no match.
        Write("m", "f", Profile("slow", "title: '^(a+)+$'"));
        // No user folder is given here.
        engine.Reload(Path.Combine(_root, "m"), "");

        // TrackedWindow takes the class name before the title.
        Assert.Equal(expected, engine.Match(new TrackedWindow(1, process, className, title)).Id);
    }

    [Fact]
    public async Task HotReloadCollapsesABurstOfSaves()
    {
        var reloads = 0;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watcher = new ProfileHotReload(_root, () => { Interlocked.Increment(ref reloads); first.TrySetResult(); });
        // Written on this thread so a busy thread pool cannot stretch the burst past the debounce.
        for (var i = 0; i < 5; i++)
        {
            File.WriteAllText(Path.Combine(_root, "p.yaml"), $"id: p{i}");
            // Five saves 30 ms apart span about 150 ms.
            Thread.Sleep(30);
        }

        await first.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A second reload from the same burst would raise the count during this pause.
        await Task.Delay(400);
        Assert.Equal(1, Volatile.Read(ref reloads));
    }
}
