/*
 * Downloads one manifest artifact into a staging directory, writing first to a ".part" file. The
 * file is renamed into place only after its length and SHA-256 match the manifest. The returned
 * path is what OpenInstallerForManualConfirmation expects: it launches that file through the shell
 * and does not wait for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RALLAVIO.Core.Updates;

public sealed class UpdateDownloader
{
    private readonly HttpClient _httpClient;
    public UpdateDownloader(HttpClient httpClient) { _httpClient = httpClient; }

    public async ValueTask<string> DownloadAndVerifyAsync(
        UpdateArtifact artifact,
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        if (artifact.Platform != "windows-agent" || artifact.Arch != "x64") throw new InvalidOperationException("Update artifact is not for this agent.");
        Directory.CreateDirectory(stagingDirectory);
        // The name is the last segment of the URL path, so ".../v2/Setup.exe" gives "Setup.exe". A
        // URL ending in '/' gives an empty name and falls back to the default.
        var name = Path.GetFileName(artifact.Url.LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = "RALLAVIO-Agent-Setup-x64.exe";
        var destination = Path.Combine(stagingDirectory, Path.GetFileName(name));
        // FileMode.Create truncates any .part file left by a failed earlier attempt. The final
        // name exists only once both checks below pass.
        var temporary = destination + ".part";
        await using (var source = await _httpClient.GetStreamAsync(artifact.Url, cancellationToken).ConfigureAwait(false))
        await using (var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        var info = new FileInfo(temporary);
        // The size is compared first, so a file of the wrong length is rejected without hashing
        // it.
        if (info.Length != artifact.Size) throw new InvalidDataException("Downloaded update size does not match manifest.");
        byte[] actual;
        await using (var stream = File.OpenRead(temporary))
        {
            actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        // FromHexString accepts either letter case and throws on odd-length or non-hex text.
        // FixedTimeEquals returns false when lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(
            actual,
            Convert.FromHexString(artifact.Sha256))) throw new CryptographicException("Downloaded update hash does not match manifest.");
        File.Move(temporary, destination, overwrite: true);
        return destination;
    }

    public static void OpenInstallerForManualConfirmation(string installerPath)
    {
        if (!File.Exists(installerPath)) throw new FileNotFoundException("RALLAVIO installer is missing.", installerPath);
        // With shell execution and the "open" verb, the operating system decides how to run the
        // file. Process.Start returns null if no new process was started.
        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
            Verb = "open"
        };
        if (Process.Start(startInfo) is null) throw new InvalidOperationException("Could not open RALLAVIO installer.");
    }
}
