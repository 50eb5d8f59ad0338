/*
 * Loads YAML app profiles from a built-in and a user directory, validates each one, and picks the
 * best profile for a tracked window. Reload builds a new list outside the lock and swaps it in
 * under the lock, so Profiles and Match see either the old list or the new one. Match scores each
 * profile's process, class and title rules and drops any profile that fails a rule. It returns the
 * highest score, breaking ties by Priority. A profile that fails validation is reported through a
 * callback and left out, and the other files still load.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RALLAVIO.Core.Semantics;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RALLAVIO.Core.Profiles;

public sealed class ProfileEngine
{
    private readonly IDeserializer _deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
    private readonly Lock _gate = new();
    private IReadOnlyList<AppProfile> _profiles = [];
    /// <summary>
    /// 262,144 bytes is 256 KiB. Score returns NoMatch for a failed rule, and Match filters that
    /// value out.
    /// </summary>
    private const int MaximumProfileBytes = 262_144, NoMatch = int.MinValue;

    /// <summary>
    /// Returns the list reference under the lock, and Reload replaces the list rather than mutating
    /// it.
    /// </summary>
    public IReadOnlyList<AppProfile> Profiles { get { using var _ = _gate.EnterScope(); return _profiles; } }
    public AppProfile Load(string path, ProfileOrigin origin)
    {
        var info = new FileInfo(path);
        // The size comes from file metadata and is checked before anything is read into memory.
        if (info.Length > MaximumProfileBytes) throw new InvalidDataException("RALLAVIO profile exceeds 256 KiB.");
        var bytes = File.ReadAllBytes(path);
        // A document with no content deserializes to null and is rejected here.
        var profile = _deserializer.Deserialize<AppProfile>(Encoding.UTF8.GetString(bytes)) ?? throw new InvalidDataException("RALLAVIO profile is empty.");
        profile.ContentHash = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        profile.Origin = origin;
        // Validation runs after Origin is set because the shell check depends on it.
        Validate(profile);
        return profile;
    }
    /// <summary>
    /// Built-in profiles are added before user profiles, and Match keeps that order among exact
    /// ties.
    /// </summary>
    public void Reload(string builtinDirectory, string userDirectory, Action<string, Exception>? onProfileRejected = null)
    {
        var next = new List<AppProfile>();
        LoadDirectory(builtinDirectory, ProfileOrigin.BuiltinVerified, next, onProfileRejected);
        LoadDirectory(userDirectory, ProfileOrigin.User, next, onProfileRejected);
        // Only the finished list is published. An exception outside the caught types aborts Reload
        // before this line and leaves the previous list in place.
        using var _ = _gate.EnterScope(); _profiles = next;
    }

    private void LoadDirectory(string directory, ProfileOrigin origin, List<AppProfile> loaded, Action<string, Exception>? onProfileRejected)
    {
        // A blank or missing directory contributes no profiles and raises no error.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
        // Ordinal sorting makes load order, and therefore tie order in Match, deterministic.
        foreach (var path in Directory.EnumerateFiles(directory, "*.yaml").Order(StringComparer.Ordinal))
            try { loaded.Add(Load(path, origin)); }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or YamlDotNet.Core.YamlException) { onProfileRejected?.Invoke(path, exception); }
    }

    /// <summary>
    /// A profile with no rules always matches with score equal to its Priority, so such a profile
    /// acts as the fallback. If nothing matches, this throws.
    /// </summary>
    public AppProfile Match(TrackedWindow window)
    {
        using var _ = _gate.EnterScope();
        // For example, a profile with Priority 5, a matching process and a matching title scores
        // 5+100+50=155. A rule-free fallback with Priority -100 scores -100, so the first profile
        // wins. Equal scores fall to Priority, then to list order.
        return _profiles.Select(profile => (profile, score: Score(profile.Match, window)))
            .Where(candidate => candidate.score != NoMatch)
            .OrderByDescending(candidate => candidate.score).ThenByDescending(candidate => candidate.profile.Match.Priority)
            .Select(candidate => candidate.profile).FirstOrDefault() ?? throw new InvalidOperationException("The _fallback profile is missing.");
    }
    /// <summary>
    /// Adds fixed weights to Priority: process 100, title 50, class 30. Any listed rule that fails
    /// gives NoMatch.
    /// </summary>
    private static int Score(ProfileMatch match, TrackedWindow window)
    {
        var score = match.Priority;
        if (match.Process.Count > 0)
        {
            // Process names must match one entry exactly, ignoring case; they are not patterns.
            if (!match.Process.Contains(window.Process, StringComparer.OrdinalIgnoreCase)) return NoMatch;
            score += 100;
        }
        if (match.Class is not null)
        {
            if (!IsMatch(window.ClassName, match.Class)) return NoMatch;
            score += 30;
        }
        if (match.Title is not null)
        {
            if (!IsMatch(window.Title, match.Title)) return NoMatch;
            score += 50;
        }
        return score;
    }
    /// <summary>
    /// The 50 ms timeout keeps a slow pattern from blocking the caller; a pattern that runs out of
    /// time counts as no match, so the other profiles and the fallback still apply.
    /// </summary>
    private static bool IsMatch(string input, string pattern)
    {
        // Validate has already parsed the pattern, so only a timeout is expected here.
        try { return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
        catch (RegexMatchTimeoutException) { return false; }
    }
    private static void Validate(AppProfile profile)
    {
        // The deserializer leaves a missing member null, and each check below counts null as invalid.
        if (!Regex.IsMatch(profile.Id ?? "", "^[a-z0-9._-]+$", RegexOptions.CultureInvariant)) throw new InvalidDataException("Invalid RALLAVIO profile id.");
        var rawVersion = profile.Version ?? ""; var acceptedVersion = rawVersion.Count(character => character == '.') == 1 ? rawVersion + ".0" : rawVersion;
        if (!Version.TryParse(acceptedVersion, out _)) throw new InvalidDataException("Invalid RALLAVIO profile version.");
        if (profile.Match is null) throw new InvalidDataException("RALLAVIO profile match is missing.");
        // Patterns are parsed here, so a malformed one rejects its profile instead of failing every
        // later match.
        foreach (var pattern in new[] { profile.Match.Class, profile.Match.Title }.OfType<string>())
            try { _ = new Regex(pattern); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid RALLAVIO profile match pattern.", exception); }
        // Ids are compared case-sensitively, so "main" and "Main" count as different.
        if (profile.Panels.Select(panel => panel.Id).Distinct(StringComparer.Ordinal).Count() != profile.Panels.Count) throw new InvalidDataException("RALLAVIO panel ids must be unique.");
        // Built-in profiles skip this check.
        if (profile.Origin == ProfileOrigin.User && ContainsShell(profile)) throw new InvalidDataException("User profiles may not contain shell actions.");
        // A null Modes, or a mode outside these three exact lowercase strings, is rejected.
        if (profile.Modes?.Default is not ("smart_touch" or "precision" or "view_only")) throw new InvalidDataException("Invalid default interaction mode.");
    }
    /// <summary>
    /// Scans panel buttons, extra buttons, panel item actions, palette buttons and gestures.
    /// </summary>
    private static bool ContainsShell(AppProfile profile) => profile.Panels.Any(panel => panel.Buttons.Any(button => ContainsShell(button.Action)) || panel.Extra.Any(button => ContainsShell(button.Action)) || ContainsShell(panel.ItemAction)) || profile.Palette.Any(button => ContainsShell(button.Action)) || ContainsShell(profile.Gestures);
    /// <summary>
    /// Recurses through generic and non-generic dictionaries and sequences and matches a "shell"
    /// key at any depth, ignoring case. Strings are excluded from the sequence case so they are not
    /// walked character by character. Null and scalar values give false.
    /// </summary>
    internal static bool ContainsShell(object? value) => value switch
    {
        IDictionary<string, object?> d => d.Keys.Contains("shell", StringComparer.OrdinalIgnoreCase) || d.Values.Any(ContainsShell),
        System.Collections.IDictionary d => d.Keys.Cast<object>().Any(key => string.Equals(key.ToString(), "shell", StringComparison.OrdinalIgnoreCase)) || d.Values.Cast<object>().Any(ContainsShell),
        System.Collections.IEnumerable e when value is not string => e.Cast<object>().Any(ContainsShell),
        _ => false,
    };
}
