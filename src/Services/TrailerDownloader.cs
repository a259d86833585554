/*
 * Downloads missing cinema trailers from YouTube in the background by running yt-dlp, one download
 * at a time. Callers put IDs on an unbounded channel through Enqueue or EnqueueAny, and
 * ExecuteAsync drains it and calls DownloadAsync. When a download fails, the worker follows a
 * chain of alternative candidates stored in _next. Failures block retries in memory for three
 * days. Failures whose yt-dlp error text matches a known unavailability pattern are also saved
 * with a reason to unavailable.json under the data path. The class also finds, version-checks and
 * installs yt-dlp itself, checking the downloaded file against the release checksum list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.MediaEncoding;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Holt fehlende Kino-Trailer von YouTube auf den Server nach.
/// Nicht ladbare IDs landen mit Grund in unavailable.json.
/// </summary>
public partial class TrailerDownloader : BackgroundService
{
    private readonly IApplicationPaths _paths;
    private readonly IMediaEncoder _encoder;
    private readonly ILogger<TrailerDownloader> _logger;
    /// <summary>
    /// Maps an ID to a readable reason. It is loaded from disk in the constructor, and the whole
    /// file is rewritten on every change.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _unavailable;
    /// <summary>
    /// Holds queue keys; a sound version carries the prefix "s:" in front of the ID.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Set of keys that are queued or being processed; Enqueue uses it to drop duplicates,
    /// ExecuteAsync removes the key in its finally block, and Pending counts it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _queued = new(StringComparer.Ordinal);
    /// <summary>
    /// Last failure time per raw ID without the "s:" prefix; RecentlyFailed reads it, and
    /// InstallToolAsync clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _failed = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows only one yt-dlp download at once, including DownloadAsync calls made from outside the
    /// background loop.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Letzte Fehlermeldung des Downloads.</summary>
    public string LastError { get; private set; } = string.Empty;

    /// <summary>Nächster Kandidat derselben Auswahl je YouTube-ID.</summary>
    private readonly ConcurrentDictionary<string, string> _next = new(StringComparer.Ordinal);

    public TrailerDownloader(IApplicationPaths paths, IMediaEncoder encoder, ILogger<TrailerDownloader> logger)
    {
        _paths = paths;
        _encoder = encoder;
        _logger = logger;
        // If the file is missing or cannot be read, the list starts empty.
        _unavailable = new ConcurrentDictionary<string, string>(LoadUnavailable(), StringComparer.Ordinal);
        // Set on construction, so the most recently constructed instance is the one exposed.
        Instance = this;
    }

    /// <summary>Gerade nicht ladbare YouTube-IDs mit Grund.</summary>
    public IReadOnlyDictionary<string, string> Unavailable => _unavailable;

    private string UnavailableFile =>
        Path.Combine(_paths.DataPath, "BetterJellyfin", "unavailable.json");

    /// <summary>
    /// Returns an empty dictionary when the file is absent, when the JSON is null, or when reading
    /// or parsing throws one of the listed exceptions; any other exception reaches the constructor.
    /// </summary>
    private Dictionary<string, string> LoadUnavailable()
    {
        try
        {
            return File.Exists(UnavailableFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(UnavailableFile)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>
    /// Copies the concurrent dictionary to a plain snapshot and overwrites the whole file. Write
    /// errors are swallowed, so memory can be ahead of disk until the next successful save.
    /// </summary>
    private void SaveUnavailable()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UnavailableFile)!);
            File.WriteAllText(UnavailableFile, JsonSerializer.Serialize(_unavailable.ToDictionary(k => k.Key, k => k.Value)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Die Merkliste lässt sich beim nächsten Versuch wieder schreiben.
        }
    }

    /// <summary>
    /// The order of the checks matters. Format errors return null first because "requested format
    /// is not available" would otherwise match GoneRe. The specific reasons come before GoneRe
    /// because, for example, "not available in your country" also contains "not available". A null
    /// result means the error is not classified; DownloadAsync then reports it through LastError
    /// instead of the unavailable list.
    /// </summary>
    private static string? UnavailableReason(string err)
    {
        if (FormatRe().IsMatch(err))
        {
            return null;
        }

        if (PrivateRe().IsMatch(err))
        {
            return "privat";
        }

        if (AgeRe().IsMatch(err))
        {
            return "altersbeschränkt (Anmeldung nötig)";
        }

        if (BlockedRe().IsMatch(err))
        {
            return "in diesem Land gesperrt";
        }

        if (CopyrightRe().IsMatch(err))
        {
            return "wegen Urheberrecht entfernt";
        }

        return GoneRe().IsMatch(err) ? "bei YouTube nicht mehr verfügbar" : null;
    }

    [GeneratedRegex("requested format is not available|no video formats found|only images are available", RegexOptions.IgnoreCase)]
    private static partial Regex FormatRe();

    [GeneratedRegex("private video", RegexOptions.IgnoreCase)]
    private static partial Regex PrivateRe();

    [GeneratedRegex("confirm your age|age-restricted|inappropriate for some users", RegexOptions.IgnoreCase)]
    private static partial Regex AgeRe();

    [GeneratedRegex("not available in your country|blocked it in your country|geo.?restrict", RegexOptions.IgnoreCase)]
    private static partial Regex BlockedRe();

    [GeneratedRegex("copyright", RegexOptions.IgnoreCase)]
    private static partial Regex CopyrightRe();

    /// <summary>
    /// This is the broadest pattern; DownloadAsync also uses it to decide whether to retry with
    /// other player clients.
    /// </summary>
    [GeneratedRegex("not available|unavailable|has been removed|account .* terminated|does not exist|members-only", RegexOptions.IgnoreCase)]
    private static partial Regex GoneRe();

    /// <summary>Laufende Instanz, damit die API lesen kann.</summary>
    public static TrailerDownloader? Instance { get; private set; }

    /// <summary>Offene Aufträge.</summary>
    public int Pending => _queued.Count;

    /// <summary>
    /// False unless the plugin instance exists and both the general switch and the YouTube download
    /// switch are on.
    /// </summary>
    private static bool Enabled => Plugin.Instance?.Configuration is { Enabled: true, CinemaYouTubeDownload: true };

    /// <summary>Stellt einen Trailer in die Warteschlange.</summary>
    /// <param name="ytId">YouTube-ID.</param>
    /// <param name="sound">Fassung mit externem Ton.</param>
    public void Enqueue(string ytId, bool sound = false)
    {
        // The prefix lets the same ID be queued once as the plain version and once as the sound
        // version.
        string key = (sound ? "s:" : string.Empty) + ytId;
        // Skips the ID if the feature is off, a file already exists, or the ID failed recently.
        // TryAdd comes last, so a key is reserved only when all the other checks pass; a duplicate
        // returns silently.
        if (!Enabled || TrailerStore.FileFor(_paths, ytId, sound) != null || RecentlyFailed(ytId) || !_queued.TryAdd(key, 0))
        {
            return;
        }

        // An unbounded channel accepts the write unless its writer has been completed.
        _queue.Writer.TryWrite(key);
    }

    /// <param name="ids">Trailer-Kandidaten in Reihenfolge von TMDb.</param>
    public void EnqueueAny(IReadOnlyList<string> ids)
    {
        // If any candidate is already cached, the selection counts as satisfied and nothing is
        // queued.
        if (ids.Count == 0 || ids.Any(IsCached))
        {
            return;
        }

        // Nach einem Fehlschlag wird der nächste Kandidat derselben Auswahl geholt.
        for (int i = 0; i + 1 < ids.Count; i++)
        {
            // For candidates [a, b, c] this records a→b and b→c. A later selection that shares an
            // ID overwrites its successor.
            _next[ids[i]] = ids[i + 1];
        }

        string? id = NextUsable(ids[0]);
        if (id != null)
        {
            Enqueue(id);
        }
    }

    /// <summary>Liegt der Trailer schon fertig auf Platte?</summary>
    /// <param name="ytId">YouTube-ID.</param>
    public bool IsCached(string ytId) => TrailerStore.FileFor(_paths, ytId, false) != null;

    /// <summary>Ist ein Download überhaupt einen Versuch wert?</summary>
    /// <param name="ytId">YouTube-ID.</param>
    public bool Usable(string ytId) => !_unavailable.ContainsKey(ytId) && !RecentlyFailed(ytId);

    /// <summary>
    /// Follows the _next chain from ytId until it finds an ID that is not marked unavailable and
    /// has not failed recently. It returns null at the end of the chain. The guard of 20 steps
    /// stops cycles, such as a→b and b→a left behind by two different selections.
    /// </summary>
    private string? NextUsable(string? ytId)
    {
        for (int guard = 0; ytId != null && guard < 20; guard++)
        {
            if (Usable(ytId))
            {
                return ytId;
            }

            ytId = _next.TryGetValue(ytId, out string? next) ? next : null;
        }

        return null;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Items are handled one after another; the loop ends when stoppingToken is cancelled.
        await foreach (string ytId in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                if (Enabled)
                {
                    bool sound = ytId.StartsWith("s:", StringComparison.Ordinal);
                    bool ok = await DownloadAsync(sound ? ytId[2..] : ytId, stoppingToken, sound).ConfigureAwait(false);
                    // Only the plain version follows the chain, and _next is keyed by the raw ID.
                    // Example: a fails, a→b, b is unavailable and b→c, so NextUsable returns c.
                    if (!ok && !sound && _next.TryGetValue(ytId, out string? next))
                    {
                        // Fehlgeschlagen: nächsten Kandidaten derselben Auswahl versuchen.
                        string? successor = NextUsable(next);
                        if (successor != null)
                        {
                            // Enqueue checks Enabled, the cache and duplicates again before the
                            // successor goes on the queue.
                            Enqueue(successor);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation during shutdown ends the service. Other cancellations, such as the
                // ten-minute timeout in RunAsync, fall through to the warning below, and _failed
                // is not set in that case.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kino-Trailer {Id} konnte nicht geladen werden", ytId);
            }
            finally
            {
                // The key is always released, so the ID can be queued again later.
                _queued.TryRemove(ytId, out _);
            }
        }
    }

    /// <summary>
    /// Example: a failure at 12:00 on day 0 blocks retries until 12:00 on day 3.
    /// </summary>
    private bool RecentlyFailed(string ytId) =>
        _failed.TryGetValue(ytId, out DateTime when) && DateTime.UtcNow - when < TimeSpan.FromDays(3);

    /// <summary>Lädt einen Trailer per yt-dlp.</summary>
    /// <param name="ytId">YouTube-ID.</param>
    /// <param name="token">Abbruchsignal.</param>
    /// <param name="sound">Fassung mit externem Ton.</param>
    public async Task<bool> DownloadAsync(string ytId, CancellationToken token, bool sound = false)
    {
        // Returns true at once if a file already exists and false if the ID failed recently; both
        // checks run before the gate is taken.
        if (TrailerStore.FileFor(_paths, ytId, sound) != null)
        {
            return true;
        }

        if (RecentlyFailed(ytId))
        {
            return false;
        }

        string? tool = ResolveTool();
        if (tool == null)
        {
            // No failure time is recorded here, so the same IDs are tried again once the tool is
            // available.
            LastError = "yt-dlp nicht gefunden – auf der Plugin-Seite installieren oder den Pfad eintragen.";
            return false;
        }

        // If the wait is cancelled it throws before the try block, so Release is not called for a
        // gate that was never taken.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            string folder = TrailerStore.FolderFor(_paths, sound);
            Directory.CreateDirectory(folder);

            // The configured height is clamped: 4320 becomes 2160, 240 becomes 360, and a missing
            // configuration gives 1080.
            int height = Math.Clamp(Plugin.Instance?.Configuration.CinemaDownloadMaxHeight ?? 1080, 360, 2160);
            bool h264 = Plugin.Instance?.Configuration.CinemaDownloadH264 ?? true;
            // With H.264 enabled, the selector prefers avc1 video plus m4a audio, then a single
            // avc1 file, then mp4 video, then any video plus audio within the height, and finally
            // the best single file. Without H.264 only the height limits the choice.
            string format = h264
                ? $"bv*[height<={height}][vcodec^=avc1]+ba[ext=m4a]/b[height<={height}][vcodec^=avc1]/bv*[height<={height}][ext=mp4]+ba[ext=m4a]/bv*[height<={height}]+ba/b"
                : $"bv*[height<={height}]+ba[ext=m4a]/bv*[height<={height}]+ba/b[height<={height}]/b";

            // yt-dlp adds the extension through "%(ext)s", so the merged result is expected at
            // temp + ".mp4".
            string temp = Path.Combine(folder, ytId + ".part");
            var (code, err) = await RunAsync(tool, ytId, format, h264, temp, token).ConfigureAwait(false);
            // A format error leads to one more attempt with no height or codec limits.
            if (code != 0 && FormatRe().IsMatch(err))
            {
                // Ohne passendes Format jedes verfügbare nehmen.
                (code, err) = await RunAsync(tool, ytId, "bv*+ba/b", h264, temp, token).ConfigureAwait(false);
            }

            // Bei nicht verfügbaren Videos andere YouTube-Clients probieren.
            foreach (string client in new[] { "web_embedded", "mweb,tv" })
            {
                if (code == 0 || !GoneRe().IsMatch(err) || PrivateRe().IsMatch(err) || CopyrightRe().IsMatch(err))
                {
                    break;
                }

                (code, err) = await RunAsync(tool, ytId, "bv*+ba/b", h264, temp, token, "youtube:player_client=" + client).ConfigureAwait(false);
            }

            string partial = temp + ".mp4";
            // Success requires exit code 0 and the merged mp4 file. The move replaces any existing
            // file.
            if (code == 0 && File.Exists(partial))
            {
                File.Move(partial, Path.Combine(folder, ytId + ".mp4"), true);
                LastError = string.Empty;

                // An ID that loads again is removed from the saved list.
                if (_unavailable.TryRemove(ytId, out _))
                {
                    SaveUnavailable();
                }

                _logger.LogInformation("Kino-Trailer {Id} geladen", ytId);
                return true;
            }

            // Recording the failure time blocks new attempts for three days.
            _failed[ytId] = DateTime.UtcNow;
            _logger.LogWarning("Kino-Trailer {Id} nicht geladen: {Error}", ytId, err);

            // A classified error goes to the unavailable list and leaves LastError unchanged. An
            // unclassified error sets LastError to at most its first 300 characters.
            string? reason = UnavailableReason(err);
            if (reason != null)
            {
                _unavailable[ytId] = reason;
                SaveUnavailable();
            }
            else
            {
                LastError = $"{ytId}: " + (err.Length > 300 ? err[..300] : err);
            }

            // Deletes leftover files such as partial fragments whose names start with the
            // temporary base.
            foreach (string leftover in Directory.EnumerateFiles(folder, ytId + ".part*"))
            {
                TryDelete(leftover);
            }
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Passes arguments through ArgumentList, so no shell quoting is needed. Returns the exit code
    /// and the trimmed standard error text.
    /// </summary>
    private async Task<(int Code, string Err)> RunAsync(string tool, string ytId, string format, bool h264, string temp, CancellationToken token, string? extractorArgs = null)
    {
        var psi = new ProcessStartInfo(tool)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The quiet flags leave mostly error text on stderr, which the callers match against the
        // patterns; -S sets the sort order used among matching formats.
        foreach (string arg in new[]
        {
            "--no-playlist", "--no-progress", "--quiet", "--no-warnings", "--no-cache-dir",
            "-f", format,
            "-S", h264 ? "res,vcodec:avc1,acodec:m4a" : "res,fps,vbr",
            "--merge-output-format", "mp4", "--remux-video", "mp4",
            "-o", temp + ".%(ext)s",
            "https://www.youtube.com/watch?v=" + ytId,
        })
        {
            psi.ArgumentList.Add(arg);
        }

        if (extractorArgs != null)
        {
            psi.ArgumentList.Add("--extractor-args");
            psi.ArgumentList.Add(extractorArgs);
        }

        // Zum Zusammenführen von Bild und Ton nutzt yt-dlp das ffmpeg des Servers.
        string? encoder = _encoder.EncoderPath;
        // The server's encoder path is passed only if it is set and the file exists.
        if (!string.IsNullOrEmpty(encoder) && File.Exists(encoder))
        {
            psi.ArgumentList.Add("--ffmpeg-location");
            psi.ArgumentList.Add(encoder);
        }

        using Process? proc = Process.Start(psi);
        if (proc == null)
        {
            // The -1 result goes through the normal failure path; its message matches no pattern,
            // so it ends up in LastError.
            return (-1, "yt-dlp ließ sich nicht starten.");
        }

        // Both pipes are read at the same time so the child does not block on a full buffer;
        // standard output is discarded.
        Task<string> stderr = proc.StandardError.ReadToEndAsync(token);
        _ = proc.StandardOutput.ReadToEndAsync(token);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A ten-minute limit is linked to the caller's token, so either one stops the wait.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kills the whole process tree and ignores an already exited process, then
                // rethrows the cancellation.
                proc.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }

            throw;
        }

        int code = proc.ExitCode;
        // The stderr text is awaited only after the process has exited.
        string err = await stderr.ConfigureAwait(false);
        return (code, err.Trim());
    }

    /// <summary>Pfad zu yt-dlp, null wenn noch nicht installiert.</summary>
    public string? ResolveTool()
    {
        // Search order: the configured path, then the managed copy, then PATH.
        string? configured = Plugin.Instance?.Configuration.CinemaYtDlpPath;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured path is used exclusively; if that file is missing, the result is null
            // and no fallback is tried.
            return File.Exists(configured) ? configured : null;
        }

        string managed = Path.Combine(TrailerStore.ToolFolder(_paths), ToolFileName());
        if (File.Exists(managed))
        {
            return managed;
        }

        string leaf = OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = Path.Combine(dir, leaf);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Version des vorhandenen yt-dlp, leer wenn keines gefunden wird.</summary>
    public async Task<string> ToolVersionAsync(CancellationToken token)
    {
        // Returns empty when no tool is found, when it cannot be started, or when it exits with a
        // nonzero code. Standard output is read before waiting for exit.
        string? path = ResolveTool();
        if (path == null)
        {
            return string.Empty;
        }

        try
        {
            var psi = new ProcessStartInfo(path)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("--version");

            using Process? proc = Process.Start(psi);
            if (proc == null)
            {
                return string.Empty;
            }

            string output = await proc.StandardOutput.ReadToEndAsync(token).ConfigureAwait(false);
            await proc.WaitForExitAsync(token).ConfigureAwait(false);
            return proc.ExitCode == 0 ? output.Trim() : string.Empty;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>Lädt das passende yt-dlp herunter und prüft seine Prüfsumme.</summary>
    /// <param name="http">HttpClient für den Download.</param>
    /// <param name="token">Abbruchsignal</param>
    public async Task InstallToolAsync(HttpClient http, CancellationToken token)
    {
        // The file is downloaded to a ".download" file, checked, and only then moved over the
        // tool. HTTP and checksum failures throw to the caller.
        string folder = TrailerStore.ToolFolder(_paths);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, ToolFileName());

        const string release = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/";
        string asset = ReleaseAsset();
        string temp = file + ".download";
        // ResponseHeadersRead streams the body straight into the file instead of buffering it
        // first.
        using (HttpResponseMessage response = await http.GetAsync(release + asset, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var target = File.Create(temp);
            await response.Content.CopyToAsync(target, token).ConfigureAwait(false);
        }

        // Download gegen die Prüfsummenliste des Releases prüfen.
        string sums = await http.GetStringAsync(release + "SHA2-256SUMS", token).ConfigureAwait(false);
        string actual;
        using (var source = File.OpenRead(temp))
        {
            // ToHexString gives uppercase hex; the match ignores case.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(source, token).ConfigureAwait(false));
        }

        // Each checksum line must split on spaces into exactly two parts, hash and file name, and
        // the name must equal the asset exactly.
        if (!ChecksumMatches(sums, asset, actual))
        {
            File.Delete(temp);
            throw new IOException("Die Prüfsumme von yt-dlp stimmt nicht, die Datei wurde verworfen.");
        }

        File.Move(temp, file, true);

        if (!OperatingSystem.IsWindows())
        {
            // Sets mode 755 so the server can execute the file.
            File.SetUnixFileMode(
                file,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }

        // Clears the failure times so IDs that failed with the previous tool can be retried at
        // once; the saved unavailable list stays as it is.
        _failed.Clear();
        LastError = string.Empty;
    }

    /// <summary>Prüfsummenliste von yt-dlp, je Zeile Prüfsumme und Dateiname.</summary>
    /// <param name="sums">Inhalt von SHA2-256SUMS.</param>
    /// <param name="asset">Dateiname des Downloads.</param>
    /// <param name="actual">SHA-256 des gespeicherten Downloads.</param>
    public static bool ChecksumMatches(string sums, string asset, string actual) =>
        sums.Split('\n').Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Any(p => p.Length == 2 && p[1] == asset && string.Equals(p[0], actual, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The local file name stays "yt-dlp" on macOS and Linux whatever the release asset is called.
    /// </summary>
    private static string ToolFileName() => OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";

    /// <summary>
    /// Chooses the release asset by operating system and, on other systems, by architecture; x64
    /// and any architecture not listed get the generic Linux build.
    /// </summary>
    private static string ReleaseAsset()
    {
        if (OperatingSystem.IsWindows())
        {
            return "yt-dlp.exe";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "yt-dlp_macos";
        }

        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "yt-dlp_linux_aarch64",
            Architecture.Arm => "yt-dlp_linux_armv7l",
            _ => "yt-dlp_linux",
        };
    }

    /// <summary>
    /// Ignores I/O and access errors, so a file that is still locked stays on disk.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
